/*
 * Declares moving an item between indexes and an OrderChanged event.
 */
using System;

namespace DalvaNex.Client.Interfaces
{
    public interface IOrderableCollection
    {
        event EventHandler OrderChanged;
        void ChangeOrdinal(int oldIndex, int newIndex);
    }
}
