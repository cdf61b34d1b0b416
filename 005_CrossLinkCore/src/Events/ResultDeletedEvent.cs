/*
 * Prism pub-sub event type whose payload is a ResultPlaceholder instance.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
    public class ResultDeletedEvent : PubSubEvent<ResultPlaceholder>
    {
    }
}
