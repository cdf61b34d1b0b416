/*
 * Prism pub-sub event type publishing a Result object to subscribers.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class ResultSelectedEvent : PubSubEvent<Result>
    {
    }
}
