/*
 * Publish and subscribe keyed by message type; handlers get both the sender and the message.
 */
using System;

namespace MPUP2.XamarinForms.Services.MessagingService
{
    public interface IMessageService
    {
        void Publish<TMessage>(object sender, TMessage message);
        void Subscribe<TMessage>(object subscriber, Action<object, TMessage> handler);
    }
}
