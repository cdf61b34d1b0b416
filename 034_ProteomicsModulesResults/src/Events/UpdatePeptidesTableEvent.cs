using System.Collections.Generic;
using Microsoft.Practices.Prism.PubSubEvents;

namespace Proteomics.Modules.Results.Events
{
    /// <summary>
    /// Event that indicates that the peptides table must be updated
    /// from the given protein results
    /// </summary>
    public class UpdatePeptidesTableEvent : PubSubEvent <List<ProteinResultWrapper>>
    {
    }
}
