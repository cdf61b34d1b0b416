/*
 * Prism pub-sub event type passing a CLPeptide to its subscribers.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;


namespace CLApp.Core.Events
{
    public class PeptideSelectedEvent : PubSubEvent<CLPeptide>
    {
    }
}
