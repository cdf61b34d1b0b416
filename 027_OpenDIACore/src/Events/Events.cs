using Microsoft.Practices.Prism.PubSubEvents;
using OpenDIA.Core.Domain;

namespace OpenDIA.Core.Events
{
    /// <summary>
    /// Published with the result to show (a <see cref="Result"/>).
    /// </summary>
    public class ViewResultEvent : PubSubEvent<object> { }

    /// <summary>
    /// Published when a transition group is selected in the results list (null when none is).
    /// </summary>
    public class ScoredTransitionResultSelectedEvent : PubSubEvent<ScoredTransitionResult> { }
}
