/*
 * Message pairing an IsBusy flag with an accompanying busy message string.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ChangeBusyStatusMessage : IMessage
    {
        public string BusyMessage { get; set; }
        public bool IsBusy { get; set; }
    }
}
