/*
 * Observable list that moves one item and reports the move through OrderChanged and through a
 * single Move collection change.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using DalvaNex.Client.Interfaces;
using Xamarin.Forms;

namespace DalvaNex.Client.Models
{
    public class OrderableCollection<T> : ObservableCollection<T>, IOrderableCollection
    {
        public OrderableCollection() : base()
        {

        }

        public event EventHandler OrderChanged;

        public void ChangeOrdinal(int oldIndex, int newIndex)
        {
            // Works on Items directly, so the base class raises no Remove or Insert notifications
            // of its own. newIndex counts positions after the removal: [A,B,C] moved from 0 to 2
            // gives [B,C,A].
            T item = this.Items[oldIndex];

            this.Items.RemoveAt(oldIndex);
            this.Items.Insert(newIndex, item);

            OrderChanged?.Invoke(this, EventArgs.Empty);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex));
        }
    }
}
