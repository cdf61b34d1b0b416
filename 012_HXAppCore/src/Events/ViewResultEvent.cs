/*
 * Prism pub-sub event asking subscribers to view the given Result.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;

namespace HXApp.Core.Events
{
    public class ViewResultEvent : PubSubEvent<Result>
    {
    }
}
