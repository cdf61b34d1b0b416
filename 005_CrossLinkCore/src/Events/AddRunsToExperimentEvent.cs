/*
 * Prism pub-sub event type whose subscribers receive an Experiment payload.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
    public class AddRunsToExperimentEvent : PubSubEvent<Experiment>
    {
    }
}
