using System;
using System.Collections.Generic;
using System.Linq;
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
        [DataMember] public string MSLevel { get; set; } = StringTable.MS1TermString;
        [DataMember] public DataAggregationType AggregationType { get; set; } = DataAggregationType.Sum;
        [DataMember] public IList<Range> RTRanges { get; set; } = new List<Range> { new Range(0, double.MaxValue) };
        [DataMember] public IList<Range> MZRanges { get; set; } = new List<Range> { new Range(0, double.MaxValue) };
        [DataMember] public double PrecursorMass { get; set; }
        [DataMember] public double PrecursorMassTolerance { get; set; }
        [DataMember] public int PrecursorCharge { get; set; }
        [DataMember] public double RetentionTime { get; set; }
        [DataMember] public double RTTolerance { get; set; }
        [DataMember] public double TargetMass { get; set; }
        [DataMember] public double IonMobility { get; set; }
        [DataMember] public double IonMobilityTolerance { get; set; } = double.MaxValue;

        /// <summary>
        /// Whether a spectrum's description fits: its level (when one is set), its retention time
        /// within one of the ranges (and within RTTolerance of RetentionTime when a tolerance is
        /// set), its precursor charge (when both are known), its precursor within the tolerance of the precursor mass (when
        /// a precursor mass is set) and its ion mobility within the tolerance.
        /// </summary>
        public bool CheckSpectrum(IMassSpectrum spectrum)
        {
            if (spectrum == null) return false;
            if (!string.IsNullOrEmpty(MSLevel) && spectrum.Level != MSLevel) return false;
            if (RTRanges != null && RTRanges.Count > 0 && !RTRanges.Any(r => r.ContainsValue(spectrum.StartRT))) return false;
            if (PrecursorCharge > 0 && spectrum.PrecursorCharge > 0 && spectrum.PrecursorCharge != PrecursorCharge) return false;
            if (RTTolerance > 0 && Math.Abs(spectrum.StartRT - RetentionTime) > RTTolerance) return false;
            if (PrecursorMass > 0 && Math.Abs(spectrum.PrecursorMass - PrecursorMass) > PrecursorMassTolerance) return false;
            if (Math.Abs(spectrum.IonMobility - IonMobility) > IonMobilityTolerance) return false;
            return true;
        }
    }
}
