/*
 * Declares how a list picker control has its items replaced, hidden and shown, and reports the
 * keys of the visible items.
 */
using DalvaNex.Client.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvaNex.Client.Interfaces
{
    public interface IListControl
    {
        /// <summary>
        /// selectIfJustOne is false unless the caller passes true.
        /// </summary>
        Task UpdateListItems(List<ListPickerItem> items, bool selectIfJustOne = false);
        /// <summary>
        /// Hiding is asynchronous while the matching show call is synchronous; both take a list of
        /// strings.
        /// </summary>
        Task HideListItems(List<string> items);
        void ShowListItems(List<string> items);
        List<string> GetVisibleListItemKeys();
    }
}
