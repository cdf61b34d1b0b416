/*
 * Records a peptide found in one run over a retention-time window, with its spectrum matches, XIC
 * peaks and an optional observed isotopic profile. The best match is worked out again on every
 * read as the one with the lowest E, and Transitions come from it. Charge, mass and the
 * theoretical profile come from Peptide. The observed intensities return NaN when there is no
 * profile. PrimaryKey joins the peptide's hash, the sample's file name and RT into one string. The
 * expanded-spectra dictionaries are created lazily and are not data members, so they are not
 * serialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;
using ObriRia.Core.Domain.Alignment;
using Proteomics.Core.Utility;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// A peptide identified in one run over an elution window, backed by one or more spectrum
    /// matches; its transitions are those of its best match.
    /// </summary>
    [DataContract(IsReference = true)]
    public class PeptideIdentification : IFeature, IPeptideLightable
    {
        private List<PeptideSpectrumMatch> _peptideSpectrumMatches;
        private List<ChromatographicPeak> _xicPeaks;
        private Dictionary<string, IMassSpectrum> _expandedFullSpectra;
        private Dictionary<string, IMassSpectrum> _expandedTargetSpectra;
        private Dictionary<string, List<Range>> _expandedTargetPeakRanges;

        /// <summary>
        /// ToList copies the matches into a list this object owns, so later changes to the caller's
        /// collection do not reach it. A null psms throws.
        /// </summary>
        public PeptideIdentification(Run run, Peptide peptide, IEnumerable<PeptideSpectrumMatch> psms)
        {
            Run = run;
            Peptide = peptide;
            _peptideSpectrumMatches = psms.ToList();
        }

        [DataMember(Order = 0)]
        public Run Run { get; set; }

        [DataMember(Order = 1)]
        public Peptide Peptide { get; private set; }

        [DataMember(Order = 2)]
        public List<PeptideSpectrumMatch> PeptideSpectrumMatches
        {
            // The lazy creation also covers an instance built by deserialization whose matches
            // field was never set.
            get { return _peptideSpectrumMatches ?? (_peptideSpectrumMatches = new List<PeptideSpectrumMatch>()); }
            private set { _peptideSpectrumMatches = value; }
        }

        [DataMember(Order = 3)]
        public double StartRT { get; set; }

        [DataMember(Order = 4)]
        public double RT { get; set; }

        [DataMember(Order = 5)]
        public double EndRT { get; set; }

        [DataMember(Order = 6)]
        public double Score { get; set; }

        [DataMember(Order = 7)]
        public double IndexedRT { get; set; }

        [DataMember(Order = 8)]
        public bool IsIndexedRTSet { get; set; }

        [DataMember(Order = 9)]
        public bool IsRTReference { get; set; }

        [DataMember(Order = 10)]
        public bool IsAmbiguous { get; set; }

        [DataMember(Order = 11)]
        public bool SelectedForExport { get; set; }

        [DataMember(Order = 12)]
        public List<ChromatographicPeak> XicPeaks
        {
            get { return _xicPeaks ?? (_xicPeaks = new List<ChromatographicPeak>()); }
            // Unlike the matches, this list has a public setter. Assigning null gives a new empty
            // list on the next read.
            set { _xicPeaks = value; }
        }

        [DataMember(Order = 13)]
        public IsotopicProfile IsotopicProfile { get; set; }

        [DataMember(Order = 14)]
        public double SpectralComplexity { get; set; } = double.NaN;

        [DataMember(Order = 15)]
        public DeuteriumExpansionSweepingFunction DeuteriumExpansionSweepingFunction { get; set; }

        /// <summary>
        /// The match with the lowest E; null without matches.
        /// </summary>
        public PeptideSpectrumMatch BestPeptideSpectrumMatch => PeptideSpectrumMatches.OrderBy(psm => psm.E).FirstOrDefault();

        /// <summary>
        /// Sorts the matches by E on every read. OrderBy is stable, so with E values 0.02, 0.005
        /// and 0.005 the first match with 0.005 in list order wins. With no matches, a new empty
        /// list is returned, and adding to it changes nothing stored.
        /// </summary>
        public List<TransitionGroupMatch> Transitions => BestPeptideSpectrumMatch?.Transitions ?? new List<TransitionGroupMatch>();

        /// <summary>
        /// Charge, MonoIsotopicMass and TheoreticalIsotopicProfile dereference Peptide, so Peptide
        /// must be set.
        /// </summary>
        public int Charge => Peptide.Charge;

        public double MonoIsotopicMass => Peptide.MonoIsotopicMass;

        /// <summary>
        /// Null when there is no run.
        /// </summary>
        public ISample Sample => Run?.Sample;

        /// <summary>
        /// Identifies the same peptide (protein, sequence, charge, span, modifications) in the same
        /// run at the same RT.
        /// </summary>
        public string PrimaryKey => $"{PeptideHelper.GetPeptideUniqueHash(Peptide)}_{Run?.Sample?.FileName}_{RT}";

        public IsotopicProfile TheoreticalIsotopicProfile => Peptide.TheoreticalIsotopicProfile;

        /// <summary>
        /// NaN rather than 0 when no observed profile is set.
        /// </summary>
        public double SummedObservedProfileIntensity => IsotopicProfile?.SumOfIsotopicPeakIntensities ?? double.NaN;

        /// <summary>
        /// NaN for a null or empty profile; otherwise the largest peak intensity.
        /// </summary>
        public double MaxObservedProfileIntensity => IsotopicProfile != null && IsotopicProfile.Any() ? IsotopicProfile.Max(peak => peak.Intensity) : double.NaN;

        /// <summary>
        /// Like their backing fields, these are not data members, so their contents are not
        /// serialized.
        /// </summary>
        public Dictionary<string, IMassSpectrum> ExpandedFullSpectra => _expandedFullSpectra ?? (_expandedFullSpectra = new Dictionary<string, IMassSpectrum>());

        public Dictionary<string, IMassSpectrum> ExpandedTargetSpectra => _expandedTargetSpectra ?? (_expandedTargetSpectra = new Dictionary<string, IMassSpectrum>());

        public Dictionary<string, List<Range>> ExpandedTargetPeakRanges => _expandedTargetPeakRanges ?? (_expandedTargetPeakRanges = new Dictionary<string, List<Range>>());
    }
}
