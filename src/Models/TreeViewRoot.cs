/*
 * Owns the top-level items of a tree and a flat observable list of the items currently shown.
 * _items holds the hierarchy. _list is filled by a walk that descends only into open items, and it
 * changes only through Clear, Rebuild and the expand and collapse methods, so new items need a
 * Rebuild before they appear. Selection is single: the root tracks one selected item. Expand and
 * collapse patch the list inside main-thread calls and report through the optional callbacks.
 */
using DalvaNex.Client.Interfaces;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace DalvaNex.Client.Models
{
    public class TreeViewRoot
    {
        /// <summary>
        /// Null until the first AddItem and again after Clear; IsEmpty and the traversal methods
        /// treat null as having no items.
        /// </summary>
        private TreeViewItemCollection _items;
        private TreeViewItemObservableCollection _list;
        private TreeViewItem _selectedItem;

        public ITreeViewItemPresenter ItemPresenter { get; set; }
        public Action<TreeViewItem> OnItemSelected { get; set; }
        public Action<TreeViewItem> OnItemUnselected { get; set; }
        public Action<TreeViewItem> OnItemExpanded { get; set; }
        public Action<TreeViewItem> OnItemCollapsed { get; set; }
        /// <summary>
        /// Async loader for an item's children; returning false or throwing leaves the item
        /// unloaded, so a later expand tries again.
        /// </summary>
        public Func<TreeViewItem, Task<bool>> OnLoadItem { get; set; }
        public TreeViewItemObservableCollection List { get { return _list; } }
        public TreeViewItemCollection Items { get { return _items; } }
        public TreeViewItem SelectedItem { get { return _selectedItem; } }
        public bool IsEmpty { get { return _items == null || _items.Count == 0; } }
        public bool IsReadOnly { get; set; }

        public TreeViewRoot()
        {
            _list = new TreeViewItemObservableCollection();
        }

        public TreeViewItem GetItem(int index)
        {
            // A negative or out-of-range index, or having no items yet, gives null rather than an
            // exception.
            if (_items != null && index >= 0 && index < _items.Count)
            {
                return _items[index];
            }
            return null;
        }

        public TreeViewItem AddItem(object data, bool isOpen = false)
        {
            if (_items == null)
            {
                _items = new TreeViewItemCollection();
            }
            // Created with no parent and this root as owner; _list is not updated, so call Rebuild
            // to show it.
            TreeViewItem item = new TreeViewItem(this, null, 0, data, isOpen);
            _items.Add(item);
            return item;
        }

        private void AddItem(TreeViewItem item)
        {
            if (_items == null)
            {
                _items = new TreeViewItemCollection();
            }
            _items.Add(item);
        }

        public void Clear()
        {
            _items = null;
            _list.Clear();
        }

        public void ForEachVisibleSubitem(Action<TreeViewItem> action)
        {
            // Each top-level item is passed to action before its own subitem walk, which runs only
            // when the item is open; a null _items visits nothing.
            _items?.ForEach(item => {
                action.Invoke(item);
                if (item.IsOpen)
                {
                    item.ForEachVisibleSubitem(action);
                }
            });
        }

        public TreeViewItemCollection GetVisibleSubitems()
        {
            TreeViewItemCollection list = new TreeViewItemCollection();
            ForEachVisibleSubitem(item => {
                list.Add(item);
            });
            return list;
        }

        public TreeViewItem FindSubitem(Predicate<TreeViewItem> match)
        {
            if (_items == null || match == null)
            {
                return null;
            }
            // Depth-first: a top-level item is tested, then its subtree through item.FindSubitem,
            // before the next top-level item, so the first match in that order wins.
            for (int i = 0, rc = _items.Count; i < rc; i++)
            {
                TreeViewItem item = _items[i];
                if (match(item))
                {
                    return item;
                }
                else
                {
                    item = item.FindSubitem(match);
                    if (item != null)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Callbacks, ItemPresenter and IsReadOnly are not copied, and the copy's List stays empty
        /// until Rebuild is called on it.
        /// </summary>
        public TreeViewRoot Clone()
        {
            TreeViewRoot clone = new TreeViewRoot();
            _items?.ForEach(item => {
                // The callback handed to each item's Clone records any cloned item that reports
                // IsSelected as the copy's selection.
                clone.AddItem(item.Clone(clone, null, (m) =>
                {
                    if (m.IsSelected)
                    {
                        clone._selectedItem = m;
                    }
                }));
            });
            return clone;
        }

        /// <summary>
        /// Clears and refills _list from the visible walk, then calls ResetNotify once; use it
        /// after changing items or IsOpen flags outside the expand and collapse methods.
        /// </summary>
        public void Rebuild()
        {
            _list.Clear();
            ForEachVisibleSubitem(item => {
                _list.Add(item);
            });
            _list.ResetNotify();
        }

        public void SelectItem(TreeViewItem item)
        {
            // Does nothing when the item is already selected, so OnItemSelected fires only on a
            // change; a null item throws NullReferenceException.
            if (!item.IsSelected)
            {
                if (_selectedItem != null)
                {
                    _selectedItem.IsSelected = false;
                }
                item.IsSelected = true;
                _selectedItem = item;
                OnItemSelected?.Invoke(item);
            }
        }

        public void UnselectItem(TreeViewItem item)
        {
            // Clears the root's selection whenever the given item was selected, whether or not it
            // is the tracked one.
            if (item.IsSelected)
            {
                item.IsSelected = false;
                _selectedItem = null;
                OnItemUnselected?.Invoke(item);
            }
        }

        /// <summary>
        /// Being async void, this cannot be awaited, and its exceptions do not reach the caller,
        /// though exceptions from the loader are caught below.
        /// </summary>
        public async void ExpandItem(TreeViewItem item)
        {
            if (!item.IsOpen)
            {
                // Only an Initial item loads; while it is Loading, a second expand passes neither
                // state check and does nothing, which prevents duplicate loads.
                if (item.State == TreeViewItem.ItemState.Initial)
                {
                    item.State = TreeViewItem.ItemState.Loading;
                    bool loaded;
                    try
                    {
                        // Without a loader, loaded is false and the item reverts to Initial, so
                        // this method never opens it.
                        loaded = OnLoadItem != null && await OnLoadItem(item);
                    }
                    catch (Exception)
                    {
                        loaded = false;
                    }
                    if (loaded)
                    {
                        item.State = TreeViewItem.ItemState.Loaded;
                    }
                    else
                    {
                        item.State = TreeViewItem.ItemState.Initial;
                    }
                }
                if (item.State == TreeViewItem.ItemState.Loaded)
                {
                    await Device.InvokeOnMainThreadAsync(() => {
                        // Subitems go directly after the item's own row at IndexOf(item) + 1; when
                        // IsVisible is false, only IsOpen changes.
                        if (item.IsVisible)
                        {
                            TreeViewItemCollection subitems = item.GetVisibleSubitems();
                            _list.InsertRange(subitems, _list.IndexOf(item) + 1);
                        }
                        item.IsOpen = true;
                    });

                    // Raised only after the list update and the IsOpen change have completed on
                    // the main thread.
                    OnItemExpanded?.Invoke(item);
                }
            }
        }

        public async void CollapseItem(TreeViewItem item)
        {
            if (item.IsOpen)
            {
                // Mirrors ExpandItem without any loading: the range after the item is removed,
                // then IsOpen is cleared in the same main-thread call.
                await Device.InvokeOnMainThreadAsync(() => {
                    if (item.IsVisible)
                    {
                        TreeViewItemCollection subitems = item.GetVisibleSubitems();
                        _list.RemoveRange(subitems, _list.IndexOf(item) + 1);
                    }
                    item.IsOpen = false;
                });

                OnItemCollapsed?.Invoke(item);
            }
        }

        /// <summary>
        /// Skips loading and the IsVisible check, sets IsOpen after the main-thread insert rather
        /// than inside it, and raises no OnItemExpanded.
        /// </summary>
        public async void ForceExpandItem(TreeViewItem item)
        {
            if (!item.IsOpen)
            {
                await Device.InvokeOnMainThreadAsync(() => {
                    TreeViewItemCollection subitems = item.GetVisibleSubitems();
                    _list.InsertRange(subitems, _list.IndexOf(item) + 1);
                });
                item.IsOpen = true;
            }
        }

        /// <summary>
        /// Like CollapseItem but without the IsVisible check or OnItemCollapsed, and IsOpen is
        /// cleared after the main-thread removal.
        /// </summary>
        public async void ForceCollapseItem(TreeViewItem item)
        {
            if (item.IsOpen)
            {
                await Device.InvokeOnMainThreadAsync(() => {
                    TreeViewItemCollection subitems = item.GetVisibleSubitems();
                    _list.RemoveRange(subitems, _list.IndexOf(item) + 1);
                });
                item.IsOpen = false;
            }
        }

        public void ForceExpandToItem(TreeViewItem item)
        {
            // ForceExpandItem is async void, so each call starts without waiting for the previous
            // one; items are passed in the order GetBranch(false) returns them.
            item.GetBranch(false).ForEach(m => {
                ForceExpandItem(m);
            });
        }
    }
}
