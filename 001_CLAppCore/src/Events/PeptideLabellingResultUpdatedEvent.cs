/*
 * Prism pub-sub event type passing a PeptideLabellingResult to subscribers.
 */
using CLApp.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CLApp.Core.Events
{
    public class PeptideLabellingResultUpdatedEvent : PubSubEvent<PeptideLabellingResult>
    {

    }
}
