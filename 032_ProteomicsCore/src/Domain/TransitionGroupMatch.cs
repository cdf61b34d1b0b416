/*
 * Records one fragment ion picked as a transition for an identified peptide, stored as a data
 * contract with reference tracking. As an IFeature it reports mass and charge from its fragment,
 * and run and RT range from its identification. When there is no identification, the run is null
 * and the range collapses to its own RT. The three expanded-spectra dictionaries are not data
 * members: they start empty after loading and are created on first read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// A fragment ion of an identified peptide picked as a transition in one MS2 spectrum.
    /// </summary>
    [DataContract(IsReference = true)]
    public class TransitionGroupMatch : IFeature
    {
        /// <summary>
        /// Keyed by string and not serialized; other code fills these dictionaries.
        /// </summary>
        private Dictionary<string, IMassSpectrum> _expandedFullSpectra;
        private Dictionary<string, IMassSpectrum> _expandedTargetSpectra;
        private Dictionary<string, List<Range>> _expandedTargetPeakRanges;

        /// <summary>
        /// The identification may be null; Run, StartRT and EndRT then fall back to null and this
        /// match's RT.
        /// </summary>
        public TransitionGroupMatch(PeptideIdentification peptideIdentification, FragmentIon fragment, double relativeIntensity, double rt)
        {
            PeptideIdentification = peptideIdentification;
            Fragment = fragment;
            RelativeIntensity = relativeIntensity;
            RT = rt;
        }

        [DataMember(Order = 0)]
        public PeptideIdentification PeptideIdentification { get; private set; }

        [DataMember(Order = 1)]
        public FragmentIon Fragment { get; private set; }

        /// <summary>
        /// The retention time of the spectrum the transition was picked from; StartRT and EndRT
        /// return it when there is no identification.
        /// </summary>
        [DataMember(Order = 2)]
        public double RT { get; set; }

        /// <summary>
        /// Percent of the spectrum's summed peak intensity.
        /// </summary>
        [DataMember(Order = 3)]
        public double RelativeIntensity { get; set; }

        [DataMember(Order = 4)]
        public double RawIntensity { get; set; }

        [DataMember(Order = 5)]
        public IsotopicProfile IsotopicProfile { get; set; }

        [DataMember(Order = 6)]
        public double Pchi { get; set; }

        [DataMember(Order = 7)]
        public double Cosine { get; set; }

        [DataMember(Order = 8)]
        public int NumberOfNeighbors { get; set; }

        [DataMember(Order = 9)]
        public double DistanceToNearestLesserNeighbor { get; set; }

        [DataMember(Order = 10)]
        public double DistanceToNearestGreaterNeighbor { get; set; }

        [DataMember(Order = 11)]
        public List<FragmentIon> OverlappingFragments { get; set; }

        /// <summary>
        /// NaN rather than 0 marks the complexity as not computed.
        /// </summary>
        [DataMember(Order = 12)]
        public double SpectralComplexity { get; set; } = double.NaN;

        [DataMember(Order = 13)]
        public DeuteriumExpansionSweepingFunction DeuteriumExpansionSweepingFunction { get; set; }

        public double MonoIsotopicMass => Fragment.MonoIsotopicMass;

        public int Charge => Fragment.Charge;

        public Run Run => PeptideIdentification?.Run;

        /// <summary>
        /// With an identification the range is the identification's StartRT to EndRT; without one,
        /// StartRT and EndRT both equal RT, a range of zero width.
        /// </summary>
        public double StartRT => PeptideIdentification?.StartRT ?? RT;

        public double EndRT => PeptideIdentification?.EndRT ?? RT;

        public IsotopicProfile TheoreticalIsotopicProfile => Fragment.TheoreticalIsotopicProfile;

        /// <summary>
        /// NaN when no observed profile has been set.
        /// </summary>
        public double SummedObservedProfileIntensity => IsotopicProfile?.SumOfIsotopicPeakIntensities ?? double.NaN;

        /// <summary>
        /// The Any check avoids Max on an empty profile, which would throw; for peaks of intensity
        /// 10, 40 and 25 the result is 40.
        /// </summary>
        public double MaxObservedProfileIntensity => IsotopicProfile != null && IsotopicProfile.Any() ? IsotopicProfile.Max(peak => peak.Intensity) : double.NaN;

        /// <summary>
        /// Not saved with the result, so after Open each of these dictionaries starts empty.
        /// </summary>
        public Dictionary<string, IMassSpectrum> ExpandedFullSpectra => _expandedFullSpectra ?? (_expandedFullSpectra = new Dictionary<string, IMassSpectrum>());

        public Dictionary<string, IMassSpectrum> ExpandedTargetSpectra => _expandedTargetSpectra ?? (_expandedTargetSpectra = new Dictionary<string, IMassSpectrum>());

        public Dictionary<string, List<Range>> ExpandedTargetPeakRanges => _expandedTargetPeakRanges ?? (_expandedTargetPeakRanges = new Dictionary<string, List<Range>>());
    }
}
