/*
 * Prism pub-sub event for file clicks, carrying an untyped object payload.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;

namespace HXApp.Core.Events
{
    public class FileClickedEvent : PubSubEvent<object>
    {
    }
}
