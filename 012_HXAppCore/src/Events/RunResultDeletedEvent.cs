/*
 * Prism pub-sub event announcing that a RunResult was deleted.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Core.Events
{
    public class RunResultDeletedEvent : PubSubEvent<RunResult>
    {
    }
}
