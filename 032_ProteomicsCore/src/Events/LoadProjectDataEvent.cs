/*
 * Prism pub-sub event with an untyped object payload, so subscribers must cast it.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace Proteomics.Core.Events
{
    public class LoadProjectDataEvent : PubSubEvent<object>
    {
    }
}
