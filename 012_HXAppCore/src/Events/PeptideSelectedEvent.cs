/*
 * Prism pub-sub event announcing a peptide selection through a PeptidePayload.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;

namespace HXApp.Core.Events
{
    public class PeptideSelectedEvent : PubSubEvent<PeptidePayload>
    {
    }
}
