/*
 * Prism pub-sub event announcing that a Run was deleted.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Core.Events
{
    public class RunDeletedEvent : PubSubEvent<Run>
    {
    }
}
