/*
 * RunResult holds one cross-linked peptide match in a run: its identity, retention-time data,
 * fragment evidence, many scores and a review decision. It can be built from a run and peptide,
 * rebuilt from a RunResultLite, or copied from another RunResult. Before saving,
 * CollapseDataForSerialization reduces the fragment map to a list of fragment keys and clears the
 * bulky lists. After loading, OnDeserialized fills in missing collections and carries values over
 * from the misspelled score members. RestoreMatchedFragments then regenerates fragments once per
 * precursor and rebuilds RTFragmentMap and each site's supporting fragments. DecisionStatus
 * prefers an explicit value and falls back to the private Accepted flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CrossLink.Core.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain.Alignment;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// IsReference = true makes DataContractSerializer write each shared object once and refer to
    /// it afterwards. This keeps a Run or peptide shared by many results, and results that point at
    /// each other through ComplementaryRunResults, from being duplicated or looping.
    /// </summary>
    [DataContract(IsReference = true)]
    public class RunResult : DerivableDataContractReferenceBase, IPeptideLightable, IMonoIsotopicMass, ILinkedPeptideContainer, IAggregateMatch
    {
        /// <summary>
        /// Null means no explicit status has been set, so the DecisionStatus getter falls back to
        /// Accepted and then Unknown.
        /// </summary>
        private RunResultDecisionStatus? _decisionStatus;
        /// <summary>
        /// Only the private Decoy setter writes this, for example during deserialization or in the
        /// copy constructor; the Decoy getter derives its value from LinkedPeptide instead.
        /// </summary>
        private bool? _Decoy;

        /// <summary>
        /// How this match was scored.
        /// </summary>
        public virtual string ScoreType { get; set; } = "-Ln(E)";

#pragma warning disable
        /// <summary>
        /// Creates every collection empty so callers can add without null checks.
        /// DataContractSerializer does not run constructors, which is why OnDeserialized recreates
        /// several of these collections.
        /// </summary>
        public RunResult()
        {
            ComplementaryRunResults = new List<RunResult>();
            Fragments = new List<CrossLinkFragment>();
            FragmentRetentionTimes = new List<double>();
            RTFragmentMap = new Dictionary<double, List<CrossLinkFragment>>();
            RTReporterIonMap = new Dictionary<double, List<double>>();
            CrossLinkSites = new List<CrossLinkSite>();
            AssessmentFlags = new List<AssessmentFlag>();
        }
#pragma warning restore

        #region Serialization

        /// <summary>
        /// Copies only identity, retention times and the decision. FragmentRetentionTimes is
        /// assigned by reference, so the lite object and this result share one list. ElutionWidth
        /// is not copied, because the lite constructor recomputes it.
        /// </summary>
        public RunResultLite ToLite()
        {
            RunResultLite rl = new RunResultLite
            {
                LinkedPeptide = LinkedPeptide,
                FragmentRetentionTimes = FragmentRetentionTimes,
                RT = RT,
                StartRT = StartRT,
                EndRT = EndRT,
                DecisionStatus = DecisionStatus
            };
            return rl;
        }

        #endregion Serialization

        /// <summary>
        /// Chains to the default constructor so all collections exist before the run and peptide
        /// are set.
        /// </summary>
        public RunResult(Run run, CrossLinkPeptide linkedPeptide)
            : this()
        {
            LinkedPeptide = linkedPeptide;
            Run = run;
        }

        /// <summary>
        /// Fragments and RTFragmentMap stay empty here. Such a result is a candidate for
        /// RestoreMatchedFragments, which picks results that have no populated fragment map.
        /// </summary>
        public RunResult(RunResultLite rl, Run run)
            : this(run, rl.LinkedPeptide)
        {
            FragmentRetentionTimes = rl.FragmentRetentionTimes;
            RT = rl.RT;
            StartRT = rl.StartRT;
            EndRT = rl.EndRT;
            // Width is recomputed from the bounds. For example, StartRT 12.4 and EndRT 13.0 give
            // 0.6.
            ElutionWidth = rl.EndRT - rl.StartRT;
            DecisionStatus = rl.DecisionStatus;
        }

        #region Copy constructor

        /// <summary>
        /// Does not chain to the default constructor. Most collections (Fragments, RTFragmentMap,
        /// RTReporterIonMap, AssessmentFlags, FragmentRetentionTimes and the cached peak data) are
        /// shared with rr, so clearing or editing them on either object affects both. Only
        /// PrecursorValidationScores and CrossLinkSites are built as new objects. A null
        /// rr.PrecursorValidationScores or rr.CrossLinkSites throws NullReferenceException.
        /// </summary>
        public RunResult(RunResult rr)
        {
            Result = rr.Result;
            Run = rr.Run;
            LinkedPeptide = rr.LinkedPeptide;
            // This goes through the private setter into _Decoy; the copy's Decoy getter still
            // reads from LinkedPeptide.
            Decoy = rr.Decoy;
            Fragments = rr.Fragments;
            RTFragmentMap = rr.RTFragmentMap;
            RTReporterIonMap = rr.RTReporterIonMap;
            ScoreType = rr.ScoreType;
            ComplementaryRunResults = rr.ComplementaryRunResults;
            AdditionalPrecursorEvidence = rr.AdditionalPrecursorEvidence;
            PrecursorValidationScores = new IsotopicFeatureScores
            {
                Cosine = rr.PrecursorValidationScores.Cosine,
                Hamming = rr.PrecursorValidationScores.Hamming,
                KL = rr.PrecursorValidationScores.KL,
                KS = rr.PrecursorValidationScores.KS,
                P = rr.PrecursorValidationScores.P,
                OERatio = rr.PrecursorValidationScores.OERatio,
                Pearson = rr.PrecursorValidationScores.Pearson,
                SAD = rr.PrecursorValidationScores.SAD
            };
            // Each site is rebuilt on rr.LinkedPeptide from its two positions, keeping its
            // validity flags and score, so changing a site on the copy leaves the original's sites
            // untouched.
            CrossLinkSites = rr.CrossLinkSites.Select(s => new CrossLinkSite(rr.LinkedPeptide, s.FirstSite, s.SecondSite)
            {
                IsValid = s.IsValid,
                IsValidManuallySet = s.IsValidManuallySet,
                SiteScore = s.SiteScore
            }).ToList();
            RT = rr.RT;
            StartRT = rr.StartRT;
            EndRT = rr.EndRT;
            IndexedRT = rr.IndexedRT;
            IsRTReference = rr.IsRTReference;
            IsIndexedRTSet = rr.IsIndexedRTSet;
            FragmentRetentionTimes = rr.FragmentRetentionTimes;
            FDRClass = rr.FDRClass;
            NumPossibleFragments = rr.NumPossibleFragments;
            NumPossibleFragmentsAlpha = rr.NumPossibleFragmentsAlpha;
            NumPossibleFragmentsBeta = rr.NumPossibleFragmentsBeta;
            NumPossibleSimpleFragments = rr.NumPossibleSimpleFragments;
            NumPossibleSimpleFragmentsAlpha = rr.NumPossibleSimpleFragmentsAlpha;
            NumPossibleSimpleFragmentsBeta = rr.NumPossibleSimpleFragmentsBeta;
            NumPossibleLinkedFragments = rr.NumPossibleLinkedFragments;
            NumPossibleLinkedFragmentsAlpha = rr.NumPossibleLinkedFragmentsAlpha;
            NumPossibleLinkedFragmentsBeta = rr.NumPossibleLinkedFragmentsBeta;
            NumPossibleFreeFragments = rr.NumPossibleFreeFragments;
            NumPossibleFreeFragmentsAlpha = rr.NumPossibleFreeFragmentsAlpha;
            NumPossibleFreeFragmentsBeta = rr.NumPossibleFreeFragmentsBeta;
            SelectedFragmentScanNumber = rr.SelectedFragmentScanNumber;
            AssessmentFlags = rr.AssessmentFlags;
            ElutionWidth = rr.ElutionWidth;
            IsElutionWidthSelectionManuallySet = rr.IsElutionWidthSelectionManuallySet;
            IsDecisionStatusManuallySet = rr.IsDecisionStatusManuallySet;
            PercentIntensity = rr.PercentIntensity;
            PossiblyBadMIP = rr.PossiblyBadMIP;
            PrecursorPeakObservedPPM = rr.PrecursorPeakObservedPPM;
            MonoisotopicPeakObservedPPM = rr.MonoisotopicPeakObservedPPM;
            HighestPeakObservedPPM = rr.HighestPeakObservedPPM;
            XICArea = rr.XICArea;
            BestFragmentRT = rr.BestFragmentRT;
            ProbabilisticScore = rr.ProbabilisticScore;
            ProbabilisticScoreAlpha = rr.ProbabilisticScoreAlpha;
            ProbabilisticScoreBeta = rr.ProbabilisticScoreBeta;
            Q = rr.Q;
            PrecursorScore = rr.PrecursorScore;
            // This reads rr's resolved status, including any fallback to Accepted, and stores it
            // as an explicit value. The copy therefore never needs Accepted, which is not copied.
            DecisionStatus = rr.DecisionStatus;
            BestBackwardContiguousAlpha = rr.BestBackwardContiguousAlpha;
            BestForwardContiguousAlpha = rr.BestForwardContiguousAlpha;
            BestBackwardContiguousBeta = rr.BestBackwardContiguousBeta;
            BestForwardContiguousBeta = rr.BestForwardContiguousBeta;
            CachedFragmentSpectrum = rr.CachedFragmentSpectrum;
            CachedParentSpectrum = rr.CachedParentSpectrum;
            CachedFragmentMonoisotopicPeaks = rr.CachedFragmentMonoisotopicPeaks;
            CachedXIC = rr.CachedXIC;
            CachedReporterIonMonoisotopicPeaks = rr.CachedReporterIonMonoisotopicPeaks;
            CachedMS1Feature = rr.CachedMS1Feature;
            ParentIsotopicProfile = rr.ParentIsotopicProfile;
            ExtrapolatedMatch = rr.ExtrapolatedMatch;
            RelativeShareScore = rr.RelativeShareScore;
            SpectrumShare = rr.SpectrumShare;
            Score = rr.Score;
            AlphaScore = rr.AlphaScore;
            BetaScore = rr.BetaScore;
            BestSiteScore = rr.BestSiteScore;
            BestSiteMinHalfScore = rr.BestSiteMinHalfScore;
            AlphaSequenceScore = rr.AlphaSequenceScore;
            BetaSequenceScore = rr.BetaSequenceScore;
            SimpleFragsScore = rr.SimpleFragsScore;
            SimpleFragsAlphaScore = rr.SimpleFragsAlphaScore;
            SimpleFragsBetaScore = rr.SimpleFragsBetaScore;
            LinkedScore = rr.LinkedScore;
            LinkedAlphaScore = rr.LinkedAlphaScore;
            LinkedBetaScore = rr.LinkedBetaScore;
            FreeFragsScore = rr.FreeFragsScore;
            FreeFragsAlphaScore = rr.FreeFragsAlphaScore;
            FreeFragsBetaScore = rr.FreeFragsBetaScore;
            Notes = rr.Notes;
            SpectrumSimilarity = rr.SpectrumSimilarity;
        }

        #endregion Copy constructor

        public virtual Result Result { get; set; }

        [DataMember(Order = 1)]
        public virtual Run Run { get; set; }

        [DataMember(Order = 2)]
        public virtual CrossLinkPeptide LinkedPeptide { get; set; }

        [DataMember(Order = 3)]
        public virtual List<CrossLinkFragment> Fragments { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        public virtual Dictionary<double, List<CrossLinkFragment>> RTFragmentMap { get; set; }

        [DataMember(IsRequired = false)]
        public virtual List<string> MatchedFragments { get; set; }

        /// <summary>
        /// The serialized name IdentificationScore differs from the property name. Renaming the
        /// property is harmless, but changing Name would stop existing files from filling it.
        /// </summary>
        [DataMember(Name = "IdentificationScore", Order = 5)]
        public virtual double BestSiteScore { get; set; }

        #region Retention Time related properties

        /// <summary>
        /// Serialized as RetentionTime; keep this Name so saved data still binds.
        /// </summary>
        [DataMember(Name = "RetentionTime", Order = 6)]
        public virtual double RT { get; set; }

        [DataMember]
        public double IndexedRT { get; set; }

        [DataMember]
        public double IndexedRTObserved { get; set; }

        [DataMember]
        public bool IsRTReference { get; set; }

        [DataMember]
        public bool IsIndexedRTSet { get; set; }

        /// <summary>
        /// Gets the retention time of the fragment containing alpha- and
        /// beta-sequence ions that maximizes the one scan presence ID.
        /// </summary>
        [DataMember(Name = "BestFragmentRetentionTime", Order = 7)]
        public virtual double BestFragmentRT { get; set; }

        [DataMember(Name = "BestAlphaRetentionTime")]
        public virtual double BestAlphaRT { get; set; }

        [DataMember(Name = "BestBetaRetentionTime")]
        public virtual double BestBetaRT { get; set; }

        /// <summary>
        /// Once RestoreMatchedFragments has run, BestFragmentRT is the first entry whenever it is
        /// positive.
        /// </summary>
        [DataMember(Order = 8)]
        public virtual List<double> FragmentRetentionTimes { get; set; }

        [DataMember(Order = 9)]
        public virtual double ElutionWidth { get; set; }

        [DataMember(Order = 9)]
        public virtual bool IsElutionWidthSelectionManuallySet { get; set; }

        #endregion Retention Time related properties

        #region Derived Properties

        /// <summary>
        /// Unique identifier to a combination of best retention time and precursor.
        /// </summary>
        public string Key => $"{BestFragmentRT}_{LinkedPeptide.ChargedPeptideKey(true)}";

        /// <summary>
        /// Any null along Run, Sample or Identifier yields an empty string rather than an
        /// exception, and the result is trimmed. RunGroup and StateGroup follow the same pattern.
        /// </summary>
        public string RunIdentifier => Run?.Sample?.Identifier?.Trim() ?? string.Empty;

        public string RunGroup => Run?.RunGroup?.Name?.Trim() ?? string.Empty;

        public string StateGroup => Run?.ProteinState?.Name?.Trim() ?? string.Empty;

        /// <summary>
        /// The getter's value is what gets written. On load the value only reaches _Decoy, so the
        /// loaded flag never overrides LinkedPeptide.IsDecoy. A null LinkedPeptide reads as false.
        /// </summary>
        [DataMember(Order = 11)]
        public virtual bool Decoy
        {
            get => LinkedPeptide?.IsDecoy ?? false;
            private set => _Decoy = value;
        }

        /// <summary>
        /// A decoy with a beta peptide whose alpha and beta IsDecoy flags are equal counts as DD,
        /// unless the link is homotypic inter-protein. Decoy is checked first, so a null
        /// LinkedPeptide returns false without throwing.
        /// </summary>
        public bool IsDD =>
            Decoy &&
            LinkedPeptide.BetaPeptide != null &&
            LinkedPeptide.AlphaPeptide.IsDecoy == LinkedPeptide.BetaPeptide.IsDecoy &&
            !LinkedPeptide.IsHomotypicInterLink;

        /// <summary>
        /// Every decoy that is not DD counts as TD. That includes decoys without a beta peptide,
        /// homotypic inter-protein decoys, and pairs whose alpha and beta decoy flags differ.
        /// </summary>
        public bool IsTD => Decoy && !IsDD;

        public string CategoryName => GetCategoryString(this);

        #endregion Derived Properties

        #region Reporter Ion Map

        [DataMember(Order = 12)]
        public virtual Dictionary<double, List<double>> RTReporterIonMap { get; set; }

        #endregion Reporter Ion Map

        [DataMember(Order = 13)]
        public virtual List<CrossLinkSite> CrossLinkSites { get; set; }

        /// <summary>
        /// Order of precedence: the explicit _decisionStatus, then the legacy Accepted flag (true
        /// maps to Accepted, false to Rejected), then Unknown.
        /// </summary>
        [DataMember(Order = 14)]
        public virtual RunResultDecisionStatus DecisionStatus
        {
            get
            {
                if (_decisionStatus.HasValue)
                {
                    return _decisionStatus.Value;
                }
                if (Accepted.HasValue)
                {
                    return Accepted.Value ? RunResultDecisionStatus.Accepted : RunResultDecisionStatus.Rejected;
                }
                return RunResultDecisionStatus.Unknown;
            }
            set => _decisionStatus = value;
        }

        [DataMember(Order = 14)]
        public virtual bool IsDecisionStatusManuallySet { get; set; }

        [DataMember(Order = 15)]
        public virtual string Notes { get; set; }

        /// <summary>
        /// The setter is private; OnDeserialized replaces a null list after loading.
        /// </summary>
        [DataMember(Order = 16)]
        public virtual List<AssessmentFlag> AssessmentFlags { get; private set; }

        [DataMember(Order = 17)]
        public virtual double PercentIntensity { get; set; }

        [DataMember(Order = 18)]
        public virtual double ProbabilisticScore { get; set; }

        [DataMember(Order = 18)]
        public virtual double ProbabilisticScoreAlpha { get; set; }

        [DataMember(Order = 18)]
        public virtual double ProbabilisticScoreBeta { get; set; }

        [DataMember]
        public int BestForwardContiguousAlpha { get; set; }

        [DataMember]
        public int BestForwardContiguousBeta { get; set; }

        [DataMember]
        public int BestBackwardContiguousAlpha { get; set; }

        [DataMember]
        public int BestBackwardContiguousBeta { get; set; }

        [DataMember]
        public virtual double Score { get; set; }

        /// <summary>
        /// Reading Unknown or Rejected gives false. Setting false stores Rejected rather than
        /// Unknown, so writing this always turns the status into an explicit one.
        /// </summary>
        public bool IsValid
        {
            get => DecisionStatus == RunResultDecisionStatus.Accepted;
            set => DecisionStatus = value
                ? RunResultDecisionStatus.Accepted
                : RunResultDecisionStatus.Rejected;
        }

        [DataMember]
        public virtual double SimpleFragsScore { get; set; }

        [DataMember]
        public virtual double SimpleFragsAlphaScore { get; set; }

        [DataMember]
        public virtual double SimpleFragsBetaScore { get; set; }

        /// <summary>
        /// Serialized as SimpleLinkedScore, and the alpha and beta variants below use the matching
        /// SimpleLinked names; keep these so saved data binds.
        /// </summary>
        [DataMember(Name = "SimpleLinkedScore")]
        public virtual double LinkedScore { get; set; }

        [DataMember(Name = "SimpleLinkedAlphaScore")]
        public virtual double LinkedAlphaScore { get; set; }

        [DataMember(Name = "SimpleLinkedBetaScore")]
        public virtual double LinkedBetaScore { get; set; }

        [DataMember]
        public virtual double FreeFragsScore { get; set; }

        [DataMember]
        public virtual double FreeFragsAlphaScore { get; set; }

        [DataMember]
        public virtual double FreeFragsBetaScore { get; set; }

        [DataMember]
        public virtual int NumPossibleFragments { get; set; }

        [DataMember]
        public virtual int NumPossibleFragmentsAlpha { get; set; }

        [DataMember]
        public virtual int NumPossibleFragmentsBeta { get; set; }

        [DataMember]
        public virtual int NumPossibleSimpleFragments { get; set; }

        [DataMember]
        public virtual int NumPossibleSimpleFragmentsAlpha { get; set; }

        [DataMember]
        public virtual int NumPossibleSimpleFragmentsBeta { get; set; }

        [DataMember]
        public virtual int NumPossibleLinkedFragments { get; set; }

        [DataMember]
        public virtual int NumPossibleLinkedFragmentsAlpha { get; set; }

        [DataMember]
        public virtual int NumPossibleLinkedFragmentsBeta { get; set; }

        [DataMember]
        public virtual int NumPossibleFreeFragments { get; set; }

        [DataMember]
        public virtual int NumPossibleFreeFragmentsAlpha { get; set; }

        [DataMember]
        public virtual int NumPossibleFreeFragmentsBeta { get; set; }

        [DataMember]
        public virtual int SelectedFragmentScanNumber { get; set; }

        [DataMember(Order = 23)]
        public virtual double MonoisotopicPeakObservedPPM { get; set; }

        [DataMember(Order = 24)]
        public virtual double HighestPeakObservedPPM { get; set; }

        [DataMember(Order = 25)]
        public virtual double PrecursorPeakObservedPPM { get; set; }

        [DataMember]
        public virtual double XICArea { get; set; }

        [DataMember]
        public virtual double StartRT { get; set; }

        [DataMember]
        public virtual double EndRT { get; set; }

        [DataMember]
        public virtual IsotopicProfile ParentIsotopicProfile { get; set; }

        [DataMember]
        public List<IsotopicProfile> AdditionalPrecursorEvidence { get; set; }

        [DataMember]
        public List<RunResult> ComplementaryRunResults { get; set; }

        [DataMember]
        public double Q { get; set; }

        [DataMember]
        public double SpectrumShare { get; set; }

        [DataMember]
        public double RelativeShareScore { get; set; }

        [DataMember]
        public double PrecursorScore { get; set; }

        [DataMember]
        public double AlphaScore { get; set; }

        [DataMember]
        public double BetaScore { get; set; }

        /// <summary>
        /// Serialized under the name FragmentPearlThreshold; keep it for compatibility with saved
        /// data.
        /// </summary>
        [DataMember(Name = "FragmentPearlThreshold")]
        public double SpectrumSimilarity { get; set; }

        [DataMember]
        public double BestSiteMinHalfScore { get; set; }

        [DataMember]
        public double AlphaSequenceScore { get; set; }

        [DataMember]
        public double BetaSequenceScore { get; set; }

        /// <summary>
        /// The negative natural log of the probability, so smaller probabilities give larger
        /// scores. For example, 1e-5 gives about 11.51, 0 gives positive infinity, and a negative
        /// value gives NaN.
        /// </summary>
        public virtual double AlphaLogScore => -Math.Log(ProbabilisticScoreAlpha);
        public virtual double BetaLogScore => -Math.Log(ProbabilisticScoreBeta);

        /// <summary>
        /// Sum of the isolation window intensity profile to confirm that this profile was happening with increasing intensity.
        /// </summary>
        public virtual double TotalProfileIntensity => ParentIsotopicProfile == null
            ? 0
            : ParentIsotopicProfile.Sum(peak => peak.Intensity);

        public virtual bool IsReprocessed { get; set; }

        public virtual IIonChromatogram CachedXIC { get; set; }
        public virtual IMassSpectrum CachedParentSpectrum { get; set; }
        public virtual IMassSpectrum CachedFragmentSpectrum { get; set; }
        public virtual IDictionary<CrossLinkFragment, MSPeak> CachedFragmentMonoisotopicPeaks { get; set; }

        /// <summary>
        /// Keys: MS3 activation, Values: Fragment lookup to peak.
        /// </summary>
        public IDictionary<double, IDictionary<CrossLinkFragment, MSPeak>> CachedMS3FragmentPeaks { get; set; }

        public virtual IDictionary<double, MSPeak> CachedReporterIonMonoisotopicPeaks { get; set; }

        /// <summary>
        /// The value lives on LinkedPeptide, so setting it on one result changes every result that
        /// shares the same peptide object. A null LinkedPeptide throws.
        /// </summary>
        public virtual int FDRClass
        {
            get => LinkedPeptide.FDRClass;
            set => LinkedPeptide.FDRClass = value;
        }

        public bool PossiblyBadMIP { get; set; }

        public bool ExtrapolatedMatch { get; set; }

        /// <summary>
        /// Returns the m/z of the first theoretical peak whose intensity is within 1e-8 of the
        /// maximum. For intensities 0.6, 1.0 and 0.8, that is the second peak. An empty profile
        /// makes Max throw InvalidOperationException.
        /// </summary>
        public virtual double TheoreticalPrecursorMass
        {
            get
            {
                List<MSPeak> theoreticalPeaks = LinkedPeptide.TheoreticalIsotopicProfile.Peaks.ToList();
                double maxI = theoreticalPeaks.Max(peak2 => peak2.Intensity);
                return theoreticalPeaks.First(peak => Math.Abs(peak.Intensity - maxI) < 1e-8).MZ;
            }
        }

        /// <summary>
        /// Takes whichever entry the dictionary enumerates first, not the one keyed by
        /// BestFragmentRT. After RestoreMatchedFragments the map holds one entry keyed by
        /// BestFragmentRT. A null or empty map yields a new empty list, since FirstOrDefault on an
        /// empty map returns a pair whose Value is null.
        /// </summary>
        public virtual List<CrossLinkFragment> SelectedCrossLinkFragments => RTFragmentMap?.FirstOrDefault().Value
            ?? new List<CrossLinkFragment>();

        /// <summary>
        /// The lookup needs an exact double match on BestFragmentRT; any other key returns a new
        /// empty list. A null RTReporterIonMap throws.
        /// </summary>
        public virtual List<double> SelectedReporterIons =>
            RTReporterIonMap.TryGetValue(BestFragmentRT, out List<double> list) ? list : new List<double>();

        public virtual bool InterProteinStatus => LinkedPeptide.InterProteinStatus;

        public List<MSPeak> CachedMS1Feature { get; set; }

        /// <summary>
        /// The legacy decision flag is read only by the DecisionStatus fallback and is never set by
        /// this class.
        /// </summary>
        [DataMember(Order = 10)]
        private bool? Accepted { get; set; }

        /// <summary>
        /// These three members accept values serialized under the spelling Probablistic.
        /// OnDeserialized copies them into the correctly spelled properties.
        /// </summary>
        [DataMember(Order = 18)]
        private double ProbablisticScore { get; set; }

        [DataMember(Order = 18)]
        private double ProbablisticScoreAlpha { get; set; }

        [DataMember(Order = 18)]
        private double ProbablisticScoreBeta { get; set; }

        /// <summary>
        /// Runs on the live object. After it, the in-memory Fragments list is empty and
        /// ComplementaryRunResults is null, not just the saved copy. OnDeserialized recreates an
        /// empty list on load.
        /// </summary>
        [OnSerializing]
        public void OnSerializing(StreamingContext ctx)
        {
            Fragments?.Clear();
            ComplementaryRunResults?.Clear();
            ComplementaryRunResults = null;
        }

        /// <summary>
        /// Each result is collapsed independently in parallel; a null po uses the global parallel
        /// options.
        /// </summary>
        public static void CollapseDataForSerialization(IEnumerable<RunResult> rrs, ParallelOptions po)
        {
            Parallel.ForEach(rrs, po ?? GlobalPerformanceSettings.Default.PForOptions, rr => rr.CollapseDataForSerialization());
        }

        /// <summary>
        /// Shrinks the result for storage. Without this, a later reload has no MatchedFragments and
        /// RestoreMatchedFragments cannot rebuild the fragment map. Because the copy constructor
        /// shares RTFragmentMap and Fragments, clearing them here also empties them in any copies.
        /// </summary>
        public void CollapseDataForSerialization()
        {
            // With a null or empty map, MatchedFragments keeps its previous value and the sites
            // are left alone.
            if (RTFragmentMap != null && RTFragmentMap.Any())
            {
                // need to save matched fragments
                MatchedFragments = RTFragmentMap.FirstOrDefault().Value.Select(f => f.RelativeKey).ToList();
                foreach (CrossLinkSite site in CrossLinkSites)
                {
                    site.SupportingFragments.Clear();
                    site.UnsupportingFragments.Clear();
                    // Detached so the saved site does not carry the peptide; OnDeserialized and
                    // RestoreMatchedFragments reattach it.
                    site.LinkedPeptide = null;
                }
            }

            RTFragmentMap?.Clear();
            Fragments?.Clear();
            ComplementaryRunResults?.Clear();
        }

        /// <summary>
        /// Needed because the constructors do not run during data-contract deserialization, so any
        /// member absent from the data stays null or zero.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (AssessmentFlags == null)
            {
                AssessmentFlags = new List<AssessmentFlag>();
            }
            // A misspelled value is carried over only when the correctly spelled one is zero and
            // the misspelled one is not, so a loaded nonzero value is never overwritten.
            if (ProbabilisticScore == 0.0 &&
                ProbablisticScore != 0.0)
            {
                ProbabilisticScore = ProbablisticScore;
            }
            if (ProbabilisticScoreAlpha == 0.0 &&
                ProbablisticScoreAlpha != 0.0)
            {
                ProbabilisticScoreAlpha = ProbablisticScoreAlpha;
            }
            if (ProbabilisticScoreBeta == 0.0 &&
                ProbablisticScoreBeta != 0.0)
            {
                ProbabilisticScoreBeta = ProbablisticScoreBeta;
            }
            // Backfills Score from the probability only when Score is zero. For example, P = 1e-5
            // gives Score of about 11.51. P = 1 gives -ln(1) = 0, so Score stays zero. P = 0 gives
            // an infinite Score.
            if (Math.Abs(Score) < double.Epsilon && Math.Abs(-Math.Log(ProbabilisticScore)) > double.Epsilon)
            {
                Score = -Math.Log(ProbabilisticScore);
            }

            if (ComplementaryRunResults == null)
            {
                ComplementaryRunResults = new List<RunResult>();
            }
            else if (ComplementaryRunResults.Any(rr => rr == null))
            {
                // Null entries are dropped by building a new list.
                ComplementaryRunResults = ComplementaryRunResults.Where(rr => rr != null).ToList();
            }

            CrossLinkSites = CrossLinkSites ?? new List<CrossLinkSite>();
            // Reattaches each site to this result's peptide, undoing the detachment made in
            // CollapseDataForSerialization.
            foreach (CrossLinkSite site in CrossLinkSites)
            {
                site.LinkedPeptide = LinkedPeptide;
            }
        }

        [DataMember]
        public IsotopicFeatureScores PrecursorValidationScores { get; set; }

        /// <summary>
        /// Sample, Charge, HasBeta and MonoIsotopicMass throw when Run or LinkedPeptide is null.
        /// </summary>
        public ISample Sample => Run.Sample;

        public int Charge => LinkedPeptide.Charge;

        public bool HasBeta => LinkedPeptide.BetaPeptide != null;

        public double MonoIsotopicMass => LinkedPeptide.MonoIsotopicMass;

        /// <summary>
        /// Only results with no map, or whose map holds only empty lists, are restored. They are
        /// grouped by ChargedPeptideKey(true), so fragments are generated once per charged
        /// precursor, and the groups are processed in parallel.
        /// </summary>
        public static void RestoreMatchedFragments(List<RunResult> runResults, ParallelOptions po = null)
        {
            Parallel.ForEach(
                runResults.Where(rr => rr.RTFragmentMap == null || !rr.RTFragmentMap.Any(kvp => kvp.Value.Count > 0))
                    .ParallelGroupByToDictionary(rr => rr.LinkedPeptide.ChargedPeptideKey(true)),
                po ?? GlobalPerformanceSettings.Default.PForOptions, group => RestoreMatchedFragments(group.Key, group.Value));
        }

        /// <summary>
        /// All members of the group are assumed to share the precursor, because fragments come from
        /// the first member's Run and peptide. An empty group makes First throw. The same fragment
        /// objects are then shared by every member's map.
        /// </summary>
        public static List<CrossLinkFragment> RestoreMatchedFragments(
            string precursorKey,
            List<RunResult> group)
        {
            List<CrossLinkFragment> recreatedFragments = ExperimentalCrossLinkUtility
                .GenerateFragments(group.First().Run, group.First().LinkedPeptide, 2).ToList();
            foreach (RunResult rr in group)
            {
                // Normalizes FragmentRetentionTimes so BestFragmentRT comes first. An empty list
                // with BestFragmentRT 6.1 becomes [6.1]. The list [5.2, 6.1, 7.0] with
                // BestFragmentRT 6.1 becomes [6.1, 5.2, 7.0]. With BestFragmentRT 0 and the list
                // [4.8], BestFragmentRT becomes 4.8. With BestFragmentRT 0 and several entries,
                // nothing changes.
                rr.FragmentRetentionTimes = rr.FragmentRetentionTimes ?? new List<double>();
                if (rr.FragmentRetentionTimes.Count == 0 && rr.BestFragmentRT > 0)
                {
                    rr.FragmentRetentionTimes.Add(rr.BestFragmentRT);
                }
                else if (rr.FragmentRetentionTimes.Count > 0 &&
                    rr.FragmentRetentionTimes.First() != rr.BestFragmentRT)
                {
                    if (rr.BestFragmentRT > 0)
                    {
                        rr.FragmentRetentionTimes.RemoveAll(x => x == rr.BestFragmentRT);
                        rr.FragmentRetentionTimes.Insert(0, rr.BestFragmentRT);
                    }
                    else if (rr.BestFragmentRT == 0 && rr.FragmentRetentionTimes.Count == 1)
                    {
                        rr.BestFragmentRT = rr.FragmentRetentionTimes[0];
                    }
                }

                // Results without saved MatchedFragments keep their old map. Otherwise the map
                // gets a single entry keyed by BestFragmentRT, holding the regenerated fragments
                // whose RelativeKey was saved.
                if (rr.MatchedFragments != null &&
                    rr.MatchedFragments.Any())
                {
                    rr.RTFragmentMap = new Dictionary<double, List<CrossLinkFragment>>
                    {
                        { rr.BestFragmentRT, recreatedFragments.Where(f => rr.MatchedFragments.Contains(f.RelativeKey)).ToList() }
                    };

                    // Each matched fragment goes to either SupportingFragments or
                    // UnsupportingFragments according to EvaluateForSite(site, true). AddRange
                    // appends, so running this on sites whose lists were not cleared adds entries
                    // again.
                    foreach (CrossLinkSite site in rr.CrossLinkSites)
                    {
                        site.LinkedPeptide = rr.LinkedPeptide;
                        site.SupportingFragments.AddRange(rr.RTFragmentMap[rr.BestFragmentRT]
                            .Where(f => f.EvaluateForSite(site, true)));
                        site.UnsupportingFragments.AddRange(rr.RTFragmentMap[rr.BestFragmentRT]
                            .Where(f => !f.EvaluateForSite(site, true)));
                    }
                }
            }

            // Returns every generated fragment for the precursor, not just the matched ones.
            return recreatedFragments;
        }

        /// <summary>
        /// FDRClass values 1 to 6 map to their labels, and any other value, including 0, gives
        /// Global. A null result gives an empty string, while a result with a null LinkedPeptide
        /// throws inside FDRClass.
        /// </summary>
        public static string GetCategoryString(RunResult rr)
        {
            if (rr == null)
                return "";

            switch (rr.FDRClass)
            {
                case 1:
                    return "Free Peptide";

                case 2:
                    return "Mono-link";

                case 3:
                    return "Loop-link";

                case 4:
                    return "Intra-Protein";

                case 5:
                    return "Homotypic Inter-Protein";

                case 6:
                    return "Heterotypic Inter-Protein";

                default:
                    return "Global";
            }
        }
    }
}
