/*
 * Prism pub-sub event type carrying a Result; adds no own members.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class ResultUpdatedEvent : PubSubEvent<Result>
    {
    }
}
