/*
 * Prism pub-sub event publishing an updated list of RunResult items.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Generic;

namespace HXApp.Core.Events
{
    public class RunResultsUpdated : PubSubEvent<IList<RunResult>>
    {
    }
}
