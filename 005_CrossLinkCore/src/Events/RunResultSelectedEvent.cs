/*
 * Prism pub-sub event type whose payload is a single RunResult.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
	public class RunResultSelectedEvent : PubSubEvent<RunResult>
	{
	}
}
