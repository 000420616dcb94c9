using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    /// <summary>
    /// Payload-free IMessage; only its type conveys the notification.
    /// </summary>
    public class CloseJobMessage : IMessage
    {
    }
}
