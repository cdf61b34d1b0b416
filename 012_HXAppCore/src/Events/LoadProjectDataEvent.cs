/*
 * Prism pub-sub event for loading project data, with an untyped object payload.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Core.Events
{
    public class LoadProjectDataEvent: PubSubEvent<object>
    {
    }
}
