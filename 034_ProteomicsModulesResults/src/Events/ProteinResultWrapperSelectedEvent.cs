using Microsoft.Practices.Prism.PubSubEvents;

namespace Proteomics.Modules.Results.Events
{
    /// <summary>
    /// Event that gets fired when a protein result is selected
    /// </summary>
    public class ProteinResultWrapperSelectedEvent : PubSubEvent <ProteinResultWrapper>
    {
    }
}
