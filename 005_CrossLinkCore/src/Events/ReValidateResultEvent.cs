/*
 * Prism pub-sub event type carrying a Result to its subscribers.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
    public class ReValidateResultEvent : PubSubEvent<Result>
    {
    }
    
}
