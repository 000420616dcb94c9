using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Messages
{
    /// <summary>
    /// IMessage giving a side panel item, an optional page reference and a visibility flag.
    /// </summary>
    public class ShowHideSidePanelItemMessage : IMessage
    {
        public SidePanelItem Item { get; set; }

        /// <summary>
        /// Nullable, so an unset page id stays distinct from a page id of 0.
        /// </summary>
        public int? PageId { get; set; }

        public string PageName { get; set; }

        public bool IsVisible { get; set; }
    }
}
