/*
 * A Xamarin.Forms view that shows a lazily loaded tree of nodes from IStaticDataService and the
 * attributes of the selected node, and writes the selection back into the bound TreeViewData. When
 * Loaded runs, LoadTree walks from ChildId up through each node's ExternalParentId until it
 * reaches ParentId. It then rebuilds that path top-down, loading every sibling level, and selects
 * the child. If it cannot build the path, it falls back to ParentId and its direct children. After
 * that, the root's OnLoadItem, OnItemSelected and OnItemUnselected callbacks drive later expansion
 * and selection, fill Attributes, update ChildId and ChildDescription, and raise OnDataChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DalvaNex.Client.Effects;
using DalvaNex.Client.ExtendedControls;
using DalvaNex.Client.Helpers;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TreeViewItem = DalvaNex.Client.Models.TreeViewItem;

namespace DalvaNex.Client.CustomControls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TreeViewBase : ContentView, ITreeViewBase
	{
        /// <summary>
        /// Resolved once in the constructor; every node, sub-node and attribute query goes through
        /// this service.
        /// </summary>
        private readonly IStaticDataService _staticDataService;

        private TreeViewRoot _root;
        private ObservableCollection<TreeNodeAttributeView> _attributes;
	    private bool _hasNoAttributes;
	    /// <summary>
	    /// Bumped on every selection and unselection. OnItemSelected captures it before awaiting
	    /// attributes, and drops its result if the value changed in the meantime.
	    /// </summary>
	    private int _selectionVersion;

        public TreeViewRoot Root
        {
            get { return _root; }
            set
            {
                if (Equals(_root, value))
                    return;

                _root = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<TreeNodeAttributeView> Attributes
        {
            get { return _attributes; }
            set
            {
                if (Equals(Attributes, value))
                    return;

                _attributes = value;
                OnPropertyChanged();
            }
        }

        public bool HasNoAttributes
        {
            get { return _hasNoAttributes; }
            set
            {
                if (_hasNoAttributes == value)
                    return;

                _hasNoAttributes = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// IStaticDataService must already be registered in the FreshTinyIoC container when the
        /// control is constructed.
        /// </summary>
        public TreeViewBase()
		{
			InitializeComponent();

            var resolver = FreshTinyIoC.FreshTinyIoCContainer.Current;
            _staticDataService = resolver.Resolve<IStaticDataService>();
        }

		public TreeViewData ParentChildData
		{
			get { return (TreeViewData) GetValue(ParentChildDataProperty); }
			set
			{
				// IsEmpty is derived from this value, so it is notified here. Bindings write
				// through SetValue directly and skip this setter, along with the IsEmpty
				// notification.
				if (Equals(ParentChildData, value))
					return;

				SetValue(ParentChildDataProperty, value);
				OnPropertyChanged(nameof(IsEmpty));
				OnPropertyChanged();
			}
		}

        /// <summary>
        /// Has no property-changed callback, so assigning new data does not rebuild the tree; only
        /// Loaded builds it.
        /// </summary>
        public static readonly BindableProperty ParentChildDataProperty =
            BindableProperty.Create(nameof(ParentChildData), typeof(TreeViewData), typeof(TreeViewBase), null, BindingMode.TwoWay);

        /// <summary>
        /// Always stops the running rotation first, so repeated true values never stack animations.
        /// On true it starts a 0-to-360 spin over 1000 ms at 16 ms ticks, repeating because the
        /// repeat callback returns true. On false the label stays at the angle where it stopped.
        /// </summary>
        private static void OnIsLoadingNodesChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = bindable as TreeViewBase;

            if (control != null)
            {
                control.NodesLoadingLabel.CancelAnimations();
                control.NodesLoadingLabel.AbortAnimation("NodesLoadingAnimation");
                if ((bool) newvalue)
                {
                    var animation = new Animation((v) => control.NodesLoadingLabel.Rotation = v, 0, 360, Easing.Linear);
                    control.NodesLoadingLabel.Animate("NodesLoadingAnimation", animation, 16, 1000, null, null,
                        () => true);
                }
            }
        }

        public bool IsLoadingNodes
        {
            get { return (bool) GetValue(IsLoadingNodesProperty); }
            set
            {
                if (IsLoadingNodes == value)
                    return;

                SetValue(IsLoadingNodesProperty, value);
                OnPropertyChanged();
            }
        }

        public static readonly BindableProperty IsLoadingNodesProperty =
            BindableProperty.Create(nameof(IsLoadingNodes), typeof(bool), typeof(TreeViewBase), null, BindingMode.TwoWay,
                null, OnIsLoadingNodesChanged);

        /// <summary>
        /// Same spinner logic as OnIsLoadingNodesChanged, applied to the attributes label.
        /// </summary>
        private static void OnIsLoadingAttributesChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = bindable as TreeViewBase;

            if (control != null)
            {
                control.AttributesLoadingLabel.CancelAnimations();
                control.AttributesLoadingLabel.AbortAnimation("AttributesLoadingAnimation");
                if ((bool) newvalue)
                {
                    var animation = new Animation((v) => control.AttributesLoadingLabel.Rotation = v, 0, 360, Easing.Linear);
                    control.AttributesLoadingLabel.Animate("AttributesLoadingAnimation", animation, 16, 1000, null, null,
                        () => true);
                }
            }
        }

        public bool IsLoadingAttributes
        {
            get { return (bool) GetValue(IsLoadingAttributesProperty); }
            set
            {
                if (IsLoadingAttributes == value)
                    return;

                SetValue(IsLoadingAttributesProperty, value);
                OnPropertyChanged();
            }
        }

        public static readonly BindableProperty IsLoadingAttributesProperty =
            BindableProperty.Create(nameof(IsLoadingAttributes), typeof(bool), typeof(TreeViewBase), null, BindingMode.TwoWay,
                null, OnIsLoadingAttributesChanged);

        /// <summary>
        /// Does nothing while no data is bound. Each run builds a brand-new root, which replaces
        /// the previous one once loading finishes.
        /// </summary>
        public void Loaded(object sender, EventArgs e)
        {
            if (ParentChildData == null)
                return;

            var root = new TreeViewRoot();
            LoadTree(root, ParentChildData);
        }

        private async void LoadTree(TreeViewRoot root, TreeViewData data)
        {
            IsLoadingNodes = true;

            // Holds the path from the child upward, so popping yields the topmost ancestor first.
            var stack = new Stack<TreeNodeView>();
            var node = await LoadNode(data.ChildId);
            if (node != null)
            {
                stack.Push(node);

                // Example: ChildId C has parent B, whose parent is A, and A is ParentId. The stack
                // becomes C, B, A and the loop stops at A. If the chain ends without reaching
                // ParentId, the topmost ancestor found becomes the tree's top item.
                while (node.ExternalParentId != null && node.ExternalId != data.ParentId)
                {
                    var parentNode = await LoadNode(node.ExternalParentId);
                    if (parentNode == null)
                    {
                        // A missing ancestor invalidates the whole path; nulling the stack routes
                        // control to the fallback below.
                        stack = null;
                        break;
                    }

                    stack.Push(parentNode);
                    node = parentNode;
                }

                if (stack != null)
                {
                    var prevNode = stack.Pop();
                    // The second argument is true only when more path levels lie below this item.
                    var currItem = root.AddItem(prevNode, stack.Count > 0);

                    // A single-node path means the child itself is ParentId or has no parent, so
                    // it is selected directly.
                    if (stack.Count == 0)
                    {
                        root.SelectItem(currItem);
                    }

                    while (stack.Count > 0)
                    {
                        var currNode = stack.Pop();
                        var isLast = stack.Count == 0;
                        TreeViewItem nextItem = null;

                        // Loads every sibling at each level so the path node appears among them.
                        // Only the sibling whose id matches the next path node receives the true
                        // argument and becomes the next level.
                        var subNodes = await _staticDataService.GetSubTreeNodes(prevNode?.ExternalId);
                        subNodes?.ForEach((v) =>
                        {
                            if (currNode.ExternalId == v.ExternalId)
                            {
                                nextItem = currItem.AddItem(v, !isLast);
                            }
                            else
                            {
                                currItem.AddItem(v, false);
                            }
                        });

                        currItem.State = TreeViewItem.ItemState.Loaded;
                        // The next path node was not among its parent's sub-nodes. Abandoning here
                        // sends control to the fallback, which clears whatever was already added.
                        if (nextItem == null)
                        {
                            node = null;
                            break;
                        }

                        prevNode = currNode;
                        currItem = nextItem;

                        if (isLast)
                        {
                            root.SelectItem(currItem);
                        }
                    }

                    await Task.Delay(150);
                }
                else
                {
                    node = null;
                }
            }

            // Reached when ChildId is empty or not found, an ancestor is missing, or the path did
            // not match the sub-node lists.
            if (node == null)
            {
                root.Clear();

                var parentNode = await LoadNode(data.ParentId);
                if (parentNode != null)
                {
                    var rootItem = root.AddItem(parentNode, true);

                    var subNodes = await _staticDataService.GetSubTreeNodes(parentNode.ExternalId);
                    subNodes?.ForEach((v) => { rootItem.AddItem(v, false); });

                    rootItem.State = TreeViewItem.ItemState.Loaded;

                    root.SelectItem(rootItem);
                }
            }

            // Settings and callbacks are attached before Rebuild and before Root is published, so
            // the view never sees a half-configured root.
            root.IsReadOnly = IsReadOnly;
            root.ItemPresenter = new TreeViewItemPresenter(false);
            root.OnLoadItem = OnLoadItem;
            root.OnItemSelected = OnItemSelected;
            root.OnItemUnselected = OnItemUnselected;
            root.Rebuild();

            Root = root;
            IsLoadingNodes = false;

            // Attributes is first created here; ClearAttributes and CopyToAttributes rely on it
            // existing. The following call returns at once if nothing was selected.
            Attributes = new ObservableCollection<TreeNodeAttributeView>();
            OnItemSelected(root.SelectedItem);
        }

        private async void OnItemSelected(TreeViewItem item)
		{
			if (item == null)
				return;

		    // Captured before any await so a later selection can be detected afterwards.
		    var version = ++_selectionVersion;
			ClearAttributes();
		    HasNoAttributes = false;
		    IsLoadingAttributes = false;

			var node = item.Data as TreeNodeView;
			if (node == null)
				return;

            // Null means the attributes were never fetched. A null service result is cached as an
            // empty list, so later selections of this node do not query again.
            if (node.TreeNodeAttributes == null)
            {
                var attributes = new List<TreeNodeAttributeView>();
                
                IsLoadingAttributes = true;
                (await _staticDataService.GetTreeNodeAttributes(node.ExternalId))?.ForEach((v) => attributes.Add(v));
                // Cached before the version check, so even a superseded fetch still fills the
                // node's cache.
                node.TreeNodeAttributes = attributes;
                await Task.Delay(200);

                // A newer selection or unselection happened during the awaits; that call now owns
                // the flags and the list.
                if (version != _selectionVersion)
                    return;

                IsLoadingAttributes = false;
            }

		    if (node.TreeNodeAttributes.Count == 0)
		    {
                HasNoAttributes = true;
		    }
            CopyToAttributes(node.TreeNodeAttributes);

            // Selecting the ParentId node means no child is chosen; any other node becomes the
            // chosen child with its description.
            if (StringHelper.SameAs(node.ExternalId, ParentChildData.ParentId))
            {
                ParentChildData.ChildId = null;
                ParentChildData.ChildDescription = string.Empty;
            }
            else
            {
                ParentChildData.ChildId = node.ExternalId;
                ParentChildData.ChildDescription = node.Description;
            }

			NotifyDataChanged();
		}

		/// <summary>
		/// Bumping the version makes any pending OnItemSelected stop after its await. The child is
		/// cleared only when the unselected node is not the ParentId node.
		/// </summary>
		private void OnItemUnselected(TreeViewItem item)
		{
		    _selectionVersion++;
			ClearAttributes();

            IsLoadingAttributes = false;
            HasNoAttributes = false;

            var node = item?.Data as TreeNodeView;
            if (node != null && !StringHelper.SameAs(node.ExternalId, ParentChildData.ParentId))
			{
				ParentChildData.ChildId = null;
				ParentChildData.ChildDescription = null;
			}

			NotifyDataChanged();
		}

		private void ClearAttributes()
		{
			Attributes.Clear();
		}

		private void CopyToAttributes(List<TreeNodeAttributeView> list)
		{
            list.ForEach((v) => Attributes.Add(v));
		}

		/// <summary>
		/// Called by the root when an item's children are needed; appends every sub-node and
		/// reports true. The cast assumes each item's Data is a TreeNodeView.
		/// </summary>
		private async Task<bool> OnLoadItem(TreeViewItem item)
		{
			var parent = (TreeNodeView) item.Data;

		    var subNodes = await _staticDataService.GetSubTreeNodes(parent.ExternalId);
            subNodes?.ForEach((v) => { item.AddItem(v, false); });

			await Task.Delay(200);
			return true;
        }

        /// <summary>
        /// Returns null for a null or empty id or an unknown node; LoadTree treats null as a break
        /// in the ancestor chain.
        /// </summary>
        private async Task<TreeNodeView> LoadNode(string externalId)
        {
            if (string.IsNullOrEmpty(externalId))
                return null;

            var node = await _staticDataService.GetTreeNode(externalId);
            if (node == null)
                return null;

            return node;
        }

        private bool _isReadOnly;

		/// <summary>
		/// Disables the whole view while read-only and passes the flag to the current Root.
		/// LoadTree copies it into each new root as well.
		/// </summary>
		public bool IsReadOnly
		{
			get { return _isReadOnly; }
			set
			{
				if (_isReadOnly != value)
				{
					_isReadOnly = value;
					OnPropertyChanged();

					IsEnabled = !_isReadOnly;
					if (Root != null)
						Root.IsReadOnly = value;

					UpdateVisualState();
				}
			}
		}

		public void UpdateVisualState()
		{
			
		}

        private string _watermark;

        public string Watermark
        {
            get { return _watermark; }
            set
            {
                if (string.Equals(_watermark, value, StringComparison.Ordinal))
                    return;

                _watermark = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only notified from the ParentChildData setter.
        /// </summary>
        public bool IsEmpty
        {
            get { return ParentChildData == null; }
        }

        private Action _onTap;

        public Action OnTap
        {
            get { return _onTap; }
            set
            {
                if (Equals(_onTap, value))
                    return;

                _onTap = value;
                OnPropertyChanged();
            }
        }

        private Action _onDataChanged;

        public Action OnDataChanged
        {
            get { return _onDataChanged; }
            set
            {
                if (Equals(_onDataChanged, value))
                    return;

                _onDataChanged = value;
                OnPropertyChanged();
            }
        }

        public void Refresh()
		{
        }

		public TreeViewData GetData()
		{
			return ParentChildData;
		}

		/// <summary>
		/// Assigns through the property so IsEmpty is notified; the tree stays as it is until
		/// Loaded runs again.
		/// </summary>
		public void SetData(TreeViewData data, bool notify)
		{
			ParentChildData = data;
		}

        /// <summary>
        /// Clears the bound data; notify decides whether OnDataChanged is raised.
        /// </summary>
        public void Clear(bool notify)
        {
            ParentChildData = null;
            Refresh();

            if (notify)
            {
                NotifyDataChanged();
            }
        }

        /// <summary>
        /// Raised after every selection and unselection, and on Clear when asked; does nothing
        /// without a subscriber.
        /// </summary>
        private void NotifyDataChanged()
		{
			OnDataChanged?.Invoke();
		}
	}
}
