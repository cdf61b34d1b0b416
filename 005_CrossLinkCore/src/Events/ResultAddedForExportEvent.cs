/*
 * Prism pub-sub event type carrying a ResultPlaceholder to its subscribers.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
    public class ResultAddedForExportEvent : PubSubEvent<ResultPlaceholder>
    {
    }
}
