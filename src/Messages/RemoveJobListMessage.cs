using System.Collections.Generic;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    /// <summary>
    /// IMessage carrying a list of integer ids, null unless set.
    /// </summary>
    public class RemoveJobListMessage : IMessage
    {
        public List<int> RemoveList { get; set; }
    }
}
