/*
 * Prism pub-sub event type whose payload is a plain string.
 */
using CrossLink.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
	public class RunSelectedEvent : PubSubEvent<string>
	{
	}
}
