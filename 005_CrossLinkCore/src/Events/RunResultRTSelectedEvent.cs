/*
 * Prism event whose payload is a named tuple of a RunResult and a double RT.
 */
using CrossLink.Core.Domain;

namespace CrossLink.Core.Events
{
	public class RunResultRTSelectedEvent : Microsoft.Practices.Prism.PubSubEvents.PubSubEvent<(RunResult Result, double RT)>
	{
	}
}
