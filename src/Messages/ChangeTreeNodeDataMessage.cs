/*
 * IMessage pairing an ExternalId with a Description string, both null unless set.
 */
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ChangeTreeNodeDataMessage : IMessage
    {
        public string ExternalId { get; set; }

        public string Description { get; set; }
    }
}
