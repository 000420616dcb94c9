/*
 * Message carrying only a busy message string, with no separate busy flag.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ChangeSyncBusyMessage : IMessage
    {
        public string BusyMessage { get; set; }
    }
}
