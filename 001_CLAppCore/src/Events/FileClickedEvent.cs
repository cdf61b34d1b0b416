/*
 * Prism pub-sub event type carrying an untyped object payload to subscribers.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace CLApp.Core.Events
{
    public class FileClickedEvent : PubSubEvent<object>
    {
    }
}
