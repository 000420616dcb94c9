/*
 * Declares setup of local notifications and showing one with a title, message, action and encoded
 * data string.
 */
namespace DalvaNex.Client.Interfaces
{
    public interface ILocalNotificationManager
    {
        void Initialize();
        void Show(string title, string message, string action, string encodedData);
    }
}
