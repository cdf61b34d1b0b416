/*
 * Ordered collection of labels that adds nothing to the base Collection.
 */
using System.Collections.ObjectModel;

namespace MassSpecGraph.Series.Label
{
    public class LabelCollection : Collection<LabelBase>
    {
    }
}
