/*
 * Prism pub-sub event type carrying a Tuple of a string and a double.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using System;

namespace CrossLink.Core.Events
{
	public class ScoreCutoffChanged : PubSubEvent<Tuple<string,double>>
	{
	}
}
