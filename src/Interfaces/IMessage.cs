namespace DalvaNex.Client.Interfaces
{
    /// <summary>
    /// Marker for the messages sent through IMessagingService.
    /// </summary>
    public interface IMessage
    {
    }
}
