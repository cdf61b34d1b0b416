/*
 * Prism pub-sub event type carrying an object payload; adds no members.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace CLApp.Core.Events
{
    public class LoadProjectDataEvent : PubSubEvent<object>
    {
    }
}
