/*
 * Carries everything a list picker page is opened with: its title, the items to show and their
 * keys, options for multi-select, filtering, select all or none, icons, saving with nothing
 * selected and cancelling, and the handler to run when a selection is made.
 */
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class PickerInitData
    {
        public string PageTitle { get; set; }
        public bool IsMultiSelect { get; set; }
        public bool CanFilter { get; set; }
        public bool CanSelectAllNone { get; set; }
        public bool HasIcon { get; set; }
        public bool CanSaveWhenNoItemsSelected { get; set; }
        public List<ListPickerItem> ListData { get; set; }
        public List<string> Keys { get; set; }
        public OnSelect OnSelect { get; set; }
        public bool ClearSelectedIfAll { get; set; }
        public bool CanCancel { get; set; }
        public bool UseIds { get; set; }
    }
}
