/*
 * Event payload pairing a target protein state with a control protein state.
 */
using HXApp.Core.Domain;
using ObriRia.Core.Domain;

namespace HXApp.Core.Events
{
    public class ProteinStatePayload
    {
        public ProteinState TargetProteinState { get; set; }
        public ProteinState ControlProteinState { get; set; }
    }
}
