/*
 * Prism pub-sub event announcing that a result placeholder was deleted.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Core.Events
{
    public class ResultDeletedEvent : PubSubEvent<ResultPlaceholder>
    {
    }
}
