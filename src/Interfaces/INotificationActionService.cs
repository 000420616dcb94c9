/*
 * Declares one call that runs a notification action with its encoded data string.
 */
namespace DalvaNex.Client.Interfaces
{
    public interface INotificationActionService
    {
        void TriggerAction(string action, string encodeddata);
    }
}
