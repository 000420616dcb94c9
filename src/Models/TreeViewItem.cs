using System;
using System.Collections.Generic;
using System.ComponentModel;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Visitors;
using Xamarin.Forms;

namespace DalvaNex.Client.Models
{
    /// <summary>
    /// Defines an item in a TreeView
    /// </summary>
    public class TreeViewItem : INotifyPropertyChanged, ITreeViewItemHandler
    {
        #region Events

        /// <summary>
        /// PropertyChanged event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Enums

        /// <summary>
        /// Load state of the item
        /// </summary>
        public enum ItemState
        {
            Initial,        // initial state of the item
            Loading,        // data is being loaded for this item
            Loaded,         // data has been loaded
        }

        #endregion

        #region Fields

        /// <summary>
        /// Every presentation property below is computed by this root's ItemPresenter on each read,
        /// so the root must be set before any of them is read.
        /// </summary>
        private TreeViewRoot _root;
        private TreeViewItem _parent;
        private int _level;
        private object _data;
        /// <summary>
        /// Stays null until the first subitem is added, and Clear sets it back to null. Every
        /// reader treats null as having no subitems.
        /// </summary>
        private TreeViewItemCollection _items;
        private bool _isOpen;
        private bool _isSelected;
        private ItemState _state;

        #endregion

        #region Ctor

        /// <summary>
        /// Public constructor 
        /// </summary>
        /// <param name="root">TreeView that will use this item</param>
        /// <param name="parent">Parent item</param>
        /// <param name="level">Level of this item in the tree</param>
        /// <param name="data">Item data object</param>
        /// <param name="isOpen">True if this item is open</param>
        public TreeViewItem(TreeViewRoot root, TreeViewItem parent, int level, object data, bool isOpen)
        {
            _root = root;
            _parent = parent;
            _level = level;
            _data = data;
            _isOpen = isOpen;
            // A new item always starts unselected and in the Initial load state.
            _state = ItemState.Initial;
        }

        /// <summary>
        /// Private constructor that is used by the Clone method
        /// </summary>
        private TreeViewItem(TreeViewRoot root, TreeViewItem parent, int level, object data,
                             bool isOpen, bool isSelected, ItemState state)
        {
            _root = root;
            _parent = parent;
            _level = level;
            _data = data;
            _isOpen = isOpen;
            // Unlike the public constructor, this one carries over the selection and load state,
            // so a clone looks the same as its source.
            _isSelected = isSelected;
            _state = state;
        }

        /// <summary>
        /// Notify helper
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Return the root of the TreeView
        /// </summary>
        public TreeViewRoot Root => _root;

        /// <summary>
        /// Reference to the parent item
        /// </summary>
        public TreeViewItem Parent => _parent;

        /// <summary>
        /// Return the level of this item (the root has level 0)
        /// </summary>
        public int Level => _level;

        /// <summary>
        /// Business object associated with this item
        /// </summary>
        public object Data => _data;

        /// <summary>
        /// Return the offset for rendering this item
        /// </summary>
        public GridLength Offset => _root.ItemPresenter.GetOffset(this);

        /// <summary>
        /// Return true if we should render the open/close icon
        /// </summary>
        public bool IsIconVisible => _root.ItemPresenter.IsIconVisible(this);

        /// <summary>
        /// The immediate subitems
        /// </summary>
        public TreeViewItemCollection Items => _items;

        /// <summary>
        /// Font icon code to use for rendering the item
        /// </summary>
        public string IconCode => _root.ItemPresenter.GetIconCode(this);

        /// <summary>
        /// Caption to use for rendering this item
        /// </summary>
        public string Caption => _root.ItemPresenter.GetCaption(this);

        /// <summary>
        /// Background color for rendering this item
        /// </summary>
        public Color BackgroundColor => _root.ItemPresenter.GetBackgroundColor(this, Root.IsReadOnly);

        /// <summary>
        /// Foreground color for rendering this item
        /// </summary>
        public Color TextColor => _root.ItemPresenter.GetTextColor(this);

        /// <summary>
        /// Get the tag color for this item
        /// </summary>
        public Color TagColor => _root.ItemPresenter.GetTagColor(this);

