/*
 * Declares publish and subscribe by message type, constrained to IMessage. A subscriber registers
 * and unsubscribes per message type using itself as the key; callbacks receive the sender, null by
 * default, and the message.
 */
using System;

namespace DalvaNex.Client.Interfaces
{
    public interface IMessagingService
    {
        void Publish<TMessage>(TMessage message, object sender = null) where TMessage : IMessage;
        void Subscribe<TMessage>(object subscriber, Action<object, TMessage> callback) where TMessage : IMessage;
        void Unsubscribe<TMessage>(object subscriber) where TMessage : IMessage;
    }
}
