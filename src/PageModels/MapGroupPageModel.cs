/*
 * Drives a popup in which the user picks map groups and the asset classes nested under them as
 * layers, and hands the chosen ids back through a callback. Init flattens the init data into one
 * list where each group row is followed by its asset-class rows, then marks rows selected from the
 * init data's id lists. Tapping a row flips its selection and keeps groups and layers consistent:
 * deselecting a group deselects its layers, and a group's state follows whether any of its layers
 * is selected. Saving first runs the base cancel action and then reports group ids and asset-class
 * ids as separate lists.
 */
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalvaNex.Client.PageModels
{
    public class MapGroupPageModel : BasePopupPageModel
    {
        private MapGroupInitData _initData;
        private List<MapGroupData> _listItems;
        private MapGroupData _selectedItem;

        public MapGroupPageModel(
            ILogService logService,
            IMessagingService messagingService,
            ITranslator translator
        ) : base("MapGroupPageModel", logService, messagingService, translator)
        {
            PageTitle = Translator.Translate("SelectMapGroups");
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            // Any other init type is ignored, leaving ListData null and _initData unset.
            if (initData is MapGroupInitData data)
            {
                _initData = data;
                ProcessListData();
                SetupSelectedItems();
            }
        }

        private void ProcessListData()
        {
            List<MapGroupData> results = new List<MapGroupData>();

            // Missing init data or a null group list gives an empty list rather than null.
            if (_initData != null && _initData.MapGroupViews != null)
            {
                foreach (var mapGroup in _initData.MapGroupViews)
                {
                    var mapData = new MapGroupData
                    {
                        Id = mapGroup.MapGroupId,
                        Description = mapGroup.MapGroupName,
                        IsSelectable = true
                    };

                    results.Add(mapData);

                    // Layer rows carry the group id as ParentId so UpdateLayers and
                    // UpdateMapGroups can find them; IsLayer tells group and layer rows apart when
                    // their ids overlap.
                    foreach (var assetClass in mapGroup.AssetClasses)
                    {
                        var assetData = new MapGroupData
                        {
                            Id = assetClass.AssetClassId,
                            ParentId = mapGroup.MapGroupId,
                            Description = assetClass.AssetClassValue,
                            IsLayer = true,
                            IsSelectable = true
                        };

                        results.Add(assetData);
                    }
                }
            }

            ListData = results;
        }

        private void SetupSelectedItems()
        {
            // Rows are visited in list order, so a group's UpdateLayers call runs before its own
            // layer rows are reached, and those layers then take their state from
            // SelectedAssetClasses.
            foreach (var item in ListData)
            {
                if (!item.IsLayer)
                {
                    item.IsSelected = _initData.SelectedMapGroups.Contains(item.Id);
                    UpdateLayers(item.Id, item.IsSelected);
                }
                else
                {
                    item.IsSelected = _initData.SelectedAssetClasses.Contains(item.Id);
                }
            }
        }

        public List<MapGroupData> ListData
        {
            get
            {
                return _listItems;
            }
            set
            {
                if (Equals(ListData, value))
                    return;

                _listItems = value;
                RaisePropertyChanged("ListData");
            }
        }

        public MapGroupData SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                if (Equals(_selectedItem, value))
                    return;

                _selectedItem = value;
                RaisePropertyChanged("SelectedItem");
                
                // A tapped row is toggled. For example, tapping a selected group deselects it and
                // all of its layers, while tapping an unselected layer under an unselected group
                // selects both the layer and the group.
                if (_selectedItem != null && _selectedItem.IsSelectable)
                {
                    _selectedItem.IsSelected = !_selectedItem.IsSelected;

                    if (!_selectedItem.IsLayer)
                    {
                        UpdateLayers(_selectedItem.Id, _selectedItem.IsSelected);
                    }
                    else
                    {
                        UpdateMapGroups(_selectedItem.ParentId);
                    }

                    // Clears the listview selection
                    SelectedItem = null;
                }
            }
        }

        /// <summary>
        /// Makes a group's state match its layers: selected when at least one of its layers is
        /// selected, deselected when none are. For example, if group 5 has layers A (selected) and
        /// B (not), deselecting A leaves no layer selected, so group 5 is deselected.
        /// </summary>
        private void UpdateMapGroups(int parentId)
        {
            bool assetSelected = ListData.Any(x => x.IsLayer && x.ParentId == parentId && x.IsSelected);
            var mapGroup = ListData.FirstOrDefault(x => !x.IsLayer && x.Id == parentId);

            if ((mapGroup != null && !mapGroup.IsSelected) && assetSelected)
            {
                mapGroup.IsSelected = true;
            }
            if (mapGroup != null && mapGroup.IsSelected && !assetSelected)
            {
                mapGroup.IsSelected = false;
            }
        }
                
        /// <summary>
        /// Only ever clears layers; selecting a group leaves its layers as they were.
        /// </summary>
        private void UpdateLayers(int parentId, bool isSelected)
        {
            foreach (var layer in ListData)
            {
                // Pattern to ensure layers are only checked if parent layer is checked!! 
                if (layer.IsLayer && layer.ParentId == parentId && !isSelected)
                {
                    layer.IsSelected = false;
                }
            }
        }

        /// <summary>
        /// Nothing is reported when no OnSelect callback was given; both id lists follow the order
        /// of the rows in ListData.
        /// </summary>
        protected override async Task SaveAction(object returnObject = null)
        {
            await CancelAction(returnObject);

            if (_initData.OnSelect != null)
            {
                // Each id list comes only from selected rows of its own kind, checked through
                // IsLayer.
                var mapGroups = ListData.Where(x => !x.IsLayer && x.IsSelected).Select(x => x.Id).ToList();
                var assetClasses = ListData.Where(x => x.IsLayer && x.IsSelected).Select(x => x.Id).ToList();
                await _initData.OnSelect(mapGroups, assetClasses);
            }
        }
    }
}
