/*
 * Holds two lowercase notification action strings; one adds a local suffix.
 */
namespace DalvaNex.Client.Enums
{
    public static class NotificationActionType
    {
        public const string MessageNotification = "messagenotification";
        public const string MessageNotification_Local = "messagenotification_local";
    }
}
