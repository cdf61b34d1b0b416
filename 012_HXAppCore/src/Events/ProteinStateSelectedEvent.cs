/*
 * Prism pub-sub event publishing a selected target and control protein-state pair.
 */
using HXApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;

namespace HXApp.Core.Events
{
    public class ProteinStateSelectedEvent : PubSubEvent<ProteinStatePayload>
    {
    }
}
