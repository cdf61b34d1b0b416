/*
 * Prism pub-sub event whose payload pairs an unnamed bool with a Result.
 */
using Proteomics.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace Proteomics.Core.Events
{
    public class TransitionGroupReProcessingCompleted : PubSubEvent<(bool, Result)>
    {
    }
}
