/*
 * Message carrying one SidePanelItem, the only data it holds.
 */
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Messages
{
    public class AddSidePanelItemMessage : IMessage
    {
        public SidePanelItem Item { get; set; }
    }
}
