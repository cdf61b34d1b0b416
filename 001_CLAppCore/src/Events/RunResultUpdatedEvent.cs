/*
 * Prism pub-sub event type passing a RunResult to its subscribers.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class RunResultUpdatedEvent : PubSubEvent<RunResult>
    {
    }
}
