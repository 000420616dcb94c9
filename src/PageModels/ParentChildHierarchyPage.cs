/*
 * Shows a popup where the user picks one asset from a five-level tree: a root row for the
 * hierarchy search field, then asset group, type, subtype and the asset leaves. Init loads the
 * asset rows through the metadata service on the main thread. ProcessListData flattens them into
 * ListData, indented by depth. SetupSelectedItems marks the leaf that matches the preset key, and
 * FoldNodes collapses every branch off that leaf's path. Expanding and collapsing a row moves its
 * descendant rows between ListData and that row's RemovedChildren, and the chosen leaf, kept in
 * _selectedData, goes to OnSelect on save.
 */
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DalvaNex.Client.PageModels
{
	public class ParentChildHierarchyPage : BasePopupPageModel
	{
        /// <summary>
        /// Left margin added per tree level, so a depth 3 row is indented 3 × 25 = 75.
        /// </summary>
        private const int RowLeftMargin = 25;
        private readonly IPrisaRaMetadataService _prisaRaMetadataService;
        /// <summary>
        /// Backs IsRefreshing, which Init holds true while the asset rows load.
        /// </summary>
        bool _isRefreshing;

		public bool IsRefreshing
		{
			get
			{
				return _isRefreshing;
			}

			set
			{
				if (_isRefreshing == value)
				{
					return;
				}

				_isRefreshing = value;
				RaisePropertyChanged(nameof(IsRefreshing));
			}
		}

		ObservableCollection<ParentChildHierarchyData> _listData = new ObservableCollection<ParentChildHierarchyData>();
		ParentChildHierarchyInitData _initData;
		/// <summary>
		/// _selectedData is the leaf that SaveAction returns; _selectedItem only backs the bound
		/// SelectedItem and is reset to null after each leaf tap.
		/// </summary>
		ParentChildHierarchyData _selectedData;
		ParentChildHierarchyData _selectedItem;

        public ParentChildHierarchyPage(ILogService logService,
            IMessagingService messagingService,
            ITranslator translator,
            IPrisaRaMetadataService prisaRaMetadataService)
            : base(nameof(ParentChildHierarchyPage), logService, messagingService, translator)
        {
            _prisaRaMetadataService = prisaRaMetadataService;
		}


		public override void Init(object initData)
		{
			base.Init(initData);

			// Emptied on every Init, even when initData is not the expected type.
			ListData.Clear();

			if (initData is ParentChildHierarchyInitData data)
			{
				_initData = data;
                // Set before dispatching so the busy state shows at once; the queued work below
                // runs later on the main thread.
                IsRefreshing = true;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    PageTitle = _initData.Title;
					IsRefreshing = true;
					// The fetched rows are stored on data, the same instance as _initData, so
					// ProcessListData and FoldNodes read them from there.
					data.Assets = await _prisaRaMetadataService.GetAssetAttributesBySystemNameId(data.HierarchySearchFieldId, data.AssetLayer);
                    // Order matters: leaves are marked selected while all of them are still in
                    // ListData, and FoldNodes needs the complete tree to find the selected path
                    // before it removes rows.
                    ProcessListData();
                    SetupSelectedItems();
                    FoldNodes();
                    IsRefreshing = false;
                });
			}
		}

        /// <summary>
        /// Adds the top row, whose Id is the bare search field id; every other Id extends it with
        /// '_' separated parts, which is how ItemClicked finds descendants.
        /// </summary>
        private void AddRoot(int systemNameId, string systemName)
        {
            var newNode = new ParentChildHierarchyData()
            {
                Id = $"{systemNameId}",
                Description = systemName,
                Margin = new Thickness(0, 0, 0, 0)
            };
            ListData.Add(newNode);
        }

        /// <summary>
        /// Builds the flat tree one level per pass, with Ids such as '7_3_12_40_500' (field, group,
        /// type, subtype, asset). Groups are appended, but types, subtypes and leaves are inserted
        /// directly after their parent, so each later insert lands above the earlier ones.
        /// Iterating those levels in descending order therefore leaves siblings ascending: types
        /// 'B' then 'A' give [group, B], then [group, A, B].
        /// </summary>
        private void ProcessListData()
        {
            var assets = _initData.Assets;
            if (_initData != null && assets != null && assets.Count > 0)
            {
                AddRoot(_initData.HierarchySearchFieldId, _initData.HierarchySearchFieldValue);

                string id = string.Empty;
                string parentId = string.Empty;

                // Groups are appended in ascending AssetGroup order; the Any check keeps one row
                // per group although many assets share it.
                foreach (var asset in assets.OrderBy(x => x.AssetGroup))
                {
                    id = $"{_initData.HierarchySearchFieldId}_{asset.AssetGroupId}";
                    parentId = $"{_initData.HierarchySearchFieldId}";

                    if (!ListData.Any(x => x.Id.Equals(id) && x.Depth == 1 && x.ParentId.Equals(parentId)))
                    {
                        ListData.Add(new ParentChildHierarchyData()
                        {
                            Id = id,
                            ParentId = parentId,
                            Depth = 1,
                            Description = asset.AssetGroup,
                            Margin = new Thickness(RowLeftMargin, 0, 0, 0)
                        });
                    }
                }

                foreach (var asset in assets.OrderByDescending(x => x.AssetType))
                {
                    id = $"{_initData.HierarchySearchFieldId}_{asset.AssetGroupId}_{asset.AssetTypeId}";
                    parentId = $"{_initData.HierarchySearchFieldId}_{asset.AssetGroupId}";

                    if (!ListData.Any(x => x.Id.Equals(id) && x.Depth == 2 && x.ParentId.Equals(parentId)))
                    {
                        // The group row is found by Id; inserting at its index + 1 puts the new
                        // type first among that group's children.
                        var currentRecordIndex = ListData.IndexOf(ListData.Where(x => x.Depth == 1 && x.Id.Equals(parentId)).FirstOrDefault());
                        ListData.Insert(currentRecordIndex + 1, new ParentChildHierarchyData()
                        {
                            Id = id,
                            ParentId = parentId,
                            Depth = 2,
                            Description = asset.AssetType,
                            Margin = new Thickness(RowLeftMargin * 2, 0, 0, 0)
                        });
                    }
                }

                foreach (var asset in assets.OrderByDescending(x => x.AssetSubType))
                {
                    id = $"{_initData.HierarchySearchFieldId}_{asset.AssetGroupId}_{asset.AssetTypeId}_{asset.AssetSubTypeId}";
                    parentId = $"{_initData.HierarchySearchFieldId}_{asset.AssetGroupId}_{asset.AssetTypeId}";

                    if (!ListData.Any(x => x.Id.Equals(id) && x.Depth == 3 && x.ParentId.Equals(parentId)))
                    {
                        var currentRecordIndex = ListData.IndexOf(ListData.Where(x => x.Depth == 2 && x.Id.Equals(parentId)).FirstOrDefault());
                        ListData.Insert(currentRecordIndex + 1, new ParentChildHierarchyData()
                        {
                            Id = id,
                            ParentId = parentId,
                            Depth = 3,
                            Description = asset.AssetSubType,
                            Margin = new Thickness(RowLeftMargin * 3, 0, 0, 0)
                        });
                    }
                }

                foreach (var asset in assets.OrderByDescending(x => x.AssetId))
                {
                    id = $"{_initData.HierarchySearchFieldId}_{asset.AssetGroupId}_{asset.AssetTypeId}_{asset.AssetSubTypeId}_{asset.AssetId}";
                    parentId = $"{_initData.HierarchySearchFieldId}_{asset.AssetGroupId}_{asset.AssetTypeId}_{asset.AssetSubTypeId}";

                    // Each asset row becomes a leaf under its subtype row, when that row exists;
                    // leaves start expanded and are marked IsLeaf, so ItemClicked treats them as
                    // selectable rather than foldable.
                    if (ListData.Any(x => x.Id == (parentId)))
                    {
                        var currentRecordIndex = ListData.IndexOf(ListData.Where(x => x.Depth == 3 && x.Id.Equals(parentId)).FirstOrDefault());
                        ListData.Insert(currentRecordIndex + 1, new ParentChildHierarchyData()
                        {
                            Id = id,
                            ParentId = parentId,
                            Depth = 4,
                            Description = asset.AssetId,
                            IsLeaf = true,
                            IsExpanded = true,
                            Margin = new Thickness(RowLeftMargin * 4, 0, 0, 0)
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Collapses every group, type and subtype row except those on the path to the preset
        /// asset. The asset is matched by SubAssetKey when that is non-empty, else AssetKey, and
        /// must also have AssetClassId equal to AssetLayer. If none matches, the three
        /// selected-node lookups stay null and every node at those levels is toggled.
        /// </summary>
        private void FoldNodes()
        {
            var selectedAsset = _initData.Assets.FirstOrDefault(x => x.AssetId.SameAs(string.IsNullOrEmpty(_initData.SubAssetKey) ? _initData.AssetKey : _initData.SubAssetKey) && x.AssetClassId.Equals(_initData.AssetLayer));

            var nodesFirstLevel = ListData.Where(x => x.Depth == 1).ToList();
            var nodesSecondLevel = ListData.Where(x => x.Depth == 2).ToList();
            var nodesThirdLevel = ListData.Where(x => x.Depth == 3).ToList();

            var selectedNodeFirstLevel = ListData.FirstOrDefault(x => selectedAsset != null && x.Depth == 1 && x.Id == $"{_initData.HierarchySearchFieldId}_{selectedAsset.AssetGroupId}");
            var selectedNodeSecondLevel = ListData.FirstOrDefault(x => selectedAsset != null && x.Depth == 2 && x.Id == $"{_initData.HierarchySearchFieldId}_{selectedAsset.AssetGroupId}_{selectedAsset.AssetTypeId}");
            var selectedNodeThirdLevel = ListData.FirstOrDefault(x => selectedAsset != null && x.Depth == 3 && x.Id == $"{_initData.HierarchySearchFieldId}_{selectedAsset.AssetGroupId}_{selectedAsset.AssetTypeId}_{selectedAsset.AssetSubTypeId}");

            // Deepest level first: each collapse stores a node's own descendants in its
            // RemovedChildren, so a subtype folded here keeps its leaves when its type is folded
            // next, and it returns still folded when the type is reopened. Folding top-down would
            // leave the lower nodes with nothing to store.
            foreach (var lvlThreeItem in nodesThirdLevel)
            {
                if (selectedNodeThirdLevel != null && lvlThreeItem.Id == selectedNodeThirdLevel.Id)
                    continue;

                ItemClicked(lvlThreeItem);
            }

            foreach (var lvlTwoItem in nodesSecondLevel)
            {
                if (selectedNodeSecondLevel != null && lvlTwoItem.Id == selectedNodeSecondLevel.Id)
                    continue;

                ItemClicked(lvlTwoItem);
            }

            foreach (var lvlOneItem in nodesFirstLevel)
            {
                if (selectedNodeFirstLevel != null && lvlOneItem.Id == selectedNodeFirstLevel.Id)
                    continue;

                ItemClicked(lvlOneItem);
            }

        }


        /// <summary>
        /// Marks each leaf whose Description matches the preset key (SubAssetKey when non-empty,
        /// else AssetKey) and keeps the last match in _selectedData, so saving without a tap
        /// returns the preset asset.
        /// </summary>
        private void SetupSelectedItems()
		{
			foreach (var item in ListData)
			{
				if (item.IsLeaf)
				{
					if (string.IsNullOrEmpty(_initData.SubAssetKey))
					{
						item.IsSelected = item.Description.SameAs(_initData.AssetKey);
					}
					else
					{
						item.IsSelected = item.Description.SameAs(_initData.SubAssetKey);
					}
					if (item.IsSelected)
					{
						_selectedData = item;
					}
				}
			}
		}

		public ObservableCollection<ParentChildHierarchyData> ListData
		{
			get
			{
				return _listData;
			}
			set
			{
				if (Equals(ListData, value))
				{
					return;
				}

				_listData = value;
				RaisePropertyChanged(nameof(ItemClickedCommand));
				RaisePropertyChanged(nameof(ListData));
			}
		}

		public ParentChildHierarchyData SelectedItem
		{
			get
			{
				return _selectedItem;
			}
			set
			{
				if (Equals(_selectedItem, value))
				{
					return;
				}
				_selectedItem = value;
				RaisePropertyChanged(nameof(SelectedItem));

				// A leaf tap toggles that leaf, UpdateLayers clears the other rows, and
				// _selectedData follows the new state (null when deselected). SelectedItem is then
				// reset to null, which reruns this setter and only clears the field; without the
				// reset, a second tap on the same row would hit the equality check and be ignored.
				if (_selectedItem != null && _selectedItem.IsLeaf)
				{
					_selectedItem.IsSelected = !(_selectedItem.IsSelected);
					UpdateLayers(_selectedItem);

					if (_selectedItem.IsSelected)
					{
						_selectedData = value;
					}
					else
					{
						_selectedData = null;
					}
					SelectedItem = null;
				}
			}
		}

        Command _itemClickedCommand;

        /// <summary>
        /// Created once on first read; it passes the tapped row to ItemClicked.
        /// </summary>
        public Command ItemClickedCommand
        {
            get
            {
                return _itemClickedCommand ??
                  (_itemClickedCommand = new Command<ParentChildHierarchyData>(ItemClicked));
            }
        }

        /// <summary>
        /// For a leaf, records it as the selection without changing IsSelected; for any other row,
        /// toggles IsExpanded and moves its descendants back into or out of ListData.
        /// </summary>
        void ItemClicked(ParentChildHierarchyData selectedItem)
		{
			if (selectedItem != null)
			{
                if (selectedItem.IsLeaf)
                {
                    _selectedData = selectedItem;
                }
                else
                {
                    selectedItem.IsExpanded = !selectedItem.IsExpanded;

                    if (selectedItem.IsExpanded)
                    {
                        // Restore children
                        if (selectedItem.RemovedChildren != null && selectedItem.RemovedChildren.Count > 0)
                        {
                            // RemovedChildren holds descendants in reverse display order, since
                            // they were collected from the end of the list, and inserting each at
                            // index + 1 reverses them back. Example: collapsing P in [P, A, A1, B]
                            // stores [B, A1, A], and reinsertion yields [P, A, A1, B].
                            var currentIndex = ListData.IndexOf(selectedItem);
                            foreach (var child in selectedItem.RemovedChildren)
                            {
                                ListData.Insert(currentIndex + 1, child);
                            }
                            // Emptied so the next collapse starts from an empty store.
                            selectedItem.RemovedChildren.Clear();

                        }
                    }
                    else
                    {
                        if (selectedItem.RemovedChildren == null)
                        {
                            selectedItem.RemovedChildren = new List<ParentChildHierarchyData>();
                        }
                        // Scans backwards so RemoveAt does not shift rows still to be visited.
                        for (int i = ListData.Count - 1; i >= 0; i--)
                        {
                            var itemToRemove = ListData[i];
                            // The '_' suffix stops a node '7_1' from claiming rows of a sibling
                            // '7_12', and the depth test excludes the node itself. Rows already
                            // folded into a child's RemovedChildren are not in ListData, so they
                            // stay with that child.
                            if (itemToRemove != null &&
                                itemToRemove.Id.StartsWith(selectedItem.Id + "_", StringComparison.Ordinal)
                                && itemToRemove.Depth > selectedItem.Depth)
                            {
                                selectedItem.RemovedChildren
                                            .Add(ListData[i]);
                                ListData.RemoveAt(i);
                            }
                        }
                    }
                }
			}
		}

		/// <summary>
		/// Clears every row except leaves with the same parent, depth and a matching description,
		/// which take the tapped leaf's new state; the tapped leaf is one of them.
		/// </summary>
		private void UpdateLayers(ParentChildHierarchyData updatedData)
		{
			foreach (var item in ListData)
			{
				if (item.IsLeaf && item.ParentId == updatedData.ParentId && item.Description.SameAs(updatedData.Description) && item.Depth == updatedData.Depth)
				{
					item.IsSelected = updatedData.IsSelected;
				}
				else
				{
					item.IsSelected = false;
				}
			}
		}

        /// <summary>
        /// Awaits the base CancelAction, then passes _selectedData to OnSelect; it is null when no
        /// leaf is selected.
        /// </summary>
        protected override async Task SaveAction(object returnObject = null)
        {
            await CancelAction(returnObject);

            if (_initData.OnSelect != null)
            {
                await _initData.OnSelect.Invoke(_selectedData);
            }                
        }		
	}

    /// <summary>
    /// Input for the popup: the title, the keys of the preset asset, the search field whose id and
    /// value form the root row, and the callback for the chosen leaf. Assets is filled by Init from
    /// the metadata service, and AssetLayer is both passed to that service and compared with
    /// AssetClassId when finding the preset asset.
    /// </summary>
    public class ParentChildHierarchyInitData
    {
        public string Title { get; set; }
        public int AssetLayer { get; set; }
        public string AssetKey { get; set; }
        public int SubAssetLayer { get; set; }
        public string SubAssetKey { get; set; }
        public int HierarchySearchFieldId { get; set; }
        public string HierarchySearchFieldValue { get; set; }

        public List<AssetAttributeHierachyDataView> Assets { get; set; }
        public OnParentChildHierarchySelect OnSelect { get; set; }
    }
}
