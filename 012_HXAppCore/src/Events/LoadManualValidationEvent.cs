/*
 * Prism pub-sub event that delivers a Result for loading manual validation.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Core.Events
{
    public class LoadManualValidationEvent : PubSubEvent<Result>
    {
    }
}
