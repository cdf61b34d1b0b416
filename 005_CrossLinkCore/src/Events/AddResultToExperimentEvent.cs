/*
 * Prism pub-sub event type whose payload is an Experiment instance.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
    public class AddResultToExperimentEvent : PubSubEvent<Experiment>
    {
    }
}
