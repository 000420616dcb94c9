using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.Messages
{
    /// <summary>
    /// IMessage carrying one JobMasterView, which is null unless set.
    /// </summary>
    public class RefreshJobListMessage : IMessage
    {
        public JobMasterView Job { get; set; }
    }
}
