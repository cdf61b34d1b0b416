/*
 * Reduces a list of candidate peptides to those whose theoretical fragment ions match MS2 peaks
 * closely enough in at least one scan. A first pass reads every scan at the configured retention
 * times, optionally smooths it, takes centroid points or picked peaks, and drops weak peaks. For
 * each retention time it stores the peak count and the top-N peak m/z values, and it maps each
 * peak to its retention time. All kept peaks are then sorted by m/z. Peptides are searched in
 * parallel: each fragment mass and allowed charge state is range-searched against that sorted
 * list, the hits are grouped by scan, and ScorePSMs keeps scans whose pseudo percent E is below
 * the threshold. Peptides with any kept scan go into the storage factory's reduction map, keyed by
 * Id.
 */
namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.Legacy
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Accord.Statistics;
    using CrossLink.Core.Domain;
    using CrossLink.Processing.Algorithms;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Extensions;
    using SelvaTor.Core.Performance;
    using SelvaTor.Core.Processing;
    using SelvaTor.Core.Utility;
    using SelvaTor.Processing;
    using SelvaTor.Processing.Steps;
    using SelvaTor.Store.DataStructures;
    using Microsoft.Practices.ServiceLocation;
    using ObriRia.Core.Domain;
    using ObriRia.Core.Utility;
    using ObriRia.Processing.Algorithms;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
    public class LinearPeptideFragmentSearch : DatabaseReducerBase
    {
        /// <summary>
        /// Orders peaks by m/z alone; it both sorts the combined peak list and bounds the range
        /// lookups, so the two always agree on ordering.
        /// </summary>
        protected static readonly Comparer<MSPeak> _peakMzComparer = Comparer<MSPeak>.Create((x, y) => x.MZ.CompareTo(y.MZ));
        private int _minContiguousFragments;
        private string _storageFactoryType = "Default";

        [ImportingConstructor]
        public LinearPeptideFragmentSearch(IServiceLocator serviceLocator)
            : base(serviceLocator)
        {
            Name = "Linear Peptide Search";
        }

        /// <summary>
        /// Copy constructor that carries over the search settings from another instance of this
        /// step.
        /// </summary>
        public LinearPeptideFragmentSearch(LinearPeptideFragmentSearch evg)
            : base (evg)
        {
            PercentEThreshold = evg.PercentEThreshold;
            FragmentCountThreshold = evg.FragmentCountThreshold;
            MinContiguousFragments = evg.MinContiguousFragments;
            // Copies the list first so this instance owns its own list; the string setter on the
            // next line then clears and re-parses into it, removing zeros and duplicates.
            ChargeStates = evg.ChargeStates.ToList();
            ChargeStatesString = evg.ChargeStatesString;
            StorageFactoryType = evg.StorageFactoryType;
        }

        [Category("Library Reduction")]
        [DisplayName("Minimum Contiguous Fragments")]
        [Browsable(false)]
        public virtual int MinContiguousFragments
        {
            get
            {
                return _minContiguousFragments;
            }

            set
            {
                // Any value below 1 is clamped to 1, so 0 or -3 is stored as 1.
                _minContiguousFragments = value;
                if (_minContiguousFragments < 1)
                {
                    _minContiguousFragments = 1;
                }

                NotifyPropertyChanged(() => MinContiguousFragments);
            }
        }

        [Category("Fragment Search Space")]
        [DisplayName("Fragment Charge States")]
        public virtual string ChargeStatesString
        {
            get
            {
                // Joins the charge states with commas, so a list of 2 and 3 reads back as "2,3".
                return string.Join(",", ChargeStates);
            }

            set
            {
                // Clears the list before parsing, so each assignment replaces the charge states
                // and never appends to them.
                ChargeStates.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    // Splits on runs of commas and whitespace; tokens that are not integers, such
                    // as an empty leading piece or "x", are skipped. Zeros and repeats are also
                    // skipped, so "2, 3 3,0,x" gives 2 and 3.
                    foreach (string str in Regex.Split(value, @"[,\s]+"))
                    {
                        int cs;
                        if (int.TryParse(str, out cs))
                        {
                            if (cs != 0 && !ChargeStates.Contains(cs))
                            {
                                ChargeStates.Add(cs);
                            }
                        }
                    }
                }

                // If nothing usable was parsed, including null or empty input, the list falls back
                // to charge 1, so the fragment loop always has at least one charge.
                if (ChargeStates.Count == 0)
                {
                    ChargeStates.Add(1);
                }

                NotifyPropertyChanged(() => ChargeStatesString);
            }
        }

        [ItemsSource(typeof(ReductionStorageFactoryTypes))]
        [Category("Performance Settings")]
        [DisplayName("Intermediate Storage Type")]
        [Browsable(false)]
        public virtual string StorageFactoryType
        {
            get
            {
                return _storageFactoryType;
            }
            set
            {
                // The name is stored and announced before the factory lookup.
                _storageFactoryType = value;
                NotifyPropertyChanged(() => StorageFactoryType);

                // Looks up the factory by this name and gives it this step's service locator
                // before it is exposed as StorageFactory, which supplies the reduction map used in
                // the search.
                ILibraryReductionStorageFactory factory = ReductionStorageFactoryTypes.Factories[_storageFactoryType];
                factory.ServiceLocator = _serviceLocator;
                StorageFactory = factory;
                NotifyPropertyChanged(() => StorageFactory);
            }
        }

        [Browsable(false)]
        public ILibraryReductionStorageFactory StorageFactory { get; set; } = ReductionStorageFactoryTypes.Factories["Default"];

        public override (IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptides, int events) CreatePeptideDatabase(System.ComponentModel.BackgroundWorker worker, Experiment exp, IRun run, ICrossLinkPeptideGenerator pg, MSDataTools ms2Tools)
        {
            CrossLinkGenerator = pg;
            // Sorts the candidates by ascending monoisotopic mass before searching.
            List<Peptide> peptides = GetIndividualPeptidesForCrossLinking(exp.Proteins.ToList(), exp.AminoAcidModifications.ToList()).ToList();
            peptides.Sort(Comparer<Peptide>.Create((a, b) => a.MonoIsotopicMass.CompareTo(b.MonoIsotopicMass)));

            var result = ReduceCandidatesInMemory(worker, run, ms2Tools.MassSelector, ms2Tools.Smoother, ms2Tools.PeakPicker, peptides);

            // The second value is the number of candidates searched, taken before reduction, not
            // the number kept.
            return (result, peptides.Count);
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var retVal = base.BuildSerializableParameterList();
            // Stores these settings under their property names alongside the base step's
            // parameters.
            retVal.AddParameter("ChargeStatesString", this.ChargeStatesString);
            retVal.AddParameter("FragmentCountThreshold", this.FragmentCountThreshold);
            retVal.AddParameter("PercentEThreshold", this.PercentEThreshold);
            retVal.AddParameter("StorageFactoryType", this.StorageFactoryType);
            return retVal;
        }

        public virtual IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> ReduceCandidatesInMemory(System.ComponentModel.BackgroundWorker worker, IRun run, AccurateMassSelector msmsMassSelector, ISmoothing msmsSmoother, ISpectralPeakDetection msmsPeakDetector, IList<Peptide> peptides)
        {
            // Uses the configured PercentEThreshold as the cutoff for the pseudo percent E.
            return ReduceCandidatesInMemory(worker, run, msmsMassSelector, msmsSmoother, msmsPeakDetector, peptides, PercentEThreshold);
        }

        /// <summary>
        /// This is where the work is done. Loop over both precursor data and peptide database and
        /// search for evidence of peptides fragmentation.
        /// </summary>
        protected virtual IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> ReduceCandidatesInMemory(System.ComponentModel.BackgroundWorker worker, IRun run, AccurateMassSelector msmsMassSelector, ISmoothing msmsSmoother, ISpectralPeakDetection msmsPeakDetector, IList<Peptide> peptides, double percentEThreshold)
        {
            // Maps each kept peak to the retention time of the scan it came from, so a matched
            // peak can be traced back to its scan.
            var peakRTDict = new Dictionary<MSPeak, double>();
            // Holds the number of kept peaks per scan; ScorePSMs uses it as q.
            var rtNumPeaksDict = new Dictionary<double, int>();
            // Holds the m/z values of up to topNPeaks most intense kept peaks per scan.
            var rtTopnPeaksDict = new Dictionary<double, double[]>();
            int topNPeaks = OMSSAAlgorithm.DefaultTopNPeaks;
            // Passed to the score as m.
            int maxMzForXLink = 1200;
            // A single tolerance, taken at mass 1000, is passed to the score as t for every
            // peptide and scan.
            double mzToleranceOMSSA = msmsMassSelector.GetMZToleranceForMass(1000);
            int runIndex = 0;
            var retentionTimes = run.Source.GetRetentionTimes(MS2ExtractionSettings);
            foreach (var rt in retentionTimes)
            {
                ++runIndex;
                // Reports progress as a percentage of scans read, so scan 50 of 200 reports 25.
                worker.ReportProgress((int)(100.0 * runIndex / retentionTimes.Count), "Analyzing data file (" + runIndex + "/" + retentionTimes.Count + ")");
                var spectrum = run.Source.GetSpectrum(rt);

                // Get a copy of the spectrum that is smoothed, if smoothing is desired
                IList<MSPeak> selectedPeaks = null;

                // Smooth spectrum using provided smoothing algorithm
                if (msmsSmoother != null)
                {
                    var smoothed = msmsSmoother.Execute(spectrum);
                    // Later steps see the smoothed x and y values in place of the raw ones.
                    spectrum = new MassSpectrum(smoothed.XValues, smoothed.YValues, spectrum);
                }

                // If the spectrum is centroided, load peaks directly
                if (spectrum.IsCentroid)
                {
                    // Create a list of peaks directly from the spectrum
                    selectedPeaks = new List<MSPeak>();
                    for (int p = 0; p < spectrum.Count; p++)
                    {
                        // Centroid points with zero or negative intensity are not turned into
                        // peaks.
                        if (spectrum.YValues[p] > 0.0)
                        {
                            selectedPeaks.Add(new MSPeak(spectrum.XValues[p], spectrum.YValues[p]));
                        }
                    }
                    selectedPeaks = selectedPeaks.OrderBy(item => item.MZ).ToList();
                }

                // If the spectrum is not centroided, pick peaks from the profile then load those peaks
                else if (msmsPeakDetector != null)
                {
                    // A profile spectrum with no peak detector leaves selectedPeaks null, and the
                    // scan is skipped below.
                    selectedPeaks = msmsPeakDetector.Execute(spectrum).OrderBy(item => item.MZ).ToList();
                }

                // If there are no peaks, just skip to the next scan
                if ((selectedPeaks == null) || (selectedPeaks.Count == 0))
                {
                    continue;
                }

                // Find maximum peak intensity to set threshold for minor peaks
                var maxIntensity = selectedPeaks.Count > 0 ? selectedPeaks.Max(item => item.Intensity) : 0.0;

                // Discard peaks with low intensities
                selectedPeaks = selectedPeaks.Where(item => item.Intensity >= OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100.0 * maxIntensity).ToList();

                foreach (var peak in selectedPeaks)
                {
                    peakRTDict.Add(peak, rt);
                }
                rtNumPeaksDict.Add(rt, selectedPeaks.Count);

                // When there are more kept peaks than topNPeaks, only the most intense topNPeaks
                // are stored; otherwise every kept m/z is stored.
                if (selectedPeaks.Count > topNPeaks)
                {
                    var topIonList = selectedPeaks.OrderByDescending(item => item.Intensity).Take(topNPeaks).Select(item => item.MZ);
                    rtTopnPeaksDict.Add(rt, topIonList.ToArray());
                }
                else
                {
                    rtTopnPeaksDict.Add(rt, selectedPeaks.Select(item => item.MZ).ToArray());
                }
            }

            var reductionMap = StorageFactory.NewReductionMap();

            // Pools the kept peaks from all scans into one m/z-sorted list, so each fragment needs
            // only a single range lookup across the whole run.
            var sortedPeaks = new List<MSPeak>(peakRTDict.Keys);
            sortedPeaks.Sort(_peakMzComparer);

            int peptideIndex = 0;
            // Peptides are searched concurrently, limited to the configured number of usable
            // cores.
            Parallel.ForEach(peptides, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (peptide, state) =>
            {
                // The counter is shared across threads, so it is incremented atomically.
                Interlocked.Increment(ref peptideIndex);
                worker.ReportProgress((int)(100.0 * peptideIndex / peptides.Count), "Initial Peptide Search (" + peptideIndex + "/" + peptides.Count + ")");
                if (worker.CancellationPending)
                {
                    // Break only stops later iterations from being started; the current peptide is
                    // still searched to the end.
                    state.Break();
                }

                // Store the matched fragment ion m/z values for each retention time
                var aPeptidePoints = new Dictionary<double, List<double>>();

                // Store the retention times for scans that have a fragment ion match
                var fragmentRTHits = new HashSet<double>();
                var peakRTHits = new HashSet<double>();

                // Loop over the theoretical fragment ions for the peptide to perform a peptide to scan match
                var unfragmentedMasses = PeptideUtility.GenerateFragmentIonMasses(peptide, run.Source.MS2FragmentationMethods, false, false)
                    .Where(item => item.Item1 != 0).ToList();

                // Track total # of theoretical peaks
                int totalTheoreticalFragments = 0;

                foreach (var massTuple in unfragmentedMasses)
                {
                    // Total theoretical peak loop counter
                    foreach (var charge in this.ChargeStates)
                    {
                        // Restrict precursor fragment ions to less than the precursor charge
                        if (Math.Abs(massTuple.Item1) >= charge)
                        {
                            // Loop increment for theoretical peaks
                            totalTheoreticalFragments++;

                            // Convert mass to m/z at specified charge state
                            var chargedTuple = (FragmentationMethod: massTuple.Item1, MonoIsotopicMass: PeptideUtility.GetChargedMassFromDifferentCharge(massTuple.Item2, 1, charge));
                            // The two probe peaks carry only an m/z, one tolerance below and one
                            // above the charged fragment, so they can bound the lookup through
                            // _peakMzComparer.
                            var searchMass1 = new MSPeak(chargedTuple.MonoIsotopicMass - msmsMassSelector.GetMZToleranceForMassOneSide(chargedTuple.MonoIsotopicMass));
                            var searchMass2 = new MSPeak(chargedTuple.MonoIsotopicMass + msmsMassSelector.GetMZToleranceForMassOneSide(chargedTuple.MonoIsotopicMass));
                            var range = sortedPeaks.GetRange(searchMass1, searchMass2, _peakMzComparer).ToList();
                            if (range.Any())
                            {
                                // Find the retention times of all matching peaks
                                peakRTHits.Clear();
                                var massRTIndex = new Dictionary<double, List<double>>();
                                foreach (var label in range)
                                {
                                    double rtFragmentHit = peakRTDict[label];

                                    // Collects, across all of the peptide's fragments, the scans
                                    // in which a matched peak is among that scan's top-N peaks.
                                    if (!fragmentRTHits.Contains(rtFragmentHit) && rtTopnPeaksDict[rtFragmentHit].Contains(label.MZ))
                                    {
                                        fragmentRTHits.Add(rtFragmentHit);
                                    }

                                    List<double> mList;
                                    if (!massRTIndex.TryGetValue(rtFragmentHit, out mList))
                                    {
                                        mList = new List<double>();
                                        massRTIndex.Add(rtFragmentHit, mList);
                                    }

                                    // Don't check to see if the dictionary already contains the value because the base ions are checked
                                    // for both a and b here, which means that the masses will be the same for the most part.
                                    // Keeping a sorted array inside of the dictionary requires more use of an invariant representation of the mass
                                    mList.Add(label.MZ);

                                    if (!peakRTHits.Contains(rtFragmentHit))
                                    {
                                        peakRTHits.Add(rtFragmentHit);
                                    }
                                }

                                // Handle all hits in the scan loop
                                var nonContiguousMatchedRTs = new HashSet<double>();
                                foreach (var singleHit in peakRTHits.Except(nonContiguousMatchedRTs))
                                {
                                    List<double> tList;
                                    if (!aPeptidePoints.TryGetValue(singleHit, out tList))
                                    {
                                        tList = new List<double>();
                                        aPeptidePoints.Add(singleHit, tList);
                                    }
                                    // The theoretical m/z is recorded once per scan for each
                                    // fragment and charge that hit, however many peaks matched. If
                                    // fragments at 500.25 and 600.30 both hit the scan at 12.1,
                                    // that scan holds both values.
                                    tList.Add(chargedTuple.MonoIsotopicMass);
                                }
                            }
                        }
                    }
                }

                // N is the total number of candidate peptides, and percentEThreshold is the cutoff
                // applied inside ScorePSMs.
                var reducedList = ScorePSMs(fragmentRTHits, rtNumPeaksDict, aPeptidePoints, peptides.Count, mzToleranceOMSSA, maxMzForXLink, totalTheoreticalFragments, percentEThreshold);

                // A peptide is kept only when at least one scan passes the threshold; the map is
                // keyed by peptide Id.
                if (reducedList.Count > 0)
                {
                    reductionMap.TryAdd(peptide.Id, (peptide, reducedList));
                }
            });

            return reductionMap;
        }

        /// <summary>
        /// Perform scoring on all fragment ion hits
        /// </summary>
        protected virtual List<(double eab, double pseudoPercentE)> ScorePSMs(HashSet<double> majorPeakRTs, IDictionary<double, int> rtNumPeaksDict, IDictionary<double, List<double>> rtFragIndex, int N, double t, double m, int h, double Et)
        {
            return rtFragIndex.Select(kvp =>
            {
                bool isHomo = false;
                // Match logic + hyper geometric
                var p = kvp.Value.Distinct().Count();
                // q is the number of kept peaks in the scan after intensity filtering.
                var q = rtNumPeaksDict[kvp.Key];

                // Score using Eab = t^p * m^(q-p).
                double eab = double.MaxValue;

                // The score is always computed as non-homo here.
                eab = XLinkAlgorithm.EabScore(isHomo, N, p, h, q, t, m);
                // Scales the score to a percentage of the candidate count: an eab of 0.5 with N of
                // 1000 gives 0.05, which passes a threshold of 1 because the test is strictly less
                // than.
                return (rt: kvp.Key, pseudoPercentE: 100 * eab / N);
            }).Where(tpl => tpl.pseudoPercentE < Et).ToList();
        }
    }
}