        /// <summary>
        /// Flag indicating if this item is currently open
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }
            set
            {
                // The guard keeps assigning the current value from raising any events.
                if (_isOpen != value)
                {
                    _isOpen = value;
                    // The icon and visibility values are not stored on the item, so bound views
                    // must be told to read them again.
                    NotifyPropertyChanged("IsVisible");
                    NotifyPropertyChanged("IsOpen");
                    NotifyPropertyChanged("IconCode");
                }
            }
        }

        /// <summary>
        /// Flag indicating if this item is selected
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                    // The presenter computes the colors from this item, so a change in selection
                    // must make views read them again.
                    NotifyPropertyChanged("BackgroundColor");
                    NotifyPropertyChanged("TextColor");
                }
            }
        }

        /// <summary>
        /// True if SubItems contains any items
        /// </summary>
        public bool HasItems => (_items == null) ? false : (Items.Count > 0);

        /// <summary>
        /// Current load state of this item
        /// </summary>
        public ItemState State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    NotifyPropertyChanged("State");
                    NotifyPropertyChanged("IsIconVisible");
                    NotifyPropertyChanged("IconCode");
                }
            }
        }

        /// <summary>
        /// Return true if this item is currently visible (all parents are open)
        /// </summary>
        public bool IsVisible
        {
            get
            {
                // An item with no parent is always visible. Any other item is visible only if
                // every ancestor up to the top is open, so the cost grows with depth.
                if (_parent == null)
                {
                    return true;
                }

                if (!_parent.IsOpen)
                {
                    return false;
                }
                return _parent.IsVisible;
            }
        }

        #endregion

        #region Visible nodes manipulation

        /// <summary>
        /// Visit each visible subitem and execute the specified action for each of them
        /// </summary>
        public void ForEachVisibleSubitem(Action<TreeViewItem> action)
        {
            // This is a depth-first, parent-before-child walk that never passes this item itself.
            // A closed child is still reported, but its subtree is skipped. Example: children B
            // (closed, with child C) and D (open, with child E) give B, D, E.
            _items?.ForEach(item =>
            {
                action.Invoke(item);
                if (item.IsOpen)
                {
                    item.ForEachVisibleSubitem(action);
                }
            });
        }

        /// <summary>
        /// Return a list of visible subitems
        /// </summary>
        public TreeViewItemCollection GetVisibleSubitems()
        {
            // The result is a new collection, so later changes to the tree do not affect it.
            TreeViewItemCollection list = new TreeViewItemCollection();
            ForEachVisibleSubitem(item => list.Add(item));
            return list;
        }

        /// <summary>
        ///  Recursively search for a item in the subitems
        /// </summary>
        /// <param name="match">Match condition</param>
        public TreeViewItem FindSubitem(Predicate<TreeViewItem> match)
        {
            // A null predicate, or having no subitems, returns null instead of throwing. This item
            // itself is never tested.
            if ((_items != null) && (match != null))
            {
                int n = _items.Count;
                for (int i = 0; i < n; i++)
                {
                    TreeViewItem child = _items[i];
                    // The search is depth-first and pre-order, and the first match wins. A child
                    // is tested before its own subtree and before its later siblings.
                    if (match(child))
                    {
                        return child;
                    }
                    child = child.FindSubitem(match);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Return the list of items from the root to this item
        /// </summary>
        /// <param name="inclusive">If true, this item is also returned</param>
        public List<TreeViewItem> GetBranch(bool inclusive)
        {
            List<TreeViewItem> list = new List<TreeViewItem>();
            if (inclusive)
            {
                list.Add(this);
            }

            // Each ancestor is inserted at the front, so the list runs from the top of the tree
            // downward. Example: an item with parent P and grandparent G gives [G, P, item] when
            // inclusive and [G, P] otherwise.
            TreeViewItem curItem = Parent;
            while (curItem != null)
            {
                list.Insert(0, curItem);
                curItem = curItem.Parent;
            }
            return list;
        }

        #endregion

        #region Clone

        /// <summary>
        /// Make a clone of this item and all its sub-items
        /// </summary>
        public TreeViewItem Clone(TreeViewRoot root, TreeViewItem parent, Action<TreeViewItem> action)
        {
            // The clone points to the same Data object and keeps the source's Level, whatever
            // parent it is given. Subscribers to PropertyChanged are not carried over.
            TreeViewItem clone = new TreeViewItem(root, parent, _level, _data, _isOpen, _isSelected, _state);
            // The action runs on each clone before its subitems are cloned, so callers see parents
            // before children.
            action?.Invoke(clone);

            _items?.ForEach(item =>
            {
                // Each child clone gets this clone as its parent and the same root, so the whole
                // copied subtree belongs to the new root.
                clone.AddItem(item.Clone(root, clone, action));
            });

            return clone;
        }

        #endregion

        #region Subitems management

        /// <summary>
        /// Add a subitem
        /// </summary>
        private void AddItem(TreeViewItem item)
        {
            if (_items == null)
            {
                _items = new TreeViewItemCollection();
            }
            _items.Add(item);
        }

        /// <summary>
        /// Add a subitem
        /// </summary>
        public TreeViewItem AddItem(object data, bool isOpen = false)
        {
            // A child inherits this item's root, and its level is one deeper than this item's.
            TreeViewItem item = new TreeViewItem(_root, this, _level + 1, data, isOpen);
            AddItem(item);
            return item;
        }

        /// <summary>
        /// Clear subitems
        /// </summary>
        public void Clear()
        {
            // No change notification is raised here. The removed children still keep this item as
            // their Parent.
            _items = null;
        }

        #endregion

        #region Visitor

        /// <summary>
        /// Accept a visitor
        /// </summary>
        public void Visit(TreeViewVisitor visitor)
        {
            // VisitItem runs before ShouldVisitSubitems, so the visitor can base that decision on
            // work it has just done for this item.
            visitor.VisitItem(this);
            if (visitor.ShouldVisitSubitems(this))
            {
                _items?.ForEach(item =>
                {
                    item.Visit(visitor);
                });
            }
        }

        #endregion

        #region ITreeViewItemHandler members

        /// <summary>
        /// Return this object as a ITreeViewItemHandler
        /// </summary>
        public ITreeViewItemHandler ItemHandler => this;

        /// <summary>
        /// Select or unselect this item
        /// </summary>
        void ITreeViewItemHandler.SelectUnselect()
        {
            // The change goes through the root instead of setting the flag directly. The flag is
            // only read here to choose which way to toggle.
            if (_isSelected)
            {
                _root.UnselectItem(this);
            }
            else
            {
                _root.SelectItem(this);
            }
        }

        /// <summary>
        /// Expand or collapse this item
        /// </summary>
        void ITreeViewItemHandler.ExpandCollapse()
        {
            // As with selection, the root performs the open or close. This method only reads the
            // current state.
            if (_isOpen)
            {
                _root.CollapseItem(this);
            }
            else
            {
                _root.ExpandItem(this);
            }
        }

        #endregion
    }
}
