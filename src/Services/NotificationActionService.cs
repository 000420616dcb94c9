/*
 * Routes a notification action to app navigation. The two message-notification actions decode
 * their JSON payload and publish a request to show that message; any other action throws
 * NotImplementedException.
 */
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Messages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Services
{
    public class NotificationActionService : INotificationActionService
    {
        IMessagingService _messagingService;

        public NotificationActionService( IMessagingService messagingService)
        {
            _messagingService = messagingService;
        }

        void NavigateToMessage(string encodedData)
        {
            Dictionary<string, object> args = null;
            try
            {
                // The payload must be a JSON object; a literal null gives null args, which the
                // check below skips.
                args = JsonConvert.DeserializeObject<Dictionary<string, object>>(encodedData); ;
            }
            catch(Exception ex)
            {
                throw new Exception("Unable to deserialize message encoded data " + ex.Message);
            }
            // MessageId is read through ToString, so both 42 and "42" parse to 42; a missing or
            // non-integer id publishes nothing.
            if (args != null && args.ContainsKey("MessageId") && int.TryParse( args["MessageId"].ToString(), out var messageId))
            {
                _messagingService.Publish(new ShowMessagesPageMessage { MessageId = messageId });
            }
        }
        public void TriggerAction(string action, string encodedData)
        {
            if(action == "messagenotification" || action == "messagenotification_local")
            {
                NavigateToMessage(encodedData);
            }
            else
            {
                throw new NotImplementedException("The supplied notification action " + action + " is not supported)");
            }
        }
    }
}
