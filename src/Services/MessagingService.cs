/*
 * Wraps Xamarin.Forms MessagingCenter so each message type is sent and subscribed under its full
 * type name as the message key. Subscribe and Unsubscribe use object as the sender type, matching
 * what Publish sends.
 */
namespace DalvaNex.Client.Services
{
    using System;
    using DalvaNex.Client.Interfaces;
    using Xamarin.Forms;

    public class MessagingService : IMessagingService
    {
        #region Public Methods

        public void Publish<TMessage>(TMessage message, object sender = null)
            where TMessage : IMessage
        {
            // Without a sender a fresh object is used, because MessagingCenter requires a non-null
            // sender.
            sender = sender ?? new object();
            MessagingCenter.Send(sender, typeof(TMessage).FullName, message);
        }
        public void Subscribe<TMessage>(object subscriber, Action<object, TMessage> callback)
            where TMessage : IMessage
        {
            MessagingCenter.Subscribe(subscriber, typeof(TMessage).FullName, callback);
        }

        public void Unsubscribe<TMessage>(object subscriber) where TMessage : IMessage
        {
            MessagingCenter.Unsubscribe<object, TMessage>(subscriber, typeof(TMessage).FullName);
        }
        #endregion
    }
}
