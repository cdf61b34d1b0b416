using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// What to take from a data file: MS level ("1", "2", ...), retention time and m/z windows,
    /// precursor and ion mobility filters, and how spectra are combined.
    /// </summary>
    [DataContract]
    public class DataExtractionSettings
    {
        [DataMember] public string MSLevel { get; set; } = "1";
        [DataMember] public DataAggregationType AggregationType { get; set; } = DataAggregationType.Sum;
        [DataMember] public IList<Range> RTRanges { get; set; } = new List<Range>();
        [DataMember] public IList<Range> MZRanges { get; set; } = new List<Range>();
        [DataMember] public double PrecursorMass { get; set; }
        [DataMember] public double PrecursorMassTolerance { get; set; }
        [DataMember] public double TargetMass { get; set; }
        [DataMember] public double IonMobility { get; set; }
        [DataMember] public double IonMobilityTolerance { get; set; } = double.MaxValue;
    }
}
