/*
 * Prism pub-sub event type delivering a Result payload; declares no members.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class ResultAddedEvent : PubSubEvent<Result>
    {
    }
}
