using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Messages
{
    /// <summary>
    /// IMessage carrying one SidePanelItem, which is null unless set.
    /// </summary>
    public class RemoveSidePanelItemMessage : IMessage
    {
        public SidePanelItem Item { get; set; }
    }
}
