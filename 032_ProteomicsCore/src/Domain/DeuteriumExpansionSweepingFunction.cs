/*
 * Holds two integer-keyed maps of doubles, one of area differences and one of centroid
 * differences, set once by the constructor and serialized as data members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// KnownType lets the data-contract serializer handle Dictionary&lt;int, double&gt; instances
    /// stored behind the read-only interface properties.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Dictionary<int, double>))]
    public sealed class DeuteriumExpansionSweepingFunction
    {
        public DeuteriumExpansionSweepingFunction(IReadOnlyDictionary<int, double> areas, IReadOnlyDictionary<int, double> centroids)
        {
            AreasDifferences = areas;
            CentroidDifferences = centroids;
        }

        [DataMember]
        public IReadOnlyDictionary<int, double> AreasDifferences { get; private set; }
        [DataMember]
        public IReadOnlyDictionary<int, double> CentroidDifferences { get; private set; }
    }
}
