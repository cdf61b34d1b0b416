/*
 * Prism pub-sub event type whose subscribers receive a Result payload.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CLApp.Core.Events
{
    public class LoadManualValidationEvent : PubSubEvent<Result>
    {
    }
}
