/*
 * Prism pub-sub event carrying a Result payload to subscribers.
 */
using Proteomics.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace Proteomics.Core.Events
{
    public class ResultAddedEvent : PubSubEvent<Result>
    {
    }
}
