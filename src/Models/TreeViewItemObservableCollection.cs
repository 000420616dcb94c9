using System.Collections.Specialized;
using System.ComponentModel;

namespace DalvaNex.Client.Models
{
    /// <summary>
    /// Observable collection of TreeView items
    /// </summary>
    public class TreeViewItemObservableCollection : TreeViewItemCollection, INotifyPropertyChanged, INotifyCollectionChanged
    {
        /// <summary>
        /// PropertyChanged event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raise a PropertyChanged event
        /// </summary>
        /// <param name="propName">Name of the changed property</param>
        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// CollectionChanged event
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raise a CollectionChanged event
        /// </summary>
        /// <param name="e">Change details</param>
        public void NotifyCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Add a range of items. Raise change events
        /// </summary>
        public void AddRange(TreeViewItemCollection items)
        {
            // A null or empty argument changes nothing and raises no events.
            if ((items != null) && (items.Count > 0))
            {
                foreach (TreeViewItem item in items)
                {
                    Add(item);
                    // One Add event is raised per item instead of a single batch event, so
                    // listeners see each item as it is appended.
                    NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
                }
            }
        }

        /// <summary>
        /// Insert a range of items. Raise change events
        /// </summary>
        public void InsertRange(TreeViewItemCollection items, int index)
        {
            if ((items != null) && (items.Count > 0))
            {
                foreach (TreeViewItem item in items)
                {
                    // Each item goes at the next index, so the range keeps its order. Example:
                    // index 3 with two items places them at 3 and 4.
                    Insert(index, item);
                    NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
                    index += 1;
                }
            }
        }

        /// <summary>
        /// Remove items. Raise change events
        /// </summary>
        public void RemoveRange(TreeViewItemCollection items, int index)
        {
            if ((items != null) && (items.Count > 0))
            {
                foreach (TreeViewItem item in items)
                {
                    // Each removal shifts the following entries down, so the same index is removed
                    // on every pass. The items must sit at index through index+Count-1 in the same
                    // order, because each event reports the item passed in, not the one actually
                    // removed. Example: index 2 with three items removes what was at 2, 3 and 4.
                    RemoveAt(index);
                    NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
                }
            }
        }

        /// <summary>
        /// Raise a Reset CollectionChanged event
        /// </summary>
        public void ResetNotify()
        {
            // Use this after changing the contents without raising per-item events, so listeners
            // reload the whole list.
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
