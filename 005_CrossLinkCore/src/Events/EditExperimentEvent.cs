/*
 * Prism pub-sub event type carrying an Experiment to its subscribers.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
    public class EditExperimentEvent : PubSubEvent<Experiment>
    {
    }
}
