/*
 * Prism pub-sub event type whose subscribers receive a Result payload.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
    public class LoadManualValidationEvent : PubSubEvent<Result>
    {
    }
}
