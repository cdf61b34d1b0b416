/*
 * Declares a Prism pub-sub event whose payload pairs a Result with a
 * TransitionGroupIdentificationRoutine.
 */
namespace Proteomics.Core.Events
{
    using SelvaTor.Core.Domain;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Proteomics.Core.Domain;
    using Proteomics.Processing;

    public class ReProcessTransitionsEvent : PubSubEvent<ReProcessTransitionsArgs>
    {

    }

    public struct ReProcessTransitionsArgs
    {
        public Result Result;
        public TransitionGroupIdentificationRoutine Routine;
    }

}
