/*
 * Keeps a locked list that pairs each handler with the message type it was registered for. Publish
 * copies the matching handlers out under the lock and calls them after releasing it, so a handler
 * may itself subscribe without blocking. Subscribing a handler twice makes it run twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MPUP2.XamarinForms.Services.MessagingService
{
    /// <summary>
    /// Hands each published message to the handlers subscribed to its type, on the publisher's thread.
    /// </summary>
    public class MessageService : IMessageService
    {
        private readonly List<KeyValuePair<Type, Delegate>> _Handlers = new List<KeyValuePair<Type, Delegate>>();

        public void Publish<TMessage>(object sender, TMessage message)
        {
            List<Action<object, TMessage>> handlers;
            lock (_Handlers)
            {
                // Matching is on the exact type, so a handler registered for a base type or
                // interface misses derived messages. The cast holds because each entry was stored
                // with its own TMessage.
                handlers = _Handlers.Where(h => h.Key == typeof(TMessage)).Select(h => (Action<object, TMessage>)h.Value).ToList();
            }

            foreach (var handler in handlers)
            {
                handler(sender, message);
            }
        }

        public void Subscribe<TMessage>(object subscriber, Action<object, TMessage> handler)
        {
            lock (_Handlers)
            {
                _Handlers.Add(new KeyValuePair<Type, Delegate>(typeof(TMessage), handler));
            }
        }
    }
}
