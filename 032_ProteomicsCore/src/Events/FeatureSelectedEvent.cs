/*
 * Prism pub-sub event that broadcasts an IFeature to its subscribers.
 */
using Proteomics.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace Proteomics.Core.Events
{
    public class FeatureSelectedEvent : PubSubEvent<IFeature>
    {
    }
}
