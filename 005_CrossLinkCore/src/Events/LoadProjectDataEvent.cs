/*
 * Prism event with an untyped object payload; subscribers cast it themselves.
 */
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
	public class LoadProjectDataEvent : PubSubEvent<object>
	{
	}
}
