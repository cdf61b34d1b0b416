/*
 * Prism pub-sub event type whose payload is a ProteinStateConcentrationPair from the shared
 * domain.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
	public class StateConcentrationPairSelectedEvent : PubSubEvent<ProteinStateConcentrationPair>
	{
	}
}
