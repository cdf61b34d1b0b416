/*
 * Prism pub-sub event publishing the Result that was selected.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Core.Events
{
    public class ResultSelectedEvent : PubSubEvent<Result>
    {
    }
}
