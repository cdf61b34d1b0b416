/*
 * Prism pub-sub event type whose payload is a Result instance.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
	public class QuantifyResultsEvent : PubSubEvent<Result>
	{
	}
}
