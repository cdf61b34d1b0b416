/*
 * Prism pub-sub event type delivering a ProteinStateReagentPair to subscribers.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class StateReagentPairSelectedEvent : PubSubEvent<ProteinStateReagentPair>
    {
    }
}
