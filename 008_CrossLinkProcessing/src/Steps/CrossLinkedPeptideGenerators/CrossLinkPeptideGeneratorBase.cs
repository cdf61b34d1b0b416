/*
 * Generates cross-linked peptide search candidates for one run, and checks each candidate's
 * precursor against MS1 data. CreateCrossLinkSearchDatabase stores the elution-time selector and
 * MS tools on the instance. It can narrow the charge range to the charges the run reports, then
 * has the peptide database creator build a peptide map and passes it to the subclass's
 * GenerateSearchCandidates. The later precursor checks read those stored tools through
 * PrecursorTools and GetPositionToSearch, so those tools must be set before the checks run.
 * Peptides paired with retention times become RunResult objects, either one per time or by
 * chaining nearby times into groups. FindBestMS2PrecursorFeature, ValidatePrecursorGroup and
 * ValidateCandidatePrecursorsFast find a precursor scan near each fragment scan, peak-pick its
 * spectrum into a HashMassIndex and fit a Poisson-predicted isotopic envelope, falling back to
 * WeaklyValidateHighestPeaks when no envelope fits.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using CrossLink.Processing.Steps.PeptideDatabaseCreators;
using CrossLink.Processing.Steps.Scoring;
using CsvHelper;
using CsvHelper.Configuration;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Numerics;
using System.Threading.Tasks;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CrossLink.Processing.Steps.CrossLinkedPeptideGenerators
{
    /// <summary>
    /// Delegate type for a function that takes a mass and returns a replacement double value.
    /// </summary>
    public delegate double MZReassigner(double mass);

    /// <summary>
    /// The cross-linked peptide generator base class. Includes most of the logic for creating and pruning a database of
    /// cross-linked peptide candidates.
    /// </summary>
    public abstract class CrossLinkPeptideGeneratorBase : ProcessingStepBase, ICrossLinkPeptideGenerator
    {
        /// <summary>
        /// Multiplier applied to one-sided m/z tolerances once a candidate's uncharged mass passes
        /// BigMassThreshold; ValidatePrecursor, FitFeature, FitIsotopicEnvelope and
        /// WeaklyValidateHighestPeaks use it, so a one-sided tolerance of 0.010 becomes 0.0175.
        /// </summary>
        public const double BiggerMassToleranceModififer = 1.75;
        /// <summary>
        /// Compared with PeptideUtility.GetUnchargedMass of an m/z and charge, not with the m/z
        /// itself, so the same m/z can get the wider tolerance at a high charge and the normal one
        /// at a low charge.
        /// </summary>
        public const double BigMassThreshold = 6450;
        public const double MinAllowedFeatureScore = 0.5;
        private const string MS1IndexKey = "CrossLinkPeptideGeneratorBase_MS1_Index";
        /// <summary>
        /// Orders peaks by ascending m/z; PickHighestPeaksExcludingMIP uses it to put peaks that
        /// were matched in intensity order back into m/z order.
        /// </summary>
        public static readonly Comparer<MSPeak> PeakMZComparer = Comparer<MSPeak>.Create((x, y) => x.MZ.CompareTo(y.MZ));

        /// <summary>
        /// Sorts KVP pairs into ascending order of the VALUE.
        /// </summary>
        protected static IComparer<KeyValuePair<double, double>> KvpByValueComparer = Comparer<KeyValuePair<double, double>>.Create((x, y) => x.Value.CompareTo(y.Value));

        private bool _insource;

        /// <summary>
        /// Kept as given; the copy constructor copies the reference, so a copy and its source share
        /// one locator.
        /// </summary>
        protected IServiceLocator _serviceLocator;

        /// <summary>
        /// Default constructor: Creates the cross-linked peptide generator.
        /// </summary>
        /// <param name="serviceLocator">The service locator.</param>
        public CrossLinkPeptideGeneratorBase(IServiceLocator serviceLocator)
        {
            // PrecursorMSLevel and FragmentMSLevel become the MSLevel of the
            // DataExtractionSettings used to list precursor and fragment scans, for example in
            // CreateCrossLinkSearchDatabase and the validators.
            _serviceLocator = serviceLocator;
            Name = "Cross-link Generator";
            PrecursorMSLevel = "1";
            FragmentMSLevel = "2";
        }

        /// <summary>
        /// Creates a copy of the cross-linked peptide generator.
        /// </summary>
        public CrossLinkPeptideGeneratorBase(CrossLinkPeptideGeneratorBase cpg)
        {
            // Copies settings only: Log, ElutionTimeSelector, MSTools and MS2Tools stay unset on
            // the copy and are assigned when CreateCrossLinkSearchDatabase runs on it.
            _serviceLocator = cpg._serviceLocator;

            // Assigning through the properties rather than the fields reapplies each setter's
            // clamping (charges of at least 1, non-negative m/z limits, absolute isolation widths
            // and TopN) and raises a change notification for each.
            MinCharge = cpg.MinCharge;
            MaxCharge = cpg.MaxCharge;
            UseReportedCharge = cpg.UseReportedCharge;

            // Preprocessor settings
            MinMassRange = cpg.MinMassRange;
            MaxMassRange = cpg.MaxMassRange;
            RelativeIntensityThreshold = cpg.RelativeIntensityThreshold;
            MinMassRange = cpg.MinMassRange;
            MaxMassRange = cpg.MaxMassRange;
            MinCharge = cpg.MinCharge;
            MaxCharge = cpg.MaxCharge;
            TopN = cpg.TopN;
            NegativeIsotopesToCheck = cpg.NegativeIsotopesToCheck;
            MaxRealIsotopes = cpg.MaxRealIsotopes;
            RawIntensityThreshold = cpg.RawIntensityThreshold;
            IsolationWindowLower = cpg.IsolationWindowLower;
            IsolationWindowUpper = cpg.IsolationWindowUpper;
            InSourceFragmentation = cpg.InSourceFragmentation;

            // MS levels
            PrecursorMSLevel = cpg.PrecursorMSLevel;
            FragmentMSLevel = cpg.FragmentMSLevel;
        }

        #region Default Settings

        #region Complexity

        /// <summary>
        /// Backing fields and their defaults: isolation widths of 1 Th on each side, an m/z range
        /// of 400 to 1600, charges 2 to 8, TopN 10, one negative isotope and at most four real
        /// isotopes.
        /// </summary>
        private double _lowerIsolationLength = 1;
        private double _upperIsolationLength = 1;
        private double _maxMassRange = 1600;
        private int _maxCharge = 8;
        private int _maxRealIsotopes = 4;
        private int _minCharge = 2;
        private double _minMassRange = 400;
        private int _N = 10;
        private int _negativeIsotopes = 1;
        /// <summary>
        /// Backs RawIntensityThreshold. PickPrecursorSpectrumPeaks keeps only peaks whose intensity
        /// is strictly above it, so with the default 1000 a peak of exactly 1000 is dropped.
        /// </summary>
        private int _precursorIntensityThreshold = 1000;
        /// <summary>
        /// Backs RelativeIntensityThreshold, read as a percentage: the Poisson predictor receives
        /// it divided by 100 (5 becomes 0.05), and GetIsotopesAbovePercentIntensityCutoff receives
        /// it unchanged.
        /// </summary>
        private int _relativePrecursorIntensityThreshold = 5;
        private bool _useReportedCharge = true;

        /// <summary>
        /// Gets or sets the number of top scoring precursor candidates to search against the MS2 for a match.
        /// </summary>
        /// <value>The number top n.</value>
        [DisplayName("Top N")]
        [Category("Complexity Constraints")]
        [Browsable(false)]
        [PersistentParameter, AdvancedProcessingParameter]
        public int TopN
        {
            get { return _N; }
            set
            {
                // Negative input is stored as its absolute value, so -10 becomes 10; int.MinValue
                // has no positive counterpart and makes Math.Abs throw OverflowException.
                _N = Math.Abs(value);
                NotifyPropertyChanged(() => TopN);
            }
        }

        /// <summary>
        /// When true, CreateCrossLinkSearchDatabase narrows MinCharge and MaxCharge to the range of
        /// precursor charges reported by the run's fragment spectra.
        /// </summary>
        [PersistentParameter, AdvancedProcessingParameter]
        [Browsable(false)]
        [DisplayName("Use reported charge")]
        public bool UseReportedCharge
        {
            get { return _useReportedCharge; }
            set
            {
                _useReportedCharge = value;
                NotifyPropertyChanged(() => UseReportedCharge);
            }
        }

        [AdvancedProcessingParameter]
        [Category("Precursor Validation")]
        [DisplayName("Precursor Peak Intensity Threshold (theoretical peaks to check)")]
        [Browsable(false)]
        public virtual int RelativeIntensityThreshold
        {
            get { return _relativePrecursorIntensityThreshold; }
            set
            {
                // No range check here; the value feeds the percent cutoffs in FitFeature and
                // ValidatePrecursor and the Poisson prediction in FitIsotopicEnvelope and
                // SearchForPrecursor.
                _relativePrecursorIntensityThreshold = value;

                NotifyPropertyChanged(() => RelativeIntensityThreshold);
            }
        }

        [AdvancedProcessingParameter]
        [Category("Precursor Validation")]
        [DisplayName("Minimum Raw Peak Intensity")]
        [Browsable(false)]
        public virtual int RawIntensityThreshold
        {
            get { return _precursorIntensityThreshold; }
            set
            {
                _precursorIntensityThreshold = value;

                NotifyPropertyChanged(() => RawIntensityThreshold);
            }
        }

        /// <summary>
        /// Gets or sets the minimum m/z.
        /// </summary>
        /// <value>The minimum m/z.</value>
        [DisplayName("Minimum m/z")]
        [Category("Cross-Link Peptide Generation")]
        [PersistentParameter]
        [PropertyOrder(4)]
        public virtual double MinMassRange
        {
            get { return _minMassRange; }
            set
            {
                _minMassRange = value;
                // Negative values are clamped to 0, so -50 is stored as 0.
                if (_minMassRange < 0)
                {
                    _minMassRange = 0;
                }

                NotifyPropertyChanged(() => MinMassRange);
            }
        }

        /// <summary>
        /// Gets or sets the maximum m/z.
        /// </summary>
        /// <value>The maximum m/z.</value>
        [DisplayName("Maximum m/z")]
        [Category("Cross-Link Peptide Generation")]
        [PersistentParameter]
        [PropertyOrder(5)]
        public virtual double MaxMassRange
        {
            get { return _maxMassRange; }
            set
            {
                _maxMassRange = value;
                // Same clamp as MinMassRange: negative input becomes 0.
                if (_maxMassRange < 0)
                {
                    _maxMassRange = 0;
                }

                NotifyPropertyChanged(() => MaxMassRange);
            }
        }

        /// <summary>
        /// Gets or sets the minimum charge.
        /// </summary>
        /// <value>The minimum charge.</value>
        [DisplayName("Minimum Charge")]
        [Category("Cross-Link Peptide Generation")]
        [PersistentParameter]
        [PropertyOrder(6)]
        public virtual int MinCharge
        {
            get { return _minCharge; }
            set
            {
                _minCharge = value;
                // Charges below 1 are raised to 1, so 0 and -3 both store 1; UseReportedCharge can
                // later raise this further.
                if (_minCharge < 1)
                {
                    _minCharge = 1;
                }

                NotifyPropertyChanged(() => MinCharge);
            }
        }

        /// <summary>
        /// Gets or sets the maximum charge.
        /// </summary>
        /// <value>The maximum charge.</value>
        [DisplayName("Maximum Charge")]
        [Category("Cross-Link Peptide Generation")]
        [PersistentParameter]
        [PropertyOrder(7)]
        public virtual int MaxCharge
        {
            get { return _maxCharge; }
            set
            {
                _maxCharge = value;
                // Clamped to at least 1 like MinCharge; CreateCrossLinkSearchDatabase may lower it
                // to the highest reported precursor charge.
                if (_maxCharge < 1)
                {
                    _maxCharge = 1;
                }

                NotifyPropertyChanged(() => MaxCharge);
            }
        }

        [DisplayName("Negative Isolation Window Size (Th)")]
        [Category("Cross-Link Peptide Generation")]
        [PersistentParameter]
        [PropertyOrder(8)]
        public double IsolationWindowLower
        {
            get { return _lowerIsolationLength; }
            set
            {
                // Stored as an absolute width, so -1.5 Th and 1.5 Th give the same setting.
                _lowerIsolationLength = Math.Abs(value);
                NotifyPropertyChanged(() => IsolationWindowLower);
            }
        }

        [DisplayName("Positive Isolation Window Size (Th)")]
        [Category("Cross-Link Peptide Generation")]
        [PersistentParameter]
        [PropertyOrder(9)]
        public double IsolationWindowUpper
        {
            get { return _upperIsolationLength; }
            set
            {
                // Also stored as an absolute width.
                _upperIsolationLength = Math.Abs(value);
                NotifyPropertyChanged(() => IsolationWindowUpper);
            }
        }

        #endregion Complexity

        #region MS Levels

        /// <summary>
        /// Gets or sets a user-defined toggle to account for fragments created for in-source and non-decluttered searches (functionally does nothing).
        /// </summary>
        [DisplayName("Search source product ions")]
        [Category("Cross-Link Peptide Generation")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        public bool InSourceFragmentation
        {
            get { return _insource; }
            set
            {
                _insource = value;

                NotifyPropertyChanged(() => InSourceFragmentation);
            }
        }

        #endregion MS Levels

        #region Isotopic Defaults

        /// <summary>
        /// Gets or sets the maximum number of isotopes to check for an McLafferty-based isotopic distribution pattern.
        /// </summary>
        /// <value>The maximum real isotopes.</value>
        [Category("Isotope Selection")]
        [DisplayName("Max Real Isotopes To Check")]
        [Browsable(false)]
        [PersistentParameter]
        public int MaxRealIsotopes
        {
            get { return _maxRealIsotopes; }
            set
            {
                // No range check. FitFeature and FitIsotopicEnvelope take at most this many
                // theoretical isotopes, and WeaklyValidateHighestPeaks accepts once it has this
                // many contiguous high peaks; 0 makes FitFeature take no targets and return a null
                // profile.
                _maxRealIsotopes = value;

                NotifyPropertyChanged(() => MaxRealIsotopes);
            }
        }

        [Category("Isotope Selection")]
        [DisplayName("Negative Isotopes To Sample")]
        [Browsable(false)]
        [PersistentParameter]
        public int NegativeIsotopesToCheck
        {
            get { return _negativeIsotopes; }
            set
            {
                // AddNegativeIsotopes loops up to the absolute value of this, so -2 probes two
                // isotopes below the monoisotopic peak just as 2 does.
                _negativeIsotopes = value;

                NotifyPropertyChanged(() => NegativeIsotopesToCheck);
            }
        }

        #endregion Isotopic Defaults

        #endregion Default Settings


        public abstract ConcurrentDictionary<CrossLinkPeptide, IList<double>> SearchMonomers(BackgroundWorker bw, CrossLinker xlinker, AccurateMassSelector ms1Selector, IDictionary<double, double> rtPrecursors, Dictionary<Peptide, int> siteCounts, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap);

        public abstract IEnumerable<RunResult> GenerateIntraObligateCandidates(BackgroundWorker bw, IRun run, CrossLinker xlinker, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap, ElutionTimeSelector ets, MSDataTools msTools, bool validatePrecursors = false);

        /// <summary>
        /// Called by CreateCrossLinkSearchDatabase with the creator's peptide map; its three
        /// results are returned unchanged unless the creator is a DirectProteinFragmentSearch.
        /// </summary>
        public abstract (List<RunResult> RunResults, int NumAugmentedResults, IDictionary<double, int> RTNumResults) GenerateSearchCandidates(BackgroundWorker bw, IRun run, CrossLinker xlinker, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap, ElutionTimeSelector elutionTimeSelector, MSDataTools msTools);

        /// <summary>
        /// Gets or sets the pipeline's log.
        /// </summary>
        /// <value>The log.</value>
        [Browsable(false)]
        public StringBuilder Log { get; set; }

        /// <summary>
        /// Gets or sets the ElutionTimeSelector, used to determine elution properties of peptides.
        /// </summary>
        [Browsable(false)]
        public ElutionTimeSelector ElutionTimeSelector { get; set; }

        /// <summary>
        /// Gets the precursor tools.
        /// </summary>
        /// <value>The precursor tools.</value>
        [Browsable(false)]
        public PrecursorDataTools PrecursorTools
        {
            get
            {
                // Builds a new PrecursorDataTools on every read from the current
                // ElutionTimeSelector and MSTools. MSTools must be set first, or reading
                // MSTools.MassSelector throws NullReferenceException; a later change to MSTools
                // shows up on the next read.
                return new PrecursorDataTools()
                {
                    TimeSelector = ElutionTimeSelector,
                    MassSelector = MSTools.MassSelector,
                    Smoother = MSTools.Smoother,
                    PeakPicker = MSTools.PeakPicker,
                    Extractor = MSTools.Extractor
                };
            }
        }

        /// <summary>
        /// Gets or sets the MS tools.
        /// </summary>
        /// <value>The MS tools.</value>
        [Browsable(false)]
        public MSDataTools MSTools { get; set; }

        /// <summary>
        /// Gets or sets the MS tools.
        /// </summary>
        /// <value>The MS tools.</value>
        [Browsable(false)]
        public MSDataTools MS2Tools { get; set; }

        /// <summary>
        /// Gets or sets the level of precursor spectrum, (Almost always 1 unless you want to generate for in-source).
        /// </summary>
        [Browsable(false)]
        public string PrecursorMSLevel { get; set; }

        /// <summary>
        /// Gets or sets the level of product spectra.
        /// </summary>
        [Browsable(false)]
        public string FragmentMSLevel { get; set; }


        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Wraps this instance in a new PersistedProcessingStep, passing false as its second
            // argument.
            return new PersistedProcessingStep(this, false);
        }

        #region Cross-Link Search

        /// <summary>
        /// Creates the peptide database and the cross-link search candidates for the run.
        /// </summary>
        /// <param name="exp">The experiment containing the sample and cross-linker.</param>
        /// <returns></returns>
        public virtual (List<RunResult> candidateRunResults, int events, IDictionary<double, int> rtsMap, int CandidatePeptidesPriorToPresearch) CreateCrossLinkSearchDatabase(BackgroundWorker bw, Experiment exp, IRun run, ElutionTimeSelector ets, IPeptideDatabaseCreator dbr, MSDataTools ms1Tools, MSDataTools ms2Tools)
        {
            // These assignments are the shared state read later by PrecursorTools and
            // GetPositionToSearch, and through them by ValidateCandidatePrecursorsFast and
            // ValidateAndScoreCandidatePrecursorsWelvavelMethod.
            ElutionTimeSelector = ets;
            MSTools = ms1Tools;
            MS2Tools = ms2Tools;

            if (UseReportedCharge)
            {
                // Lists every fragment-level scan with an unbounded precursor mass tolerance and
                // reads its spectrum info to learn the reported precursor charges.
                var precursorSpectra = run.Source.GetRetentionTimes(new DataExtractionSettings()
                {
                    MSLevel = FragmentMSLevel,
                    PrecursorMassTolerance = double.MaxValue
                }).Select(rt => run.Source.GetSpectrumInfo(rt)).ToList();
                // Intersects the configured range with the reported one: reported charges 3 to 5
                // with settings 2 to 8 give 3 to 5, and settings 4 to 6 give 4 to 5. The
                // properties are overwritten, so a later call on the same instance starts from the
                // narrowed range. With no fragment scans, Min and Max on the empty list throw
                // InvalidOperationException.
                MinCharge = Math.Max(precursorSpectra.Min(x => x.PrecursorCharge), MinCharge);
                MaxCharge = Math.Min(precursorSpectra.Max(x => x.PrecursorCharge), MaxCharge);
            }

            // The creator receives this generator after the charge narrowing above, together with
            // the fragment tools; the count of unique peptides it returns becomes the fourth tuple
            // item.
            var (finalDictionary, numUniquePeptides) = dbr.CreatePeptideDatabase(bw, exp, run, this, ms2Tools);

            // The MS1 tools go to the subclass as msTools; the count and RT map it returns
            // describe the results before any cached matches are merged.
            var (runResults, todo, rtNumResultsMap) = GenerateSearchCandidates(bw, run, exp.CrossLinker, finalDictionary, ets, ms1Tools);

            // Only a DirectProteinFragmentSearch creator supplies cached matches, which are merged
            // in and then deduplicated.
            if ((dbr as DirectProteinFragmentSearch) != null)
            {
                // Cached matches are looked up against the whole Run, so a RunSlice is unwrapped
                // to its parent; any other IRun type throws.
                Run modRun = run switch
                {
                    RunSlice rs => rs.Run,
                    Run r => r,
                    _ => throw new Exception("An unknown IRun implementer was encountered during reading of cached results (expects run, or run-slice)")
                };

                var cachedResults = ((DirectProteinFragmentSearch)dbr).RetrieveCachedMatches(GlobalPerformanceSettings.Default.PForOptions, runResults, modRun, exp);
                runResults.AddRange(cachedResults);

                CrossLinkPeptideSearch.DefaultProcessor.CollapseReferencesAndIDs(runResults);
                // Within each charged-peptide key, results are reduced to one per first fragment
                // retention time, so two results for the same key that both start at 12.3 leave
                // one. Every result needs at least one fragment time, or indexing [0] throws.
                runResults = runResults.ParallelGroupByReduce(c => c.LinkedPeptide.ChargedPeptideKey(true), set => set.DistinctBy(y => y.FragmentRetentionTimes[0]).ToList()).SelectMany(v => v).ToList();
                
                // The count and RT map from GenerateSearchCandidates no longer match the merged
                // list, so both are rebuilt from it.
                todo = runResults.Count;
                rtNumResultsMap = BuildRTNumResultsMap(runResults);   
            }

            return (runResults, todo, rtNumResultsMap, numUniquePeptides);
        }

        /// <summary>
        /// Counts, for each exact fragment retention time, how many results list it: A with [10.1,
        /// 10.5] and B with [10.1] give {10.1: 2, 10.5: 1}. GroupBy makes the keys unique, so each
        /// TryAdd succeeds, and a result listing one time twice counts twice.
        /// </summary>
        public IDictionary<double, int> BuildRTNumResultsMap(IEnumerable<RunResult> runResults)
        {
            var rtNumResultsMap = new ConcurrentDictionary<double, int>();
            Parallel.ForEach(runResults.SelectMany(rr => rr.FragmentRetentionTimes).GroupBy(rt => rt), GlobalPerformanceSettings.Default.PForOptions, g =>
            {
                rtNumResultsMap.TryAdd(g.Key, g.Count());
            });
            return rtNumResultsMap;
        }

        /// <summary>
        /// Transforms the peptide IDs into a map keyed by retention time.
        /// </summary>
        protected virtual IDictionary<double, List<(Peptide peptide, double end)>>
            MakeFinalRTPSMMap(IDictionary<int, (Peptide peptide, List<(double rt, double filler)> ids)> finalPeptidesMap)
        {
            // Inverts the peptide map: each (rt, value) pair of a peptide is filed under its rt,
            // so peptides P and Q that both list rt 15.2 end up in one list at key 15.2, each with
            // its own second value. Times match only by exact double equality.
            var searchResultMap = new Dictionary<double, List<(Peptide peptide, double end)>>();
            foreach (int key in finalPeptidesMap.Keys)
            {
                var (peptide, ids) = finalPeptidesMap[key];
                foreach ((double rt, double filler) in ids)
                {
                    if (!searchResultMap.TryGetValue(rt, out var finalPeptides))
                    {
                        finalPeptides = new List<(Peptide peptide, double end)>();
                        searchResultMap.Add(rt, finalPeptides);
                    }

                    finalPeptides.Add((peptide, filler));
                }
            }

            return searchResultMap;
        }

        /// <summary>
        /// Computes the number of linkable sites per peptide in parallel and returns them as a
        /// plain Dictionary. For heterobifunctional linkers, alpha and beta sites are unioned, so a
        /// site both ends can bind counts once; otherwise CrossLinkUtility.CountSites decides. A
        /// peptide given twice keeps the first value added.
        /// </summary>
        public virtual Dictionary<Peptide, int> CacheSiteUnionCounts(IEnumerable<Peptide> peptides, CrossLinker xlinker)
        {
            var cache = new ConcurrentDictionary<Peptide, int>();
            Parallel.ForEach(peptides, GlobalPerformanceSettings.Default.PForOptions, p =>
            {
                cache.TryAdd(p, xlinker.HeteroBiFunctional
                    ? CrossLinkUtility.GetAlphaLinkSites(p, xlinker).Union(CrossLinkUtility.GetBetaLinkSites(p, xlinker))
                        .Count()
                    : CrossLinkUtility.CountSites(p, xlinker));
            });
            return cache.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Gets the number of sites this peptide could be cross-linked to.
        /// </summary>
        /// <returns></returns>
        private static int GetSiteCountsUsingStringCross(CrossLinker xlinker, Peptide p)
        {
            // Returns the number of distinct binding-site letters, not positions, in the sequence
            // without its last residue: for "PEKKTK" with K on both ends, the trimmed "PEKKT"
            // gives [K, K] and the union gives 1. An empty sequence makes Substring throw.
            var siteMap = new Dictionary<string, IList<char>>();
            // Strip off final amino acids (not available for xlinking)
            var list1 = p.Sequence.Substring(0, p.Sequence.Length - 1).Where(c => xlinker.BindingSites1.Contains(c))
                .ToList();
            // A homobifunctional linker with no first-site residue has no sites at all.
            if (!list1.Any() && !xlinker.HeteroBiFunctional)
            {
                return 0;
            }

            var list2 = p.Sequence.Substring(0, p.Sequence.Length - 1).Where(c => xlinker.BindingSites2.Contains(c))
                .ToList();
            // A heterobifunctional linker can still have sites through the second list; the count
            // is 0 only when both lists are empty.
            if (!list1.Union(list2).Any())
            {
                return 0;
            }

            siteMap.Add(xlinker.BindingSites1, list1);
            // Adding the second key only when the strings differ keeps Dictionary.Add from
            // throwing on a duplicate key.
            if (xlinker.BindingSites1 != xlinker.BindingSites2)
            {
                siteMap.Add(xlinker.BindingSites2, list2);
            }

            return list1.Union(list2).Count();
        }

        public virtual IDictionary<double, double> MakePrecursorMap(IRun run, string msLevel)
        {
            // Maps each scan time at msLevel to its reported precursor mass; Dictionary.Add throws
            // if the source returns the same retention time twice.
            var map = new Dictionary<double, double>();
            var queryBasedCriterion = new DataExtractionSettings()
            {
                MSLevel = msLevel,
                PrecursorMassTolerance = double.MaxValue
            };

            foreach (double rt in run.Source.GetRetentionTimes(queryBasedCriterion))
            {
                var info = run.Source.GetSpectrumInfo(rt);
                map.Add(rt, info.PrecursorMass);
            }

            return map;
        }

        public virtual IDictionary<double, (double precursorMass, int precursorCharge)> MakePrecursorWithChargesMap(IRun run, string msLevel)
        {
            // Same scan listing as MakePrecursorMap, but it also keeps the reported precursor
            // charge for each retention time.
            var map = new Dictionary<double, (double precursorMass, int precursorCharge)>();
            var queryBasedCriterion = new DataExtractionSettings()
            {
                MSLevel = msLevel,
                PrecursorMassTolerance = double.MaxValue
            };

            foreach (double rt in run.Source.GetRetentionTimes(queryBasedCriterion))
            {
                var info = run.Source.GetSpectrumInfo(rt);
                map.Add(rt, (info.PrecursorMass, info.PrecursorCharge));
            }

            return map;
        }

        /// <summary>
        /// Gets the MSMS retention times whose precursors are within MS1 instrument tolerance of the isotopic peaks of the given m/z.
        /// </summary>
        /// <param name="m">The mz value.</param>
        /// <param name="z">The charge.</param>
        /// <param name="rtPrecursorOrderedByValueKvps">The retention time/precursor pairs, ordered by precursor.</param>
        /// <param name="massSelector">The mass selector.</param>
        /// <returns></returns>
        protected virtual IList<double> GetValidRetentionTimesByCheckingPrecursors(double m, int z,
            IList<KeyValuePair<double, double>> rtPrecursorOrderedByValueKvps, AccurateMassSelector massSelector)
        {
            // Both inputs are required. The list must be in ascending precursor order, because
            // GetRange searches it with KvpByValueComparer.
            if (rtPrecursorOrderedByValueKvps == null || rtPrecursorOrderedByValueKvps.Count == 0)
            {
                throw new ArgumentException("Missing rt/precursor list. Cannot check precursor mass.");
            }

            if (massSelector == null)
            {
                throw new ArgumentException("Missing accurate mass selector. Cannot check precursor mass.");
            }

            // The loop below probes isotope offsets 2 through peaksToCheck + 2.
            int peaksToCheck = PeptideUtility.ApproximateIndexOfHighestIsotope(m, z);
            var rts = new HashSet<double>();

            // Tolerance here is in units specified for the precursor accuracy selector
            double mzTol = massSelector.GetMZToleranceForMassOneSide(m) * 2;
            // Each probe searches twice the one-sided tolerance on each side, so a one-sided 0.01
            // gives a window of ±0.02 around every probed m/z.
            double randomSearchMass = m;
            // KvpByValueComparer compares only Value, so the key 0 in the range bounds is a
            // placeholder.
            var key = new KeyValuePair<double, double>(0, randomSearchMass - mzTol);
            var value = new KeyValuePair<double, double>(0, randomSearchMass + mzTol);

            rtPrecursorOrderedByValueKvps.GetRange(key, value, KvpByValueComparer).Select(kvp => kvp.Key).ForEach(rt =>
                rts.Add(rt));
            
            // The +1 and -1 neighbours are probed at m ± d / z, where d is
            // GlobalAverageUnitDistanceBetweenIsotopes, so a precursor reported one isotope off
            // still matches.
            randomSearchMass = m + IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z;
            key = new KeyValuePair<double, double>(0, randomSearchMass - mzTol);
            value = new KeyValuePair<double, double>(0, randomSearchMass + mzTol);
            rtPrecursorOrderedByValueKvps.GetRange(key, value, KvpByValueComparer).Select(kvp => kvp.Key).ForEach(rt =>
                rts.Add(rt));

            randomSearchMass = m - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z;
            key = new KeyValuePair<double, double>(0, randomSearchMass - mzTol);
            value = new KeyValuePair<double, double>(0, randomSearchMass + mzTol);
            rtPrecursorOrderedByValueKvps.GetRange(key, value, KvpByValueComparer).Select(kvp => kvp.Key).ForEach(rt =>
                rts.Add(rt));

            // Probes m + i·d/z for i = 2 to peaksToCheck + 2 inclusive. With peaksToCheck 3 and z
            // 2, that is m + d, m + 1.5d, m + 2d and m + 2.5d, for seven probes in total with the
            // three above.
            for (int i = 2; i <= peaksToCheck + 2; i++)
            {
                randomSearchMass = (m + i * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z);
                key = new KeyValuePair<double, double>(0, randomSearchMass - mzTol);
                value = new KeyValuePair<double, double>(0, randomSearchMass + mzTol);
                rtPrecursorOrderedByValueKvps.GetRange(key, value, KvpByValueComparer).Select(kvp => kvp.Key).ForEach(rt =>
                    rts.Add(rt));
            }

            // rts is already a set, so Distinct leaves it as it is; the returned order follows the
            // set, not retention time.
            return rts.Distinct().ToList();
        }

        protected virtual IList<double> GetValidRetentionTimesByCheckingPrecursors(CrossLinkPeptide peptide,
            IList<KeyValuePair<double, double>> rtPrecursorOrderedByValueKvps, AccurateMassSelector massSelector)
        {
            // Passes the peptide's MonoIsotopicMass as the m/z argument m, together with its
            // Charge.
            return GetValidRetentionTimesByCheckingPrecursors(peptide.MonoIsotopicMass, peptide.Charge, rtPrecursorOrderedByValueKvps, massSelector);
        }

        /// <summary>
        /// For each peptide, sorts its times and chains them into clusters: a time joins the open
        /// cluster if it is at most half an elution width after the last member. With width 1.0,
        /// times 10.0, 10.3, 10.7 and 11.5 give [10.0, 10.3, 10.7] and [11.5]; the first becomes a
        /// result at RT 10.333 spanning 9.5 to 11.2. A peptide with no times gives no result.
        /// </summary>
        public virtual List<RunResult> MergeRetentionTimesAndGetRunResultsGreedy(IRun run, ElutionTimeSelector elutionTimeSelector, IEnumerable<KeyValuePair<CrossLinkPeptide, IList<double>>> runResultRtMap)
        {
            var runResults = new List<RunResult>();
            
            foreach (var kvp in runResultRtMap)
            {
                var times = kvp.Value.OrderBy(time => time).ToList();
                var peptide = kvp.Key;

                // Clusters are keyed by their mean time; each later cluster holds strictly later
                // times, so keys cannot repeat.
                Dictionary<double, List<double>> collapsedRts = new Dictionary<double, List<double>>();
                double start = -1;
                List<double> holder = null;
                for (int i = 0; i < times.Count; i++)
                {
                    var rt = times[i];

                    // start = -1 marks that no cluster is open, so retention times are expected to
                    // be non-negative.
                    if (start < 0)
                    {
                        start = rt;
                        holder = new List<double>() { rt };
                    }
                    else if (rt > start + elutionTimeSelector.ElutionWidth / 2)
                    {
                        if (holder != null)
                        {
                            collapsedRts.Add(holder.Average(), holder);

                            start = -1;
                            // Stepping i back makes the loop read the same time again, now with no
                            // open cluster, so that time starts the next cluster.
                            i -= 1;
                        }
                    }
                    else if (holder != null)
                    {
                        holder.Add(rt);
                        // start follows the last member, so a cluster can grow past half a width
                        // from its first time as long as each gap stays within it.
                        start = rt;
                    }
                }

                // Closes the last cluster, which the loop leaves open.
                if (holder != null && holder.Count > 0)
                {
                    collapsedRts.Add(holder.Average(), holder);
                }

                // Results reference the parent Run even when a RunSlice was passed; other IRun
                // types throw.
                runResults.AddRange(collapsedRts.Keys.Select(rt=>new RunResult(run switch
                    {
                        RunSlice rs => rs.Run,
                        Run r => r,
                        _ => throw new Exception("An unknown IRun implementer was encountered during merging (expects run, or run-slice for serialization reasons)")
                    }, peptide)
                {
                    // RT is the cluster mean. Start and end extend half an elution width beyond
                    // the earliest and latest member, and every result starts as Accepted.
                    RT = rt,
                    StartRT = collapsedRts[rt].Min() - (elutionTimeSelector.ElutionWidth / 2),
                    EndRT = collapsedRts[rt].Max() + (elutionTimeSelector.ElutionWidth / 2),

                    FragmentRetentionTimes = collapsedRts[rt].Distinct().ToList(),
                    ElutionWidth = elutionTimeSelector.ElutionWidth,
                    DecisionStatus = RunResultDecisionStatus.Accepted
                }));
            }

            return runResults;
        }

        #endregion Cross-Link Search

        #region Run Result Refinement/Construction

        /// <summary>
        /// Groups the map by ChargedPeptideKey(true), keeps one representative peptide per key and
        /// the union of distinct times, then makes one result per time. Entries with RTs [5.0, 5.2]
        /// and [5.2, 6.1] under one key give three results, at 5.0, 5.2 and 6.1. The work runs in
        /// parallel, so output order is not fixed; po falls back to the global options.
        /// </summary>
        public virtual List<RunResult> CSMTransform(ConcurrentDictionary<CrossLinkPeptide, List<double>> csmMap, IRun run, ElutionTimeSelector ets, ParallelOptions po = null)
        {
            var zppPresent = csmMap.ParallelGroupByToDictionary(x => x.Key.ChargedPeptideKey(true), y => y.First().Key);
            var zppRTs = csmMap.ParallelGroupByToDictionary(x => x.Key.ChargedPeptideKey(true), y => y.SelectMany(v => v.Value).Distinct().ToList());
            var rrs = new List<RunResult>();
          
            Parallel.ForEach(zppPresent, po ?? GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                // Both maps are built from the same keys, so the empty-list default only applies
                // to a missing key, and such a key yields no result.
                var times = zppRTs.GetOrAdd(kvp.Key, _ => new List<double>());
                if (times.Count == 0) return;
                // Sorts the list held in the map in place.
                times.Sort();

                var runObj = run switch
                {
                    RunSlice rs => rs.Run,
                    Run r => r,
                    _ => throw new Exception("An unknown IRun implementer was encountered during merging (expects run, or run-slice for serialization reasons)")
                };

                var zpp = kvp.Value;

                foreach (var rt in times)
                {
                    // Creates one result per distinct RT, with no clustering. The RT, start, end
                    // and all "best" RTs are the same point.
                    var rr = new RunResult(runObj, zpp)
                    {
                        RT = rt,
                        FragmentRetentionTimes = new List<double>() { rt },
                        ElutionWidth = ets.ElutionWidth,
                        DecisionStatus = RunResultDecisionStatus.Accepted,
                        StartRT = rt,
                        BestFragmentRT = rt,
                        BestAlphaRT = rt,
                        BestBetaRT = rt,
                        EndRT = rt
                    };

                    // List<T> is not thread-safe, so additions from parallel iterations are
                    // serialized.
                    lock (rrs) rrs.Add(rr);
                }
            });

            return rrs;
        }

        /// <summary>
        /// Same grouping and representative as CSMTransform, but each key's sorted times are split
        /// wherever a gap reaches 0.67 elution widths. With width 1.5 the limit is 1.005, so 10.0,
        /// 10.9, 12.2 and 12.8 give [10.0, 10.9] and [12.2, 12.8]. Each group's StartRT is its
        /// first time and its EndRT its last.
        /// </summary>
        public virtual List<RunResult> ElutionGroupTransform(ConcurrentDictionary<CrossLinkPeptide, List<double>> csmMap,
            IRun run, ElutionTimeSelector ets, ParallelOptions po = null)
        {
            var zppPresent = csmMap.ParallelGroupByToDictionary(x => x.Key.ChargedPeptideKey(true), y => y.First().Key);
            var zppRTs = csmMap.ParallelGroupByToDictionary(x => x.Key.ChargedPeptideKey(true),
                y => y.SelectMany(v => v.Value).Distinct().ToList());

            var rrs = new List<RunResult>();

            // The limit on the gap between neighbouring times; the comparison is strict, so a gap
            // of exactly this size starts a new group.
            var distanceThreshold = ets.ElutionWidth * .67;

            Parallel.ForEach(zppPresent, po ?? GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var times = zppRTs.GetOrAdd(kvp.Key, _ => new List<double>());
                if (times.Count == 0) return;
                times.Sort();

                var runObj = run switch
                {
                    RunSlice rs => rs.Run,
                    Run r => r,
                    _ => throw new Exception(
                        "An unknown IRun implementer was encountered during merging (expects run, or run-slice for serialization reasons)")
                };

                var zpp = kvp.Value;

                RunResult rr = null;

                foreach (var rt in times)
                {
                    // The first time opens a group; times.First() equals rt at this point.
                    if (rr == null)
                    {
                        rr = new RunResult(runObj, zpp)
                        {
                            FragmentRetentionTimes =
                            [times.First()],
                            ElutionWidth = ets.ElutionWidth,
                            DecisionStatus = RunResultDecisionStatus.Accepted,
                            StartRT =times.First()
                        };
                    }
                    else if (Math.Abs(rr.FragmentRetentionTimes.Last() - rt) < distanceThreshold)
                    {
                        // Each time is compared with the group's latest member, so a chain of
                        // small gaps can span far more than the threshold.
                        rr.FragmentRetentionTimes.Add(rt);
                    }
                    else
                    {
                        // The group ends at its last member RT, as does the final group added
                        // after the loop.
                        rr.EndRT = rr.FragmentRetentionTimes.Last();
                        lock (rrs) rrs.Add(rr);

                        rr = new RunResult(runObj, zpp)
                        {
                            FragmentRetentionTimes = [rt],
                            ElutionWidth = ets.ElutionWidth,
                            DecisionStatus = RunResultDecisionStatus.Accepted,
                            StartRT = rt
                        };
                    }
                }

                // times is non-empty, so a group is open here, and it is closed and added like the
                // others.
                rr.EndRT = rr.FragmentRetentionTimes.Last();
                lock (rrs) rrs.Add(rr);
            }
            );

            return rrs;
        }

        /// <summary>
        /// Per-time variant for IList-valued maps. It groups entries by ChargedPeptideKey(true),
        /// uses each group's first peptide, and makes one result per distinct time spanning half an
        /// elution width on each side, so rt 20.0 with width 1.0 gives 19.5 to 20.5. Runs
        /// sequentially.
        /// </summary>
        public virtual List<RunResult> CreateRunResultsFromCandidates(IRun run, ElutionTimeSelector elutionTimeSelector,
            IEnumerable<KeyValuePair<CrossLinkPeptide, IList<double>>> runResultRtMap)
        {
            var zppRTs = runResultRtMap.GroupBy(kvp => kvp.Key.ChargedPeptideKey(true)).ToDictionary(
                g => g.First().Key, g => g.SelectMany(v => v.Value).Distinct().ToList());

            var rrs = new List<RunResult>();
            foreach (var kvp in zppRTs)
            {
                var zpp = kvp.Key;
                foreach (var rt in kvp.Value.Distinct())
                {
                    var runObj = run switch
                    {
                        RunSlice rs => rs.Run,
                        Run r => r,
                        _ => throw new Exception("An unknown IRun implementer was encountered during merging (expects run, or run-slice for serialization reasons)")
                    };

                    rrs.Add(new RunResult(runObj, zpp)
                    {
                        RT = rt,
                        FragmentRetentionTimes = [rt],
                        ElutionWidth = elutionTimeSelector.ElutionWidth,
                        DecisionStatus = RunResultDecisionStatus.Accepted,
                        StartRT = rt - (elutionTimeSelector.ElutionWidth / 2),
                        BestFragmentRT = rt,
                        BestAlphaRT = rt,
                        BestBetaRT = rt,
                        EndRT = rt + (elutionTimeSelector.ElutionWidth / 2),
                    });
                }
            }

            return rrs;
        }

        /// <summary>
        /// Overload for List-valued maps; it clusters times like
        /// MergeRetentionTimesAndGetRunResultsGreedy instead of making one result per time.
        /// KeyValuePair is a struct with no variance, so the static value type a caller holds
        /// (IList&lt;double&gt; or List&lt;double&gt;) decides which overload runs.
        /// </summary>
        public virtual List<RunResult> CreateRunResultsFromCandidates(IRun run, ElutionTimeSelector elutionTimeSelector,
            IEnumerable<KeyValuePair<CrossLinkPeptide, List<double>>> runResultRtMap)
        {
            var runResults = new List<RunResult>();

            foreach (var kvp in runResultRtMap)
            {
                var times = kvp.Value.OrderBy(time => time).ToList();
                var peptide = kvp.Key;

                var collapsedRts = new Dictionary<double, List<double>>();
                double start = -1;
                List<double> holder = null;
                for (int i = 0; i < times.Count; i++)
                {
                    var rt = times[i];

                    if (start < 0)
                    {
                        start = rt;
                        holder = new List<double>() { rt };
                    }
                    else if (rt > start + elutionTimeSelector.ElutionWidth / 2)
                    {
                        if (holder != null)
                        {
                            collapsedRts.Add(holder.Average(), holder);
                            start = -1;
                            // Re-reads the current time so it opens the next cluster.
                            i -= 1;
                        }
                    }
                    else if (holder != null)
                    {
                        holder.Add(rt);
                        start = rt;
                    }
                }

                if (holder != null && holder.Count > 0)
                {
                    collapsedRts.Add(holder.Average(), holder);
                }

                runResults.AddRange(collapsedRts.Keys.Select(rt => new RunResult(run switch
                    {
                        RunSlice rs => rs.Run,
                        Run r => r,
                        _ => throw new Exception("An unknown IRun implementer was encountered during merging (expects run, or run-slice for serialization reasons)")
                    }, peptide)
                {
                    RT = rt,
                    StartRT = collapsedRts[rt].Min() - (elutionTimeSelector.ElutionWidth / 2),
                    EndRT = collapsedRts[rt].Max() + (elutionTimeSelector.ElutionWidth / 2),
                    FragmentRetentionTimes = collapsedRts[rt].Distinct().ToList(),
                    ElutionWidth = elutionTimeSelector.ElutionWidth,
                    DecisionStatus = RunResultDecisionStatus.Accepted
                }));
            }

            return runResults;
        }

        #endregion Run Result Refinement/Construction

        #region Run Result Validation

        /// <summary>
        /// Scores the validated precursor ion and returns in.
        /// </summary>
        /// <param name="bw">The background worker used to report progress.</param>
        /// <param name="rrs">The list of results to check against.</param>
        /// <param name="ms1Selector">The ms1 selector.</param>
        /// <returns></returns>
        public virtual IEnumerable<RunResult> ValidateAndScoreCandidatePrecursorsWelvavelMethod(BackgroundWorker bw, List<RunResult> rrs, AccurateMassSelector ms1Selector)
        {
            // Returns the input as it is when it is null or empty.
            if (rrs == null || rrs.Count == 0)
            {
                return rrs;
            }

            // All results are taken to belong to the first one's run; its precursor-level scan
            // times are the search space for every group.
            var run = rrs[0].Run;
            var parentScans = run.Source.GetRetentionTimes(new DataExtractionSettings()
            {
                MSLevel = PrecursorMSLevel,
                PrecursorMassTolerance = double.MaxValue
            });

            // Results that share a first fragment time share one fragment scan and one extracted
            // spectrum; results with no fragment times are left out of the output.
            var groups = rrs.Where(rr => rr.FragmentRetentionTimes.Any()).GroupBy(rr => rr.FragmentRetentionTimes[0]).OrderBy(g => g.Key).ToList();

            // One validator with every check enabled is shared by all parallel iterations.
            var validator = new PrecursorProfileValidator() { ShouldCheckCharge = true, ShouldCheckIncomingOverlaps = true, ShouldCheckSpectralComplexity = true, ShouldCheckForeignCharges = true, ShouldCheckMonoisotopicExists = true, ShouldCheckSelectedPeakIsInsideProfile = true};
            var final = new ConcurrentBag<RunResult>();

            int progress = 0, finish = groups.Count;
            Parallel.ForEach(groups, GlobalPerformanceSettings.Default.PForOptions, (rrg, state) =>
            {
                bw.ReportProgress((int)(100 * (double)(++progress) / finish), $"Validating Precursors ({progress}/{finish})");
                // Finds the precursor scan at or to the left of the fragment scan; if there is
                // none, the whole group is skipped and none of its results is returned.
                var rtIndex = parentScans.BinarySearch(rrg.Key, NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
                if (rtIndex < 0)
                {
                    return;
                }
                var spectrumInfo = run.Source.GetSpectrumInfo(rrg.Key);
                // The MS1 window is centred on the precursor mass the fragment scan reports, not
                // on each candidate's mass.
                var (rtObserved, spec) = GetSingleSpectrum(PrecursorTools, rrg.First().Run.Sample, spectrumInfo.PrecursorMass, parentScans, rtIndex);
                var peakList = PrecursorTools.PeakPicker.Execute(spec);
                // Indexed with bin width 0.0001 for the isotope look-ups done after validation.
                var idx = new HashMassIndex<MSPeak>(peakList.Select(p=>(p.MZ, p)), 0.0001);
                
                // Holds one transformed peak list per modification name, so each neutral loss is
                // extracted once per group; the charge used is that of the first result seen with
                // that modification.
                Dictionary<string, IList<MSPeak>> specTransformHolder = [];
                foreach(var tertiaryMod in rrg.Where(rr => IsNeutralLossTertiaryModification(rr.LinkedPeptide)))
                {
                    var mod = tertiaryMod.LinkedPeptide.TertiaryMassModification;
                    if (!specTransformHolder.ContainsKey(mod.Name))
                    {
                        // Shifts the reported precursor by the modification's monoisotopic mass:
                        // the m/z is turned into an uncharged mass, the loss mass is added, and
                        // the sum is turned back into m/z at the result's charge.
                        var transformedPrecursorMass = PeptideUtility.GetChargedMass(
                                PeptideUtility.GetUnchargedMass(spectrumInfo.PrecursorMass, tertiaryMod.Charge) + mod.MonoisotopicMass,
                                tertiaryMod.Charge);
                        var (_, massSpecTrans) = GetSingleSpectrum(PrecursorTools, tertiaryMod.Run.Sample, transformedPrecursorMass, parentScans, rtIndex);
                        var peaksTrans = PrecursorTools.PeakPicker.Execute(massSpecTrans);
                        specTransformHolder.Add(mod.Name, peaksTrans);
                    }
                }

                foreach (var rr in rrg)
                {
                    var expectedProfile = rr.LinkedPeptide.EMassTheoreticIsotopicProfile;
                    // Every result in the group is scored, including ones rejected below, using
                    // the tolerance the selector gives for that result's mass.
                    rr.PrecursorScore = validator.ScoreValidatedProfile(expectedProfile, peakList, spectrumInfo.PrecursorMass, ms1Selector.GetMZToleranceForMass(rr.MonoIsotopicMass));

                    bool valid = true;

                    // Neutral-loss results must also show a shifted isotope in the transformed
                    // spectrum; other results are kept whatever their score.
                    if(IsNeutralLossTertiaryModification(rr.LinkedPeptide))
                    {
                        var tertiaryMod = rr.LinkedPeptide.TertiaryMassModification;
                        valid = ValidateNeutralLossPrecursorSoft(expectedProfile, specTransformHolder[tertiaryMod.Name], tertiaryMod, ms1Selector.GetMZToleranceForMass(rr.MonoIsotopicMass));
                    }

                    if (valid)
                    {
                        final.Add(rr);
                        // Matches each theoretical isotope above 10% intensity to the nearest peak
                        // at its m/z and stops at the first isotope with no match, so a gap ends
                        // the observed profile.
                        var newObs = expectedProfile.GetIsotopesAbovePercentIntensityCutoff(10).Select(tp => idx.GetRange(tp.MZ, tp.MZ).OrderBy(p => Math.Abs(p.MZ - tp.MZ)).FirstOrDefault()).TakeWhile(p=>p != null).ToList();
                        if(newObs.Any())
                        {
                            // The observed profile starts at the first matched peak's m/z; when
                            // nothing matched, ParentIsotopicProfile keeps its previous value.
                            rr.ParentIsotopicProfile = new(newObs[0].MZ, rr.Charge, newObs);
                        }
                    }
                }
            });
            // ConcurrentBag order does not follow the input order.
            return final;
        }

        public virtual bool IsNeutralLossTertiaryModification(CrossLinkPeptide peptide)
        {
            // Only the water and ammonia losses count; any other tertiary modification, or none,
            // returns false.
            return MassModification.H2OLoss.Equals(peptide.TertiaryMassModification) || MassModification.NH3Loss.Equals(peptide.TertiaryMassModification);
        }
        public virtual bool ValidateNeutralLossPrecursorSoft(IsotopicProfile expectedProfile, IList<MSPeak> existingPeaks, MassModification loss, double mzTolerance)
        {
            // Tries theoretical isotopes from most to least intense and returns true at the first
            // whose loss-shifted m/z has a peak within ±mzTolerance. existingPeaks is searched
            // with MSPeak.MZComparer, so it is expected in ascending m/z order.
            var peaks = expectedProfile.GetIsotopesAbovePercentIntensityCutoff(expectedProfile[0].Intensity - 1)
                .OrderByDescending(p => p.Intensity).ToList();
            foreach (var p in peaks)
            {
                var testMass = PeptideUtility.GetChargedMass(
                    PeptideUtility.GetUnchargedMass(p.MZ, expectedProfile.Charge) + loss.MonoisotopicMass,
                    expectedProfile.Charge);
                if (existingPeaks.GetRange(new MSPeak(testMass - mzTolerance, 0, 0, 0, 0), new MSPeak(testMass + mzTolerance, 0, 0, 0, 0), MSPeak.MZComparer).OrderByDescending(p => p.Intensity)
                    .FirstOrDefault() != null)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Checks the candidate precursors in a consolidated method.
        /// </summary>
        /// <param name="bw">The background worker used to report progress.</param>
        /// <param name="rrs">The list of results to check against.</param>
        /// <returns></returns>
        public virtual IEnumerable<RunResult> ValidateCandidatePrecursorsFast(BackgroundWorker bw, List<RunResult> rrs)
        {
            // Returns the input as it is when it is null or empty.
            if (rrs == null || rrs.Count == 0)
            {
                return rrs;
            }

            // Each RT is left in only one result per charged-peptide key before validation, and
            // results emptied by that are removed on the next line.
            CollapsePairingDuplication(rrs);
            rrs.RemoveAll(rr => rr.FragmentRetentionTimes == null || !rr.FragmentRetentionTimes.Any());

            var run = rrs[0].Run;
            // Precursor scan times, used to find the MS1 scan to the left of each candidate's
            // first fragment time.
            var msRTs = run.Source.GetRetentionTimes(new DataExtractionSettings { MSLevel = PrecursorMSLevel, PrecursorMassTolerance = double.MaxValue });


            // One predictor is shared by every parallel call to SearchForPrecursor.
            var poissonGenerator = new PoissonIsotopicDistributionPredictor();
            // Caches predicted profiles by (m/z, charge), so nearby candidates reuse one
            // prediction. matchedFeatureIndex holds fitted MS1 features by (retention time, m/z,
            // charge), so later candidates can adopt them without another spectrum fit.
            var theoreticFeatureIndex = new NDIndex<IsotopicProfile>(new[] { 1.0e-4, 1.0 });
            var matchedFeatureIndex = new NDIndex<IsotopicProfile>(new[] { 1.0e-4, 1.0e-4, 1.0 });

            var accepted = new HashSet<RunResult>();
            var remains = new HashSet<RunResult>();
            // Groups by the integer part of the first fragment time, so 12.1 and 12.9 share group
            // 12 and 13.0 starts another.
            var groups = rrs.Consume().GroupBy(rr => (int)rr.FragmentRetentionTimes[0]).ToList();

            int progress = 0, finish = groups.Count;
            // Parallelism is capped at the usable logical core count rather than taken from the
            // global options.
            var po = new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable };
            Parallel.ForEach(groups.Consume().OrderBy(g=>g.Key), po,(rrg, state) =>
            {
                bw.ReportProgress((int)(100 * (double)(++progress) / finish), $"Validating Precursors ({progress}/{finish})");

                foreach (var rr in rrg)
                {
                    // Cancellation stops the parallel loop; results not yet handled are neither
                    // accepted nor retried.
                    if (bw.CancellationPending)
                    {
                        state.Stop();
                        return;
                    }

                    // A result is skipped when it is already accepted or when it adopts a feature
                    // matched earlier.
                    var (accounted, position, tolerance) = GetPositionToSearch(accepted, rr, matchedFeatureIndex);
                    if (accounted)
                    {
                        continue;
                    }
                    // A failed search keeps the result for the second pass instead of discarding
                    // it.
                    if (!SearchForPrecursor(theoreticFeatureIndex, position, tolerance, rr, poissonGenerator, msRTs, matchedFeatureIndex, accepted))
                    {
                        lock (remains)
                        {
                            remains.Add(rr);
                        }
                    }
                }
            });

            // Second pass: failed candidates are checked again against features that other groups
            // fitted after them, and any that now match are accepted inside GetPositionToSearch.
            rrs.AddRange(remains);
            remains.Clear();

            Parallel.ForEach(rrs.Consume(), GlobalPerformanceSettings.Default.PForOptions, (rr) =>
            {
                var (accounted, position, tolerance) = GetPositionToSearch(accepted, rr, matchedFeatureIndex);
                if (!accounted)
                {
                    lock (remains) remains.Add(rr);
                }
            });
            // Only accepted results are returned, as a HashSet, so input order is lost.
            return accepted;
        }

        private bool SearchForPrecursor(NDIndex<IsotopicProfile> theoreticFeatureIndex, double[] position, double[] tolerance, RunResult rr, PoissonIsotopicDistributionPredictor poissonGenerator, IList<double> msRTs, NDIndex<IsotopicProfile> matchedFeatureIndex, HashSet<RunResult> accepted)
        {
            // Looks for a cached theoretical profile within 0.35 of the one-sided m/z tolerance
            // and at exactly the same charge, and uses the closest; position[1] and position[2]
            // are the candidate's mass and charge.
            var (lowerBins, upperBins) = theoreticFeatureIndex.CreateQuery([position[1], position[2]], [tolerance[1] * .35, 0], null);
            var existingTheoretic = theoreticFeatureIndex.RetrieveRangeIntersection(lowerBins, upperBins).OrderBy(t => Math.Abs(t.MonoIsotopicMZ - rr.MonoIsotopicMass)).FirstOrDefault();
            if (existingTheoretic == null)
            {
                // Otherwise predicts a profile with the percentage threshold divided by 100 (5
                // becomes 0.05) and caches it for later candidates.
                existingTheoretic = poissonGenerator.GetIsotopicDistribution(rr.MonoIsotopicMass, rr.Charge, RelativeIntensityThreshold / 100d, 2);
                theoreticFeatureIndex.Add([existingTheoretic.MonoIsotopicMZ, existingTheoretic.Charge], existingTheoretic);
            }


            // Uses the precursor scan at or to the left of the first fragment time.
            var msRTIndex = msRTs.BinarySearch(rr.FragmentRetentionTimes[0], NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
            if (msRTIndex < 0)
            {
                return false; //Should NEVER be hit -- but ignore this RunResult if it ends up here anyways
            }
            
            // The spectrum window is centred on the cached profile's m/z, which may differ from
            // this candidate's by up to the cache tolerance.
            var (rt, massSpec) = GetSingleSpectrum(PrecursorTools, rr.Run.Source, existingTheoretic.MonoIsotopicMZ, msRTs, msRTIndex);
            // A missing, out-of-range or all-zero spectrum fails the candidate.
            if (massSpec == null || rt < 0 || massSpec.YValues == null || !massSpec.YValues.Any(x => x > 0))
            {
                return false;
            }
            
            var (massSpecIndex, validSpec) = PickPrecursorSpectrumPeaks(PrecursorTools, massSpec);
            if (!validSpec)
            {
                return false;
            }

            // FitFeature returns a null profile when not even the first theoretical isotope has a
            // matching peak.
            var res = FitFeature(PrecursorTools, massSpecIndex, existingTheoretic).experimentalProfile;
            if (res == null)
            {
                // When no envelope fits, the result is judged by the weaker highest-peak check. A
                // result that passes this way is added to accepted but not indexed.
                var weak = WeaklyValidateHighestPeaks(rr, PrecursorTools, massSpecIndex).valid;
                if (weak) lock (accepted) accepted.Add(rr);
                return weak;
            }

            // The feature is stored at the MS1 scan time, while GetPositionToSearch queries with
            // the fragment time and a full elution width of tolerance.
            matchedFeatureIndex.Add([rt, res.MonoIsotopicMZ, res.Charge], res);
            rr.ParentIsotopicProfile = res;
            lock (accepted) accepted.Add(rr);
            return true;
        }

        private (bool accounted, double[] position, double[] tolerance) GetPositionToSearch(HashSet<RunResult> accepted, RunResult rr, NDIndex<IsotopicProfile> matchedFeatureIndex)
        {
            // The query point is (first fragment time, monoisotopic m/z, charge), with tolerances
            // of one elution width, the one-sided MS1 m/z tolerance and one charge unit;
            // ElutionTimeSelector and MSTools must already be set.
            double[] position = [rr.FragmentRetentionTimes[0], rr.MonoIsotopicMass, rr.Charge];
            double[] tolerance = [ElutionTimeSelector.ElutionWidth, MSTools.MassSelector.GetMZToleranceForMassOneSide(rr.MonoIsotopicMass), 1.0];
            bool known;
            lock (accepted) known = accepted.Contains(rr);
            if (known)
            {
                //Redundancy check; early abort
                return (true, position, tolerance);
            }

            var (lowerBins, upperBins) = matchedFeatureIndex.CreateQuery(position, tolerance, null);
            // Among matched features in range, the one closest in m/z becomes this result's parent
            // profile, and the result is accepted.
            var existing = matchedFeatureIndex.RetrieveRangeIntersection(lowerBins, upperBins).OrderBy(t => Math.Abs(t.MonoIsotopicMZ - rr.MonoIsotopicMass)).FirstOrDefault();
            if (existing == null) return (false, position, tolerance);

            rr.ParentIsotopicProfile = existing;
            lock (accepted) accepted.Add(rr);
            return (true, position, tolerance);
        }

        /// <summary>
        /// Removes RTs repeated across the results of one charged-peptide key: the first result
        /// visited keeps a time and later ones lose it. A [10, 11], B [11, 12] and C [10] leave A
        /// [10, 11] and B [12], and C is dropped. Surviving results are added to rrs.
        /// </summary>
        private static void CollapsePairingDuplication(List<RunResult> rrs)
        {
            CrossLinkPeptideSearch.DefaultProcessor.CollapseReferencesAndIDs(rrs);
            Parallel.ForEach(rrs.ParallelGroupByToDictionary(x => x.LinkedPeptide.ChargedPeptideKey(true)),
                GlobalPerformanceSettings.Default.PForOptions, (kvp) =>
                {
                    var rts = new HashSet<double>(); //Double defense -- RT profiles are different, but the SAME PSM -- thus union would fail and create a pair duplication
                    foreach (var run_result in kvp.Value)
                    {
                        // Iterates a copy, because removing from the list being enumerated would
                        // throw.
                        foreach (var rt in run_result.FragmentRetentionTimes.ToList())
                        {
                            if (!rts.Add(rt))
                            {
                                run_result.FragmentRetentionTimes.Remove(rt);
                            }
                        }
                    }

                    kvp.Value.RemoveAll(rr => rr.FragmentRetentionTimes.Count == 0); //Double defense against pair duplication -- same thing here -- if somehow a run result with a RT duplication still makes it in (somehow), it's removed here

                    foreach (var item in kvp.Value)
                    {
                        // Groups are handled in parallel and List<T> is not thread-safe.
                        lock (rrs)
                        {
                            rrs.Add(item);
                        }
                    }
                });
        }

        /// <summary>
        /// Checks the candidate precursors.
        /// </summary>
        /// <param name="w">The background worker used to report progress.</param>
        /// <param name="rrs">The list of results to check against.</param>
        /// <param name="ms1Selector">The ms1 selector.</param>
        /// <returns></returns>
        public virtual IEnumerable<RunResult> ValidateCandidatePrecursors(BackgroundWorker w, IRun run, List<RunResult> rrs, IList<double> msRTs, ElutionTimeSelector elutionTimeSelector, AccurateMassSelector ms1Selector, ISmoothing msSmoother, ISpectrumSelection msExtractor, ISpectralPeakDetection msPeakDetector, bool reportProgress = true)
        {
            // rrs must not be null, since Count is read first; an empty list is returned as it is,
            // and anything else goes to ValidateAndScoreCandidatePrecursorsWelvavelMethod.
            if (rrs.Count == 0)
            {
                return rrs;
            }

            return ValidateAndScoreCandidatePrecursorsWelvavelMethod(w, rrs, ms1Selector);
        }

        /// <summary>
        /// An iterator: nothing runs until the caller enumerates, and the first step sorts rrs in
        /// place through RTGrouper. Results are grouped by RT within half an elution width, each
        /// group is validated together, and only results that passed and are still Accepted are
        /// yielded.
        /// </summary>
        public IEnumerable<RunResult> ValidateCandidatePrecursorsSingleThread(Run run, List<RunResult> rrs, IList<double> msRTs, ElutionTimeSelector elutionTimeSelector, AccurateMassSelector ms1Selector, ISmoothing msSmoother, ISpectrumSelection msExtractor, ISpectralPeakDetection msPeakDetector)
        {
            if (rrs.Count == 0)
            {
                yield break;
            }

            double rtMatchTolerance = elutionTimeSelector.ElutionWidth / 2;

            foreach (var (rt, rrGroup) in RTGrouper(rrs, rtMatchTolerance))
            {
                var passed = ValidatePrecursorGroup(run, msRTs, elutionTimeSelector, ms1Selector, msSmoother, msExtractor, msPeakDetector, rrGroup);
                // ValidatePrecursorGroup returns an entry for every result in the group, so the
                // lookup cannot miss.
                foreach (var rr in rrGroup.Where(rr => passed[rr] && rr.DecisionStatus == RunResultDecisionStatus.Accepted))
                {
                    yield return rr;
                }
            }
        }

        /// <summary>
        /// Sorts rrs by RT in place, visibly to the caller, then chains results whose RT is within
        /// tolerance of the previous one. With tolerance 0.5, RTs 10.0, 10.4, 10.8 and 11.5 give
        /// (10.4, three results) and (11.5, one result); the tiny default groups only equal RTs.
        /// </summary>
        public IEnumerable<(double rt, List<RunResult> rrs)> RTGrouper(List<RunResult> rrs, double tolerance = .00000001)
        {
            if (rrs == null || rrs.Count == 0)
            {
                yield break;
            }

            rrs.Sort(Comparer<RunResult>.Create((a, b) => a.RT.CompareTo(b.RT)));
            var matches = new List<RunResult>();

            foreach (var rr in rrs)
            {
                // The first result of a group never closes it, since the gap is taken as 0 when
                // matches is empty.
                if ((matches.Any() ? Math.Abs(rr.RT - matches.Last().RT) : 0) > tolerance && matches.Any())
                {
                    yield return (matches.Average(x => x.RT), matches);
                    // A new list is made instead of clearing the old one, because the yielded list
                    // now belongs to the caller.
                    matches = new List<RunResult>();
                }

                matches.Add(rr);
            }

            if (matches.Any())
            {
                yield return (matches.Average(x => x.RT), matches);
            }
        }

        #endregion Run Result Validation


        #region RT Search Indices
        /// <summary>
        /// Creates the RT index for fast query operations.
        /// </summary>
        /// <param name="rrs">The run results used to create the index.</param>
        /// <returns>
        /// A HashIndex of the corresponding table.
        /// </returns>
        public HashMassIndex<RunResult> CreateRTIndex(List<RunResult> rrs)
        {
            if (rrs == null || rrs.Count == 0)
            {
                // Null or empty input gives an empty index with the same bin width.
                return new HashMassIndex<RunResult>(0.001);
            }

            // Each result is keyed by its first fragment retention time with bin width 0.001; a
            // result with no fragment times makes the [0] index throw.
            return new HashMassIndex<RunResult>(rrs.Select(rr => (rr.FragmentRetentionTimes[0], rr)), 0.001);
        }

        #endregion RT Search Indices

        #region Spectrum Extraction
        /// <summary>
        /// Gets the peaks of the full precursor spectrum nearest to the query retention time.
        /// </summary>
        /// <param name="tools">The precursor data tools.</param>
        /// <param name="sample">The sample to get the spectrum from.</param>
        /// <param name="msRts">The precursor retention times.</param>
        /// <param name="queryRT">The query retention time.</param>
        /// <returns></returns>      
        public static HashMassIndex<MSPeak> GetPrecursorSpectrumPeaksFullRange(PrecursorDataTools tools, ISample sample, IList<double> msRts, double queryRT)
        {
            // Reads the full MS1 spectrum near queryRT; an empty index is returned when no scan or
            // no peak is found.
            var (precursorRT, spec) = GetSinglePrecursorSpectrum(tools, sample, msRts, queryRT);
            if (precursorRT < 0)
            {
                return new HashMassIndex<MSPeak>(0.0001);
            }

            var ret = new HashMassIndex<MSPeak>(0.0001);
            var peaks = tools.PeakPicker.Execute(spec);
            
            if (peaks == null || !peaks.Any())
            {
                return ret;
            }

            foreach (var peak in peaks)
            {
                ret.Add(peak.MZ, peak);
            }

            return ret;
        }

        /// <summary>
        /// Gets the peaks of the precursor spectrum window around the given mass, nearest to the query retention time.
        /// </summary>
        /// <param name="tools">The precursor data tools.</param>
        /// <param name="sample">The sample to get the spectrum from.</param>
        /// <param name="mass">The expected mass.</param>
        /// <param name="msRts">The precursor retention times.</param>
        /// <param name="queryRT">The query retention time.</param>
        /// <returns></returns>
        public static HashMassIndex<MSPeak> GetPrecursorSpectrumPeaksInWindow(PrecursorDataTools tools, ISample sample, double mass, IList<double> msRts, double queryRT)
        {
            // Same as GetPrecursorSpectrumPeaksFullRange, except the spectrum is the extractor's
            // window around mass.
            var (precursorRT, spec) = GetPrecursorSpectrumWindow(tools, sample, mass, msRts, queryRT);
            if (precursorRT < 0)
            {
                return new HashMassIndex<MSPeak>(0.0001);
            }

            var ret = new HashMassIndex<MSPeak>(0.0001);
            var peaks = tools.PeakPicker.Execute(spec);

            if (peaks == null || !peaks.Any())
            {
                return ret;
            }

            foreach (var peak in peaks)
            {
                ret.Add(peak.MZ, peak);
            }

            return ret;
        }

        public static (double rt, IMassSpectrum spec) GetSinglePrecursorSpectrum(PrecursorDataTools tools, ISample sample, IList<double> msRts, double queryRT)
        {
            // Takes the scan found with PreviousLowerScanOrValueToLeft, else the one found with
            // NextHigherScanOrValueToRight; when neither exists it returns (-1, null), which
            // callers treat as not found.
            var rtIndex = msRts.BinarySearch(queryRT, NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
            if (rtIndex < 0)
            {
                rtIndex = msRts.BinarySearch(queryRT, NotFoundSearchOption.NextHigherScanOrValueToRight);
                if (rtIndex < 0)
                {
                    return (-1, null);
                }
            }

            var rt = msRts[rtIndex];
            IMassSpectrum spec;

            // Both branches read MS level 1 whatever PrecursorMSLevel is; only profile spectra are
            // smoothed, and only when a smoother is set.
            if (sample.GetSpectrumInfo(rt).IsCentroid)
            {
                spec = sample.GetSpectrum(rt, new DataExtractionSettings() { MSLevel = "1" });
            }
            else
            {
                spec = sample.GetSpectrum(rt, new DataExtractionSettings() { MSLevel = "1" });
                if (tools.Smoother != null)
                {
                    var smoothed = tools.Smoother.Execute(spec);
                    spec = new MassSpectrum(smoothed.XValues, smoothed.YValues, spec);
                }
            }
            return (rt, spec);
        }

        public static (double rt, IMassSpectrum spec) GetPrecursorSpectrumWindow(PrecursorDataTools tools, ISample sample,
            double mass, IList<double> msRts, double queryRT)
        {
            var rtIndex = msRts.BinarySearch(queryRT, NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
            if (rtIndex < 0)
            {
                rtIndex = msRts.BinarySearch(queryRT, NotFoundSearchOption.NextHigherScanOrValueToRight);
                if (rtIndex < 0)
                {
                    return (-1, null);
                }
            }

            var rt = msRts[rtIndex];
            IMassSpectrum spec;

            // The extractor reads the single scan at rt around mass; centroid data is used as
            // read, and profile data is smoothed when a smoother exists.
            if (sample.GetSpectrumInfo(rt).IsCentroid)
            {
                spec = tools.Extractor.Execute(sample, rt, rt, mass, 0, 0);
            }
            else
            {
                spec = tools.Extractor.Execute(sample, rt, rt, mass, 0, 0);
                if (tools.Smoother != null)
                {
                    var smoothed = tools.Smoother.Execute(spec);
                    spec = new MassSpectrum(smoothed.XValues, smoothed.YValues, spec);
                }
            }

            return (rt, spec);
        }

        private static (double rt, IMassSpectrum spec) GetSingleSpectrum(PrecursorDataTools tools, ISample sample, double mass, IList<double> msRts, int rtIndex)
        {
            // Unlike the public variants it does no search, so rtIndex must already be a valid
            // index into msRts.
            var rt = msRts[rtIndex];
            IMassSpectrum spec;

            if (sample.GetSpectrumInfo(rt).IsCentroid)
            {
                spec = tools.Extractor.Execute(sample, rt, rt, mass, 0, 0);
            }
            else
            {
                spec = tools.Extractor.Execute(sample, rt, rt, mass, 0, 0);
                if (tools.Smoother != null)
                {
                    var smoothed = tools.Smoother.Execute(spec);
                    spec = new MassSpectrum(smoothed.XValues, smoothed.YValues, spec);
                }
            }

            return (rt, spec);
        }

        /// <summary>
        /// Indexes every peak of every precursor scan by (retention time, m/z).
        /// </summary>
        private NDIndex<MSPeak> BuildMS1Index(IRun run, ISmoothing msSmoother, ISpectralPeakDetection msPeakDetector)
        {
            var msRTs = run.Source.GetRetentionTimes(new DataExtractionSettings() { MSLevel = PrecursorMSLevel });

            double totalSpacing = 0;
            for (int i = 1; i < msRTs.Count; i++)
            {
                totalSpacing += msRTs[i] - msRTs[i - 1];
            }

            // The RT bin width is half the summed spacing divided by the scan count: scans at
            // 10.0, 10.5, 11.0 and 11.5 give 1.5 / 4 / 2 = 0.1875. With no scans the division is 0
            // / 0 and gives NaN.
            double rtTolerance = 0.5 * totalSpacing / msRTs.Count;
            var index = new NDIndex<MSPeak>(new[] { rtTolerance, 0.001 });

            Parallel.ForEach(msRTs, GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                // Spectra are read with null extraction settings and processed in parallel, each
                // peak going into the shared index.
                var spec = run.Source.GetSpectrum(rt, null);
                if (msSmoother != null)
                {
                    var smoothed = msSmoother.Execute(spec);
                    spec = new MassSpectrum(smoothed.XValues, smoothed.YValues, spec);
                }

                foreach (var peak in msPeakDetector.Execute(spec))
                {
                    index.Add(new[] { rt, peak.MZ }, peak);
                }
            });

            return index;
        }
        #endregion Spectrum Extraction

        #region Precursor Validation
        /// <summary>
        /// Sets the valid precursor mass data to the inputted run results.
        /// </summary>
        /// <param name="run">The run.</param>
        /// <param name="msRTs">The precursor retention times.</param>
        /// <param name="elutionTimeSelector">The elution time selector.</param>
        /// <param name="ms1Selector">The accurate mass selector for MS1</param>
        /// <param name="msSmoother">The spectrum smoothing function.</param>
        /// <param name="msExtractor">The spectrum extraction function.</param>
        /// <param name="msPeakDetector">The spectrum peak detection function.</param>
        /// <param name="group">The run results to validate.</param>
        public Dictionary<RunResult, bool> ValidatePrecursorGroup(IRun run, IList<double> msRTs,
            ElutionTimeSelector elutionTimeSelector, AccurateMassSelector ms1Selector, ISmoothing msSmoother,
                ISpectrumSelection msExtractor, ISpectralPeakDetection msPeakDetector, IEnumerable<RunResult> group)
        {
            // Returns a pass flag for every result in the group, all starting at true.
            var ret = new Dictionary<RunResult, bool>();
            var rrs = group.ToList();
            if (!rrs.Any())
            {
                return ret;
            }

            foreach (var rr in rrs)
            {
                ret[rr] = true;
            }

            var startRT = rrs.Min(x => x.StartRT);
            var endRT = rrs.Max(x => x.EndRT);
            // Short spans are widened: with width 1.0, 20.0 to 20.6 is shorter than 1.0 and
            // becomes 19.67 to 20.93. The widened bounds are also used for the fallback extraction
            // below.
            if (endRT - startRT < elutionTimeSelector.ElutionWidth)
            {
                startRT = startRT - (.33 * elutionTimeSelector.ElutionWidth);
                endRT = endRT + (.33 * elutionTimeSelector.ElutionWidth);
            }
            // Precursor scans are searched a further half width on each side, 19.17 to 21.43 in
            // the example; if none fall inside, every result fails.
            var nearMatchingMS2s = msRTs.GetRange(startRT - (.5 * elutionTimeSelector.ElutionWidth), endRT + (.5 * elutionTimeSelector.ElutionWidth)).ToList();
            if (!nearMatchingMS2s.Any())
            {
                foreach (var rr in rrs)
                {
                    ret[rr] = false;
                }
                return ret;
            }

            // Built from the parameters, so this method does not depend on MSTools or
            // ElutionTimeSelector being set on the instance.
            var tools = new PrecursorDataTools { TimeSelector = elutionTimeSelector, Extractor = msExtractor, Smoother = msSmoother, PeakPicker = msPeakDetector, MassSelector = ms1Selector };

            //Errors were propagated here -- dumb way to do this, but creating hash with hetero mass tolerances was much easier to propagate mistakes
            foreach (var zppGroup in rrs.GroupBy(rr => Math.Round(rr.LinkedPeptide.MonoIsotopicMass)))
            {
                //Found range -- now go down the result group by charge and peptide
                var left = new List<RunResult>();

                // Results are grouped by rounded mass, then exact mass, then charge; each (mass,
                // charge) set is fitted once through its first result and the outcome copied to
                // the rest. Math.Round rounds halves to even, so 800.5 and 801.5 go to 800 and
                // 802.
                foreach (var pG in zppGroup.GroupBy(x => x.LinkedPeptide.MonoIsotopicMass))
                {
                    //Grab the hits only once per mass
                    foreach (var zppG in pG.GroupBy(x => x.Charge))
                    {
                        //Get our hits for our specific precursor
                        var rrOfInterest = zppG.First();
                        // The fit may use any fragment time of any result in the set.
                        var matchedRtRequests = zppG.SelectMany(x => x.FragmentRetentionTimes).Distinct().ToList();

                        // cacheData and requireMIP are both false, so a weak highest-peak match
                        // alone can pass.
                        bool pass = FindBestMS2PrecursorFeature(tools, rrOfInterest, rrOfInterest.LinkedPeptide.MonoIsotopicMass, false, msRTs, matchedRtRequests, false);
                        
                        foreach (var temp in zppG)
                        {
                            if (!pass)
                            {
                                left.Add(temp);
                            }
                            else
                            {
                                // Copying the first result's fit keeps every result of one (mass,
                                // charge) consistent.
                                temp.LinkedPeptide.TheoreticalIsotopicProfile = rrOfInterest.LinkedPeptide.TheoreticalIsotopicProfile;
                                temp.ParentIsotopicProfile = rrOfInterest.ParentIsotopicProfile;
                                temp.PrecursorValidationScores = rrOfInterest.PrecursorValidationScores;
                                temp.MonoisotopicPeakObservedPPM = rrOfInterest.MonoisotopicPeakObservedPPM;
                                temp.HighestPeakObservedPPM = rrOfInterest.HighestPeakObservedPPM;
                                temp.PossiblyBadMIP = rrOfInterest.PossiblyBadMIP;
                                temp.PrecursorScore = rrOfInterest.PrecursorScore;
                            }
                        }
                    }
                }

                //If one or more section(s) has failed
                if (left.Any())
                {
                    //Get the actual spectrum for this mass group -- it might be fast to cache this somehow in both fwd and rev search passes 
                    //Flaw here -- the tolerances are no longer valid -- they are being assessed after the merge between the two networks -- no good
                    var massSpecDynamic = tools.Extractor.Execute(run.Source, startRT, endRT, zppGroup.Key); //Note -- I'm not sure if we're applying our negative range properly for profile mode searches or if we're even able to -- there is no isolation window here, so there's really not much point in doing otherwise
                    // Fallback for failed sets: one spectrum over the whole widened time span,
                    // centred on the rounded mass; an empty capture fails every leftover result.
                    if (!massSpecDynamic.YValues.Any()) //Empty capture
                    {
                        foreach (var rr in left)
                        {
                            ret[rr] = false;
                        }

                        continue;
                    }

                    // Smoothing is applied here without the centroid check used by the single-scan
                    // paths.
                    if (tools.Smoother != null)
                    {
                        var smoothed = tools.Smoother.Execute(massSpecDynamic);
                        massSpecDynamic = new MassSpectrum(smoothed.XValues, smoothed.YValues, massSpecDynamic);
                    }

                    var (massSpecIndex, validSpec) = PickPrecursorSpectrumPeaks(tools, massSpecDynamic);

                    if (!validSpec)
                    {
                        foreach (var rr in left)
                        {
                            ret[rr] = false;
                        }

                        continue;
                    }

                    foreach (var pG in left.GroupBy(x => x.LinkedPeptide.MonoIsotopicMass))
                    {
                        foreach (var zppG in pG.GroupBy(x => x.Charge))
                        {
                            //Get our hits for our specific precursor
                            var rrOfInterest = zppG.First();

                            //Find precursor
                            bool pass = FitPrecursor(rrOfInterest, tools, massSpecIndex);

                            //Attempt to recover low-scoring matches that still seem reasonable
                            if (!pass)
                            {
                                // Second chance: enough contiguous high isotopes pass the result
                                // with PossiblyBadMIP set, and its profile starts with a
                                // zero-intensity placeholder at the monoisotopic mass.
                                var (validPro, profile) = WeaklyValidateHighestPeaks(rrOfInterest, tools, massSpecIndex);
                                if (validPro)
                                {
                                    rrOfInterest.ParentIsotopicProfile = new IsotopicProfile(rrOfInterest.LinkedPeptide.MonoIsotopicMass, rrOfInterest.Charge, profile);
                                    rrOfInterest.PossiblyBadMIP = true;
                                    pass = validPro;
                                }
                            }

                            foreach (var temp in zppG)
                            {
                                if (!pass)
                                {
                                    // Only failures are written, since every result started as
                                    // passing.
                                    ret[temp] = false;
                                }
                                else
                                {
                                    temp.LinkedPeptide.TheoreticalIsotopicProfile = rrOfInterest.LinkedPeptide.TheoreticalIsotopicProfile;
                                    temp.ParentIsotopicProfile = rrOfInterest.ParentIsotopicProfile;
                                    temp.PrecursorValidationScores = rrOfInterest.PrecursorValidationScores;
                                    temp.MonoisotopicPeakObservedPPM = rrOfInterest.MonoisotopicPeakObservedPPM;
                                    temp.HighestPeakObservedPPM = rrOfInterest.HighestPeakObservedPPM;
                                    temp.PossiblyBadMIP = rrOfInterest.PossiblyBadMIP;
                                    temp.PrecursorScore = rrOfInterest.PrecursorScore;
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Needs at least one theoretical isotope more intense than the first peak. It picks
        /// matching observed peaks, keeps the leading run spaced one isotope apart, and passes when
        /// that run has at least MaxRealIsotopes peaks or more than 0.66 of the count. With three
        /// such isotopes and MaxRealIsotopes 4, two contiguous peaks pass, since 2 &gt; 1.98.
        /// rr.LinkedPeptide.TheoreticalIsotopicProfile must already hold a profile.
        /// </summary>
        private (bool valid, List<MSPeak> profile) WeaklyValidateHighestPeaks(RunResult rr,
            PrecursorDataTools tools, HashMassIndex<MSPeak> specPeaks)
        {
            // Holds a count of isotopes, not an intensity.
            var highestPossibleIntensity = rr.LinkedPeptide.TheoreticalIsotopicProfile.Peaks.Where(p => p.Intensity > rr.LinkedPeptide.TheoreticalIsotopicProfile[0].Intensity).OrderByDescending(p => p.Intensity).Count();
            if (highestPossibleIntensity > 0)
            {
                // The tolerance is widened by BiggerMassToleranceModififer above BigMassThreshold.
                var highPeaks = PickHighestPeaksExcludingMIP(tools, specPeaks, rr.LinkedPeptide.TheoreticalIsotopicProfile, PeptideUtility.GetUnchargedMass(rr.LinkedPeptide.MonoIsotopicMass, rr.Charge) > BigMassThreshold ? BiggerMassToleranceModififer : 1); //Allow for some leeway here maybe

                // Peaks are in m/z order. The first must lie one isotope spacing (d / charge)
                // above the monoisotopic m/z and each next one a spacing above its predecessor,
                // within twice the one-sided tolerance; the run stops at the first that does not.
                highPeaks = highPeaks.TakeWhile((x, i) => Math.Abs(Math.Abs(x.MZ - (i > 0 ? highPeaks[i - 1].MZ : rr.LinkedPeptide.MonoIsotopicMass)) - (IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / rr.Charge)) < 2 * tools.MassSelector.GetMZToleranceForMassOneSide(x.MZ)).ToList(); //Don't count sequential picks if bleed-over occurs past the highest peaks
                if (highPeaks.Count >= MaxRealIsotopes || highPeaks.Count > 0.66 * highestPossibleIntensity)
                {
                    // Prepends a zero-intensity placeholder at the monoisotopic m/z so the
                    // returned profile starts there.
                    highPeaks.Insert(0, new MSPeak(rr.LinkedPeptide.MonoIsotopicMass, 0, 0, 0, 0));
                    return (true, highPeaks);
                }
            }

            return (false, []);
        }

        /// <summary>
        /// ONLY use for checking precursors from linked ions. Checks that the precursor peaks matches the theoretical ratios of the precursor.
        /// </summary>
        /// <param name="rr">The container for the peptide sequence.</param>
        /// <param name="msPeaks">The indexed precursor peaks.</param>
        /// <param name="ms1Selector">The accurate mass selector for MS1.</param>
        /// <returns></returns>
        public bool ValidatePrecursor(RunResult rr, HashMassIndex<(double, double)> msPeaks, AccurateMassSelector ms1Selector)
        {
            // Returns false for a null or empty index; entries are (m/z, intensity) pairs.
            if (msPeaks == null || !msPeaks.Any())
            {
                return false;
            }

            //Find the range and populate the different lists
            double massTolerance = ms1Selector.GetMZToleranceForMassOneSide(rr.LinkedPeptide.MonoIsotopicMass);
            // Above BigMassThreshold the monoisotopic tolerance is multiplied by
            // BiggerMassToleranceModififer.
            if (PeptideUtility.GetUnchargedMass(rr.LinkedPeptide.MonoIsotopicMass, rr.LinkedPeptide.Charge) >
                BigMassThreshold)
            {
                massTolerance = ms1Selector.GetMZToleranceForMassOneSide(rr.LinkedPeptide.MonoIsotopicMass) *
                                BiggerMassToleranceModififer;
            }

            double key = rr.LinkedPeptide.MonoIsotopicMass - massTolerance;
            double val = rr.LinkedPeptide.MonoIsotopicMass + massTolerance;

            // The range query is followed by an exact distance filter that keeps peaks strictly
            // within tolerance.
            var peaks = msPeaks.GetRange(key, val).Where(t => Math.Abs(t.Item1 - rr.LinkedPeptide.MonoIsotopicMass) < massTolerance).ToList();
            if (!peaks.Any())
            {
                return false;
            }

            //Check monoisotopic peak existance
            //Find the distances
            var closestPeakMz =
                peaks.Min(i => Math.Abs(i.Item1 - rr.LinkedPeptide.MonoIsotopicMass));
            // Takes the peak nearest the expected monoisotopic m/z, which must have positive
            // intensity. Its error is stored as absolute ppm: 800.004 observed against 800.000
            // gives 5 ppm.
            var monoIsotopeEntry = peaks.FirstOrDefault(item =>
                Math.Abs(Math.Abs(item.Item1 - rr.LinkedPeptide.MonoIsotopicMass) - closestPeakMz) < 1e-8);
            if (monoIsotopeEntry.Item2 > 0)
            {
                rr.MonoisotopicPeakObservedPPM = Math.Abs(((monoIsotopeEntry.Item1 -
                    rr.LinkedPeptide.MonoIsotopicMass) /
                    rr.LinkedPeptide.MonoIsotopicMass) * 1000000);
            }
            else
            {
                return false;
            }

            //No longer trusting the nisotope assignment here, so we're going to try and find it from our expected peaks
            double highest = rr.LinkedPeptide.TheoreticalIsotopicProfile.Peaks.Max(item => item.Intensity);
            // The observed monoisotopic offset is added to every theoretical isotope, so a +0.004
            // shift at the first peak moves all later targets by +0.004.
            double monoPeakOffset =
                monoIsotopeEntry.Item1 - rr.LinkedPeptide.MonoIsotopicMass; //Used to align observed bins with theoretic bins (i.e. A[i]=B[i])
            // Starts as the observed monoisotopic intensity and afterwards holds the previous
            // theoretical isotope's intensity; each match must exceed 5% of it.
            double lastPeakIntensity = monoIsotopeEntry.Item2;
            var peakMZtolerance = massTolerance;
            //Check to see if a back to back set of peaks exist. If not, the precursor is not valid
            foreach (var peak in rr.LinkedPeptide.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(RelativeIntensityThreshold))
            {
                if (Math.Abs(peak.MZ - rr.LinkedPeptide.MonoIsotopicMass) < 1e-8)
                {
                    continue;
                }

                double correctedPeakMz = peak.MZ + monoPeakOffset;
                // Later isotopes use half the one-sided tolerance at their corrected m/z.
                peakMZtolerance = ms1Selector.GetMZToleranceForMassOneSide(correctedPeakMz) / 2;
                key = correctedPeakMz - peakMZtolerance;
                val = correctedPeakMz + peakMZtolerance;
                var matchedPeaks = msPeaks.GetRange(key, val).Where(p =>
                    p.Item2 > .05 * lastPeakIntensity && Math.Abs(p.Item1 - correctedPeakMz) < peakMZtolerance).ToList();
                // A missing isotope above the percent cutoff fails the whole precursor.
                if (!matchedPeaks.Any())
                {
                    return false;
                }

                lastPeakIntensity = peak.Intensity;

                // For the most intense theoretical isotope, the nearest match's absolute ppm error
                // against the uncorrected theoretical m/z is stored; a non-positive intensity
                // fails.
                if (Math.Abs(peak.Intensity - highest) < 1e-8)
                {
                    var minDistHighestPeak = matchedPeaks.Min(item => Math.Abs(item.Item1 - peak.MZ));
                    var highestPeakMatch = matchedPeaks.FirstOrDefault(item =>
                        Math.Abs(Math.Abs(item.Item1 - peak.MZ) - minDistHighestPeak) < 1e-8);
                    if (highestPeakMatch.Item2 > 0)
                    {
                        rr.HighestPeakObservedPPM = Math.Abs(((highestPeakMatch.Item1 - peak.MZ) / peak.MZ) * 1000000);
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        #endregion Precursor Validation

        #region Helpers

        protected IEnumerable<KeyValuePair<CrossLinkPeptide, IList<double>>> RemoveMany(
            ConcurrentBag<Dictionary<CrossLinkPeptide, IList<double>>> maps)
        {
            // Drains the bag map by map and removes each key just before it is yielded, so entries
            // are released as the caller goes; stopping the enumeration early leaves the rest in
            // place.
            while (maps.TryTake(out var map))
            {
                var keys = map.Keys.ToList();
                foreach (var key in keys)
                {
                    var value = map[key];
                    map.Remove(key);
                    yield return new KeyValuePair<CrossLinkPeptide, IList<double>>(key, value);
                }
            }
        }

        internal IEnumerable<KeyValuePair<CrossLinkPeptide, IList<double>>> RemoveMany(
            IList<IDictionary<CrossLinkPeptide, IList<double>>> maps)
        {
            // Works from the last map to the first; a map is removed from the list only after all
            // its keys were yielded.
            while (maps.Count > 0)
            {
                var map = maps[maps.Count - 1];
                var keys = map.Keys.ToList();
                foreach (var key in keys)
                {
                    var value = map[key];
                    map.Remove(key);
                    yield return new KeyValuePair<CrossLinkPeptide, IList<double>>(key, value);
                }

                maps.RemoveAt(maps.Count - 1);
            }
        }

        /// <summary>
        /// Calls to this compile only in DEBUG builds of the caller. It reads a ground-truth CSV
        /// with a header and a Sequence column, then for each RT ranks candidates by ascending
        /// second value and records the rank of the first whose sequence is in the truth set.
        /// </summary>
        [Conditional("DEBUG")]
        public void BenchmarkRtMap(IDictionary<double, List<(Peptide peptide, double end)>> rtMap)
        {
            string groundTruthPath = Properties.Settings.Default.GroundTruthTablePath;
            if (!File.Exists(groundTruthPath))
            {
                return;
            }

            var truthSequences = new HashSet<string>();
            using (var reader = new StreamReader(groundTruthPath))
            {
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = ",",
                    HasHeaderRecord = true
                };
                using (var csv = new CsvReader(reader, config))
                {
                    foreach (dynamic record in csv.GetRecords<dynamic>().ToList())
                    {
                        truthSequences.Add(record.Sequence);
                    }
                }
            }

            var ranks = new Dictionary<double, int>();
            foreach (var kvp in rtMap)
            {
                int rank = 0;
                // Rank 1 is the candidate with the lowest value.
                foreach (var candidate in kvp.Value.OrderBy(tup => tup.end))
                {
                    rank++;
                    if (truthSequences.Contains(candidate.peptide.Sequence))
                    {
                        ranks.Add(kvp.Key, rank);
                        break;
                    }
                }
            }

            if (ranks.Any())
            {
                var averageRank = ranks.Values.Average();
            }
        }

        /// <summary>
        /// Calls the Poisson feature fitting algorithm on spectra that have elution times near the RunResult FragmentRetentionTimes properties containing RTs for MS2 spectra.
        /// </summary>
        /// <param name="tools">The precursor data tools.</param>
        /// <param name="rr">The run result.</param>
        /// <param name="mass">The precursor mass.</param>
        /// <param name="cacheData">if set to <c>true</c> [cache data].</param>
        /// <param name="msRts">The precursor retention times.</param>
        /// <param name="ms2RTs">The product retention times to check.</param>
        /// <param name="requireMIP">if set to <c>true</c>, a fitted monoisotopic peak is required.</param>
        public bool FindBestMS2PrecursorFeature(PrecursorDataTools tools, RunResult rr, double mass, bool cacheData, IList<double> msRts, IList<double> ms2RTs, bool requireMIP = true)
        {
            // Tries every fragment time: finds the precursor scan to its left, extracts around
            // mass, picks peaks and fits the envelope. The fields FitPrecursor writes on rr are
            // saved each time, because the next fit overwrites them, and the highest-scoring set
            // is restored at the end.
            var weakHolder = new List<(double, List<MSPeak>)>();
            var normalHolder = new List<(double score, double fragmentRt, IMassSpectrum spec, IsotopicProfile profile, IsotopicFeatureScores scores, IsotopicProfile theoretic, bool badMIP, double monoPPM, double highestPPM)>();
            
            foreach (double queryRt in ms2RTs)
            {
                var msRTIndex = msRts.BinarySearch(queryRt, NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
                if (msRTIndex < 0)
                {
                    continue;
                }

                var (rt, massSpec) = GetSingleSpectrum(tools, rr.Run.Source, mass, msRts, msRTIndex);
                // A scan with no spectrum or no positive intensity is skipped.
                if (massSpec == null || rt < 0 || massSpec.YValues == null || !massSpec.YValues.Any(x => x > 0))
                {
                    continue;
                }

                var (massSpecIndex, validSpec) = PickPrecursorSpectrumPeaks(tools, massSpec);
                if (!validSpec)
                {
                    continue;
                }

                if(FitPrecursor(rr, tools, massSpecIndex))
                {
                    normalHolder.Add((rr.PrecursorScore, queryRt, massSpec, rr.ParentIsotopicProfile, rr.PrecursorValidationScores,
                        rr.LinkedPeptide.TheoreticalIsotopicProfile, rr.PossiblyBadMIP, rr.MonoisotopicPeakObservedPPM, rr.HighestPeakObservedPPM));
                    weakHolder.Add((queryRt, rr.ParentIsotopicProfile.Peaks.ToList()));
                }
                else if (!requireMIP)
                {
                    // Used only when requireMIP is false and the full fit failed for this time.
                    var (validPro, profile) = WeaklyValidateHighestPeaks(rr, tools, massSpecIndex);
                    if (validPro)
                    {
                        weakHolder.Add((queryRt, profile));
                    }
                }
            }

            // With requireMIP, only full envelope fits count.
            if (requireMIP && !normalHolder.Any())
            {
                return false;
            }

            if (!normalHolder.Any() && !weakHolder.Any())
            {
                return false;
            }

            // Weak-only success records the smallest precursor ppm over those fragment scans and
            // flags PossiblyBadMIP; the profile fields are not taken from a weak fit.
            if (!normalHolder.Any())
            {
                rr.PrecursorPeakObservedPPM = weakHolder.Min(t =>
                    CrossLinkPeptideSearch.DefaultProcessor.PrecursorPPM(rr, rr.Run.Source.GetSpectrumInfo(t.Item1)));

                rr.PossiblyBadMIP = true;
                return true;
            }

            // OrderByDescending is stable, so among equal scores the earliest fragment time wins.
            var best = normalHolder.OrderByDescending(x => x.score).First();
            rr.PrecursorScore = best.score;
            rr.ParentIsotopicProfile = best.profile;
            rr.PrecursorValidationScores = best.scores;
            rr.LinkedPeptide.TheoreticalIsotopicProfile = best.theoretic;
            rr.PossiblyBadMIP = best.badMIP;
            rr.MonoisotopicPeakObservedPPM = best.monoPPM;
            rr.HighestPeakObservedPPM = best.highestPPM;
            
            // The precursor ppm comes from the winning fragment scan only, replacing the value
            // FitPrecursor computed over all fragment times.
            rr.PrecursorPeakObservedPPM = CrossLinkPeptideSearch.DefaultProcessor.PrecursorPPM(rr, rr.Run.Source.GetSpectrumInfo(best.fragmentRt));
            if (cacheData)
            {
                rr.CachedParentSpectrum = best.spec;
            }

            // Returns false if the chosen profile is null or empty.
            return rr.ParentIsotopicProfile != null && !rr.ParentIsotopicProfile.IsEmpty;
        }

        /// <summary>
        /// Checks to see if there is a viable m/z peak in the precursor spectrum for the given theoretical mass for 
        /// the specific peptide.
        /// </summary>
        /// <param name="rrOfInterest">The run result primary key for precursor establishment.</param>
        /// <param name="tools">The precursor data tools.</param>
        /// <param name="spec">The precursor spectrum.</param>
        /// <returns></returns>
        public bool FitPrecursor(RunResult rrOfInterest, PrecursorDataTools tools, IMassSpectrum spec = null)
        {
            // spec must not be null, because PickPrecursorSpectrumPeaks reads its YValues first.
            var (massSpecIndex, validSpec) = PickPrecursorSpectrumPeaks(tools, spec);
            if (!validSpec)
            {
                return false;
            }

            return FitPrecursor(rrOfInterest, tools, massSpecIndex);
        }

        public bool FitPrecursor(RunResult rrOfInterest, PrecursorDataTools tools, HashMassIndex<MSPeak> peaks)
        {
            //We use this variant to account for the possibility that spectral gaps exist in the isolation window. Most likely due to auto-isolation windows.
            var (match, obsProfile, expProfile) = FitIsotopicEnvelope(tools, peaks, rrOfInterest.LinkedPeptide.MonoIsotopicMass, rrOfInterest.Charge);

            // With no observed envelope, rr is left unchanged and the method returns false.
            if (obsProfile == null || !obsProfile.Any())
            {
                return false;
            }

            rrOfInterest.LinkedPeptide.TheoreticalIsotopicProfile = expProfile;
            rrOfInterest.ParentIsotopicProfile = obsProfile;
            rrOfInterest.PrecursorValidationScores = match;
            rrOfInterest.PossiblyBadMIP = match.QuestionableMIP;
            // Signed ppm: 800.0040 observed against 800.0000 expected gives +5; the highest-peak
            // error is computed the same way.
            rrOfInterest.MonoisotopicPeakObservedPPM =
                (obsProfile.MonoIsotopicMZ - expProfile.MonoIsotopicMZ) / expProfile.MonoIsotopicMZ * 1e6;
            rrOfInterest.HighestPeakObservedPPM =
                (obsProfile.HighestPeak.MZ - expProfile.HighestPeak.MZ) / expProfile.HighestPeak.MZ * 1e6;

            // The smallest precursor ppm over all fragment scans of the result, each read from its
            // spectrum info in the source.
            rrOfInterest.PrecursorPeakObservedPPM =
                rrOfInterest.FragmentRetentionTimes.Min(rt => CrossLinkPeptideSearch.DefaultProcessor.PrecursorPPM(rrOfInterest, rrOfInterest.Run.Source.GetSpectrumInfo(rt))); //Expensive -- caching?

            // An error beyond the mass selector's tolerance marks the monoisotopic pick as
            // doubtful.
            if (Math.Abs(rrOfInterest.PrecursorPeakObservedPPM) > tools.MassSelector.MassTolerance)
            {
                rrOfInterest.PossiblyBadMIP = true;
            }

            // The score is the mean of Cosine, KS, Pearson, OERatio and +1 or -1 for the
            // monoisotopic flag: values 0.9, 0.8, 0.85 and 1.0 give 0.91 with a good MIP and 0.51
            // with a doubtful one.
            rrOfInterest.PrecursorScore = rrOfInterest.PrecursorValidationScores.Cosine + rrOfInterest.PrecursorValidationScores.KS +
                                         rrOfInterest.PrecursorValidationScores.Pearson + rrOfInterest.PrecursorValidationScores.OERatio + (rrOfInterest.PossiblyBadMIP ? -1 : 1);
            rrOfInterest.PrecursorScore /= 5;
            return true;
        }

        private (HashMassIndex<MSPeak> peaks, bool valid) PickPrecursorSpectrumPeaks(PrecursorDataTools tools,
            IMassSpectrum spec)
        {
            // A spectrum with no values or only non-positive ones gives an empty index and false.
            if (!spec.YValues.Any(x => x > 0))
            {
                return (new HashMassIndex<MSPeak>(0.0001), false);
            }

            IEnumerable<(double, MSPeak)> peakTuples;
            // Profile spectra go through the peak picker; for centroid spectra each point becomes
            // a peak with its intensity and its other fields set to 0.
            if (!spec.IsCentroid)
            {
                var peaks = tools.PeakPicker.Execute(spec).Select(p => (p.MZ, p));
                peakTuples = peaks;
            }
            else
            {
                var peaks = spec.XValues.Select((x, i) => (x, new MSPeak(x, spec.YValues[i], 0, 0, 0)));
                peakTuples = peaks;
            }

            // Only peaks strictly above RawIntensityThreshold are indexed: with 1000, centroid
            // points of 500, 1200 and 3000 leave two peaks. An index with no bins is invalid.
            var peakIdx = new HashMassIndex<MSPeak>(peakTuples.Where(t => t.Item2.Intensity > RawIntensityThreshold), 0.0001);
            var valid = peakIdx.BinCount != 0;
            return (peakIdx, valid);
        }
        #endregion Helpers

        #region Precursor Validation Helpers

        /// <summary>
        /// Gets the peak within tolerance that is closest to the given m/z.
        /// </summary>
        /// <param name="mz">The m/z.</param>
        /// <param name="mzTolerance">The m/z tolerance.</param>
        /// <param name="peakIdx">Indexed peaks.</param>
        /// <returns></returns>
        public MSPeak GetBestMsPeakForMass(double mz, double mzTolerance, HashMassIndex<MSPeak> peakIdx)
        {
            // Queries twice the tolerance, then keeps peaks strictly within it and returns the
            // nearest, or null. For m/z 800 and tolerance 0.01, peaks at 800.004 and 799.995 give
            // 800.004.
            var idealAccessionOnly = peakIdx.GetRange(mz - (2 * mzTolerance), mz + (2 * mzTolerance)).Where(item => Math.Abs(item.MZ - mz) < mzTolerance)
                .OrderBy(item => Math.Abs(item.MZ - mz)).FirstOrDefault();
            return idealAccessionOnly;
        }

        /// <summary>
        /// Gets the best for mass by highest intensity.
        /// </summary>
        /// <param name="mz">The m/z.</param>
        /// <param name="mzTolerance">The m/z tolerance.</param>
        /// <param name="peakIdx">Indexed peaks.</param>
        /// <returns></returns>
        public MSPeak GetBestMsPeakForMassByIntensity(double mz, double mzTolerance, HashMassIndex<MSPeak> peakIdx)
        {
            // Same window and filter as GetBestMsPeakForMass, but the most intense peak wins.
            var idealAccessionOnly = peakIdx.GetRange(mz - (2 * mzTolerance), mz + (2 * mzTolerance))
                .Where(item => Math.Abs(item.MZ - mz) < mzTolerance).OrderByDescending(item => item.Intensity)
                .FirstOrDefault();
            return idealAccessionOnly;
        }

        /// <summary>
        /// Picks the highest peaks by isotope: skipping MIP.
        /// </summary>
        /// <param name="tools">The data tools whose mass selector is used for tolerance queries on a per-mass basis.</param>
        /// <param name="peakIdx">Indexed peaks to use in search.</param>
        /// <param name="theoretic">The theoretical profile to use as a template to match on.</param>
        /// <param name="toleranceModifier">The multiplier applied to the mass tolerance.</param>
        /// <returns></returns>
        public List<MSPeak> PickHighestPeaksExcludingMIP(MSDataTools tools, HashMassIndex<MSPeak> peakIdx, IsotopicProfile theoretic, double toleranceModifier)
        {
            // Matches theoretical isotopes more intense than the first, from most intense down,
            // stopping at the first with no observed peak, then returns the matches in m/z order.
            // The first theoretical peak itself is never matched.
            var theorHighestToLowest = theoretic.Peaks.Where(p => p.Intensity > theoretic[0].Intensity).OrderByDescending(p => p.Intensity).ToList(); //Skip MIP
            if (!theorHighestToLowest.Any())
            {
                return new List<MSPeak>();
            }

            var obsHighPeaks = new List<MSPeak>();
            // mzCorrection stays 0 in this method, so every target is the theoretical m/z itself.
            double mzCorrection = 0;
            for (int ti = 0; ti < theorHighestToLowest.Count; ti++)
            {
                var t = theorHighestToLowest[ti];
                double mzTolerance = (tools.MassSelector.GetMZToleranceForMassOneSide(t.MZ)) * toleranceModifier;

                double mz = t.MZ + mzCorrection;
                var obsPeak = GetBestMsPeakForMass(mz, mzTolerance, peakIdx);
                if (ti == 0 && obsPeak == null)
                {
                    //Special case for MIP miss (exterior buffer on isolation window not big enough to capture COMPLETE MIP back)
                    obsPeak = GetBestMsPeakForMassByIntensity(mz, mzTolerance, peakIdx);
                }

                if (obsPeak == null)
                {
                    // A miss stops the search, and weaker isotopes after it are not tried.
                    break;
                }

                obsHighPeaks.Add(obsPeak);
            }

            obsHighPeaks.Sort(PeakMZComparer);

            return obsHighPeaks;
        }

        public (IsotopicProfile experimentalProfile, double mzCorrection) FitFeature(MSDataTools tools, HashMassIndex<MSPeak> peakIdx, IsotopicProfile expectedIsotopicProfile)
        {
            // Above BigMassThreshold every tolerance in the fit is multiplied by
            // BiggerMassToleranceModififer.
            double multiplier = 1.0;
            if (PeptideUtility.GetUnchargedMass(
                     expectedIsotopicProfile.MonoIsotopicMZ,
                     expectedIsotopicProfile.Charge) >
                 BigMassThreshold)
            {
                multiplier = BiggerMassToleranceModififer;
            }

            // Targets are the theoretical isotopes above the percent cutoff, at most
            // MaxRealIsotopes of them, in the order the profile returns them.
            var theorCopy = expectedIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(RelativeIntensityThreshold).Take(MaxRealIsotopes).ToList();

            var obsHighPeaks = new List<MSPeak>();
            double mzCorrection = 0;
            for (int ti = 0; ti < theorCopy.Count; ti++)
            {
                var t = theorCopy[ti];
                double mzTolerance = (tools.MassSelector.GetMZToleranceForMassOneSide(t.MZ)) * multiplier;

                // After the first match, later targets are shifted by that peak's offset from the
                // expected monoisotopic m/z: 800.003 observed against 800.000 moves a target at
                // 800.500 to 800.503.
                double mz = t.MZ + mzCorrection;
                var obsPeak = GetBestMsPeakForMass(mz, mzTolerance, peakIdx);

                if (ti == 0 && obsPeak == null)
                {
                    //Special case for MIP miss (exterior buffer on isolation window not big enough to capture COMPLETE MIP back)
                    obsPeak = GetBestMsPeakForMassByIntensity(mz, mzTolerance, peakIdx);
                }

                if (obsPeak == null)
                {
                    // Matching stops at the first missing isotope, so the observed profile is a
                    // contiguous run from the first target.
                    break;
                }

                if (ti == 0)
                {
                    mzCorrection = obsPeak.MZ - expectedIsotopicProfile.MonoIsotopicMZ;
                }

                obsHighPeaks.Add(obsPeak);
            }

            // No first match gives (null, 0).
            if (obsHighPeaks.Count < 1)
            {
                return (null, 0);
            }

            // The observed profile's monoisotopic m/z is its first matched peak.
            var experimentalProfile =
                new IsotopicProfile(obsHighPeaks[0].MZ, expectedIsotopicProfile.Charge, obsHighPeaks);
            return (experimentalProfile, mzCorrection);
        }

        /// <summary>
        /// Fits the isotopic envelope.
        /// </summary>
        /// <param name="tools">The data tools whose mass selector is used.</param>
        /// <param name="peakIdx">Indexed peaks.</param>
        /// <param name="mz">The mz.</param>
        /// <param name="z">The z.</param>
        /// <returns></returns>
        public (IsotopicFeatureScores match, IsotopicProfile experimentalProfile, IsotopicProfile expectedProfile) FitIsotopicEnvelope(MSDataTools tools, HashMassIndex<MSPeak> peakIdx, double mz, int z)
        {
            // Predicts the envelope, fits it with FitFeature, pads and extends the observed list
            // to line up with the theoretical one, then scores the normalized intensity vectors.
            // When FitFeature finds nothing, it returns default scores with a null observed
            // profile.
            double multiplier = 1.0;
            if (PeptideUtility.GetUnchargedMass(mz, z) > BigMassThreshold)
            {
                multiplier = BiggerMassToleranceModififer;
            }

            var poissonGenerator = new PoissonIsotopicDistributionPredictor();
            // The percentage threshold is passed as a fraction (5 becomes 0.05).
            var expectedProfile = poissonGenerator.GetIsotopicDistribution(mz, z, RelativeIntensityThreshold / 100d, 2);
            // The first MaxRealIsotopes theoretical peaks form the comparison template;
            // expectedCopy is that template in m/z order and also receives the negative isotopes.
            var theoreticParrentIonProfile = expectedProfile.Take(MaxRealIsotopes).ToList();

            var expectedCopy = theoreticParrentIonProfile
                .OrderBy(p => p.MZ)
                .ToList();

            // FitFeature gets the full prediction and applies its own cutoff and MaxRealIsotopes
            // limit.
            var expectedPeakObserved = FitFeature(tools, peakIdx, expectedProfile);
            var expProfile = expectedPeakObserved.experimentalProfile;
            var mzCorrection = expectedPeakObserved.mzCorrection;

            if (expProfile == null)
            {
                return (default(IsotopicFeatureScores), expProfile, expectedProfile);
            }

            // Worst case, if the max intensity comes at the end of the theoretical profile, the number of real isotopes 
            // coming before it will more or less be the maximumRealIsotopesToCheck.
            List<MSPeak> finallyObservedProfile = expProfile.Peaks.ToList();
            // Pads missing trailing isotopes with near-zero peaks at their theoretical m/z; more
            // observed than expected peaks throws.
            PadContiguousObservedProfile(finallyObservedProfile, expectedCopy);

            // Negative isotopes found are inserted at the front of both lists, which keeps the two
            // lists the same length.
            var (questionableMIP, negativeIsotopesFound) = AddNegativeIsotopes(tools, peakIdx, z, theoreticParrentIonProfile, mzCorrection, multiplier, expectedCopy, finallyObservedProfile);

            // Duplicate m/z values collapse to their highest intensity in each list. The two lists
            // are paired by sorted position, since expected keys are theoretical m/z and observed
            // keys are measured m/z.
            var maxIntensityGrouping = expectedCopy.GroupBy(p => p.MZ).ToDictionary(g => g.Key,
                                g => g.Max(p => p.Intensity));

            var maxObsGrouping = (finallyObservedProfile.GroupBy(p => p.MZ).ToDictionary(g => g.Key,
                g => g.Max(p => p.Intensity))); //Need to check again because of the extension method might have introduced duplicates
            var alignedObservedIntensities =
                maxObsGrouping.OrderBy(p => p.Key).Select(p => p.Value).ToArray();

            // Both vectors are scaled to sum to 1, so the scores compare shape, not absolute
            // intensity.
            var sum = Accord.Math.Matrix.Sum(Accord.Math.Elementwise.Abs(alignedObservedIntensities));
            for (int i = 0; i < alignedObservedIntensities.Length; i++)
            {
                alignedObservedIntensities[i] = alignedObservedIntensities[i] / sum;
            }

            var sumExp = maxIntensityGrouping.Sum(p => p.Value);
            var expectedIntensities = maxIntensityGrouping.OrderBy(p => p.Key).Select(p => p.Value / sumExp).ToArray();
            // A length mismatch after collapsing duplicates throws, with both peak lists in the
            // message.
            if (expectedIntensities.Length != alignedObservedIntensities.Length)
            {
                var obsString = string.Join(", ", finallyObservedProfile.Select(p=>($"({Math.Round(p.MZ, 4)},{p.Intensity})")));
                var expString = string.Join(", ", expectedCopy.Select(p => ($"({Math.Round(p.MZ, 4)},{p.Intensity})")));
                throw new ArgumentException($"Observed not aligned to expected (Expected={expectedCopy.Count}, Observed={finallyObservedProfile.Count}).\nEXP: [{expString}]\nOBS: [{obsString}]");
            }

            var isotopeDotProduct = new PrecursorMatchScores(alignedObservedIntensities, expectedIntensities);
            // Hamming and OERatio both hold matched peaks over template size, so 3 of 4 gives
            // 0.75.
            var scoreTuple = new IsotopicFeatureScores
            {
                Cosine = isotopeDotProduct.Cosine,
                Hamming = expProfile.Count / (double)theoreticParrentIonProfile.Count,
                KL = isotopeDotProduct.KL,
                KS = isotopeDotProduct.KS,
                OERatio = expProfile.Count / (double)theoreticParrentIonProfile.Count,
                P = isotopeDotProduct.P,
                Pearson = isotopeDotProduct.Pearson,
                SAD = isotopeDotProduct.SAD,
                NumberOfNegativeIsotopesObserved = negativeIsotopesFound,
                QuestionableMIP = questionableMIP
            };

            return (scoreTuple, expProfile, expectedProfile);
        }

        /// <summary>
        /// Probes k isotope spacings below the first template peak, shifted by mzCorrection, for k
        /// from 1 to |NegativeIsotopesToCheck|, and stops at the first miss; with z = 2 the first
        /// probe sits d / 2 below. A hit at k = 1 marks the MIP as questionable. Each hit inserts
        /// the observed peak at the front of obsCopy and a 0.00001-intensity peak at the same m/z
        /// at the front of expectedCopy.
        /// </summary>
        private (bool questionableMIP, int isotopesHit) AddNegativeIsotopes(MSDataTools tools, HashMassIndex<MSPeak> peakIdx, int z,
            List<MSPeak> expectedProfile, double mzCorrection, double toleranceModifier, List<MSPeak> expectedCopy,
            List<MSPeak> obsCopy)
        {
            bool questionableMIP = false;
            int isotopesHit = 0;
            //Check back as far as we need to go, no further, no less (saves on some edge cases of over-checking)
            for (int negativeIsotopesChecked = 1; negativeIsotopesChecked <= Math.Abs(NegativeIsotopesToCheck);
                negativeIsotopesChecked++)
            {
                double backCorrect = -negativeIsotopesChecked *
                                     (IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z); //Check back by 1
                double mzTemp = expectedProfile[0].MZ + backCorrect + mzCorrection;
                double mzTolerance = (tools.MassSelector.GetMZToleranceForMassOneSide(mzTemp)) * toleranceModifier;
                var obsPeak = GetBestMsPeakForMass(mzTemp, mzTolerance, peakIdx);
                if (obsPeak == null)
                {
                    break;
                }

                if (negativeIsotopesChecked == 1)
                {
                    questionableMIP = true; //This denotes that the first negative isotope was present
                }

                // Inserting at index 0 keeps both lists in ascending m/z, since each probe lies
                // below the previous one.
                expectedCopy.Insert(0, new MSPeak(obsPeak.MZ, .00001, 0, 0, 0));
                obsCopy.Insert(0, obsPeak);
                isotopesHit++;
            }

            return (questionableMIP, isotopesHit);
        }

        /// <summary>
        /// Pads the contiguous observed profile with zero-valued pairs, so that they're the same size and aligned in order
        /// </summary>
        /// <param name="obs">The experimental peaks.</param>
        /// <param name="exp">The theoretical peaks.</param>
        public void PadContiguousObservedProfile(List<MSPeak> obs, List<MSPeak> exp)
        {
            // Equal lengths need no padding.
            if (obs.Count == exp.Count)
            {
                return;
            }

            // More observed than expected peaks cannot be aligned, so this throws with both lists
            // in the message.
            if (obs.Count > exp.Count)
            {
                var expString = string.Join(", ",
                    exp.Select(p => ($"({Math.Round(p.MZ, 4)},{p.Intensity})")));
                var obsString = string.Join(", ",
                    obs.Select(p => ($"({Math.Round(p.MZ, 4)},{p.Intensity})")));
                throw new ArgumentException(
                    "Number of observed peaks exceeded the expected peak count.\nEXP: [" + expString + "]\nOBS: [" +
                    obsString + "]");
            }

            // Appends a 0.00001-intensity peak at each missing expected m/z: with 2 observed and 4
            // expected, peaks at exp[2] and exp[3] are added. The observed peaks are taken to be
            // the first peaks of exp, in order.
            for (int i = obs.Count; i < exp.Count; i++)
            {
                obs.Add(new MSPeak(exp[i].MZ, .00001, 0, 0, 0));
            }
        }

        #endregion Precursor Validation Helpers
    }
}
