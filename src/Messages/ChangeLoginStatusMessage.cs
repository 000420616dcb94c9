/*
 * Message carrying a login status value with flags for session expiry and for showing the login
 * page.
 */
using DalvaNex.Client.Enums;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Messages
{
    public class ChangeLoginStatusMessage : IMessage
    {
        public LoginStatusType LoginStatusType { get; set; }
        public bool SessionExpired { get; set; }
        public bool ShowLoginPage { get; set; }
    }
}
