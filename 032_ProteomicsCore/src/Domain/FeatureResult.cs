/*
 * Records an MS1 isotopic feature: its observed and predicted isotopic profiles, its elution
 * window and its fit statistics, stored as data contract members in a fixed order. Charge and
 * monoisotopic m/z come straight from the observed profile. The summed and maximum intensities
 * return NaN when there is no observed profile, and the maximum also returns NaN when the profile
 * is empty. The three dictionaries of expanded spectra and peak ranges are created empty on first
 * read and are not data members, so they are not serialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// An MS1 isotopic feature found at one retention time, with the fit of its observed profile
    /// to the predicted one.
    /// </summary>
    [DataContract(IsReference = true)]
    public class FeatureResult : IFeature
    {
        /// <summary>
        /// Backing fields for the lazy dictionaries below. Without DataMember they are left out of
        /// serialization and come back null, and the getters then replace them with empty
        /// dictionaries.
        /// </summary>
        private Dictionary<string, IMassSpectrum> _expandedFullSpectra;
        private Dictionary<string, IMassSpectrum> _expandedTargetSpectra;
        private Dictionary<string, List<Range>> _expandedTargetPeakRanges;

        public FeatureResult(Run run, IsotopicProfile observedProfile, IsotopicProfile theoreticalProfile)
        {
            Run = run;
            IsotopicProfile = observedProfile;
            TheoreticalIsotopicProfile = theoreticalProfile;
        }

        [DataMember(Order = 0)]
        public Run Run { get; set; }

        [DataMember(Order = 1)]
        public IsotopicProfile IsotopicProfile { get; private set; }

        [DataMember(Order = 2)]
        public IsotopicProfile TheoreticalIsotopicProfile { get; private set; }

        [DataMember(Order = 3)]
        public double RT { get; set; }

        [DataMember(Order = 4)]
        public double StartRT { get; set; }

        [DataMember(Order = 5)]
        public double EndRT { get; set; }

        [DataMember(Order = 6)]
        public double ChiSquared { get; set; }

        [DataMember(Order = 7)]
        public double PValue { get; set; }

        [DataMember(Order = 8)]
        public double TotalIntensity { get; set; }

        [DataMember(Order = 9)]
        public double PeakDensity { get; set; }

        /// <summary>
        /// NaN until a value is assigned.
        /// </summary>
        [DataMember(Order = 10)]
        public double SpectralComplexity { get; set; } = double.NaN;

        [DataMember(Order = 11)]
        public DeuteriumExpansionSweepingFunction DeuteriumExpansionSweepingFunction { get; set; }

        /// <summary>
        /// Null when the run or its sample is missing.
        /// </summary>
        public string FileName => Run?.Sample?.FileName;

        /// <summary>
        /// The observed monoisotopic m/z.
        /// </summary>
        public double MonoIsotopicMass => IsotopicProfile.MonoIsotopicMZ;

        /// <summary>
        /// Charge and MonoIsotopicMass read IsotopicProfile without a null check, so they need an
        /// observed profile to be set.
        /// </summary>
        public int Charge => IsotopicProfile.Charge;

        /// <summary>
        /// NaN rather than 0 when there is no profile.
        /// </summary>
        public double SummedObservedProfileIntensity => IsotopicProfile?.SumOfIsotopicPeakIntensities ?? double.NaN;

        /// <summary>
        /// For example, peaks of intensity 10, 40 and 25 give 40. An empty or null profile gives
        /// NaN.
        /// </summary>
        public double MaxObservedProfileIntensity => IsotopicProfile != null && IsotopicProfile.Any() ? IsotopicProfile.Max(peak => peak.Intensity) : double.NaN;

        public Dictionary<string, IMassSpectrum> ExpandedFullSpectra => _expandedFullSpectra ?? (_expandedFullSpectra = new Dictionary<string, IMassSpectrum>());

        public Dictionary<string, IMassSpectrum> ExpandedTargetSpectra => _expandedTargetSpectra ?? (_expandedTargetSpectra = new Dictionary<string, IMassSpectrum>());

        public Dictionary<string, List<Range>> ExpandedTargetPeakRanges => _expandedTargetPeakRanges ?? (_expandedTargetPeakRanges = new Dictionary<string, List<Range>>());
    }
}
