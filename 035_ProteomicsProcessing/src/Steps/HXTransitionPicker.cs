/*
 * Builds peptide identifications with scored fragment transition groups from peptide-spectrum
 * matches in a run. Execute groups matches by protein and then by peptide, snaps each match to the
 * nearest MS2 scan time and keeps the lowest-E match per time. CollapseTemporallyProximalMatches
 * then merges matches that lie close in retention time, optionally checking the MS1 precursor.
 * PickTransitions builds a fragment m/z index and, from each match's MS2 spectrum, extracts
 * isotope groups scored against a predicted profile by chi-square and cosine. Finally, every
 * transition is placed in a k-d tree on mass and retention time to count its neighbours. The
 * settings fields are shared, read-only, by all methods.
 */
using Accord.Collections;
using Accord.Math;
using Accord.Statistics.Testing;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Proteomics.Core.Domain;
using Proteomics.Core.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace Proteomics.Processing.Steps {

    [Export, Export(typeof(ITransitionGroupIdentificationStep)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class HXTransitionPicker : ProcessingStepBase, ITransitionGroupIdentificationStep {
        #region Fields
        private string _overlapResolver = OverlapResolvers.RejectBoth;
        /// <summary>
        /// Bin width in m/z for both the fragment index and the per-spectrum peak index; it has no
        /// public setter.
        /// </summary>
        private double _massBinWidth = 0.001;
        /// <summary>
        /// One-sided window in Th, with three uses: it excludes peaks and fragments near the
        /// peptide mass, sets the width of the neighbour search windows, and bounds the
        /// precursor-mass difference allowed between neighbours.
        /// </summary>
        private double _isolationWindow = 25;
        private double _minTransitionMass = 350;
        private string _validateMS1 = PrecursorValidationOptions.MIP;
        private int _N = 5;
        /// <summary>
        /// Guards the shared identifications list that the parallel protein loop in Execute appends
        /// to.
        /// </summary>
        private readonly object __PIDLOCK = new object();
        #endregion

        #region Constructors
        [ImportingConstructor]
        public HXTransitionPicker() {
            Name = "HX-SWATH Transition Selector";
        }
        #endregion

        #region Properties
        [Browsable(false)]
        [PersistentParameter]
        [Category("Transition Groups")]
        [DisplayName("Take N (per PSM)")]
        [Description("The top N most intense are selected, this setting provides the N value")]
        public int N {
            get { return _N; }
            set {
                _N = value;
                NotifyPropertyChanged(() => N);
            }
        }
        [PersistentParameter]
        [Category("Transition Groups")]
        [DisplayName("Minimum m/z")]
        [Description("The cutoff m/z below which fragments are not considered for transition groups (the low-mass cutoff)")]
        public double MinTransitionMass {
            get { return _minTransitionMass; }
            set {
                _minTransitionMass = value;
                NotifyPropertyChanged(() => MinTransitionMass);
            }
        }
        [Browsable(false)]
        [PersistentParameter]
        [Category("Transition Groups")]
        [DisplayName("Overlapping Transition Handling")]
        [Description("Conditional handling of case when the isotopic distributions of two adjacent transitions overlap")]
        [ItemsSource(typeof(OverlapResolvers))]
        public string OverlapResolver {
            get { return _overlapResolver; }
            set {
                _overlapResolver = value;
                NotifyPropertyChanged(() => OverlapResolver);
            }
        }
        [PersistentParameter]
        [Category("Precursor Feature")]
        [DisplayName("Precursor Isolation Window (Th, one-sided)")]
        [Description("The precursor isolation window size (Th, one-sided)")]
        public double IsolationWindow {
            get { return _isolationWindow; }
            set {
                _isolationWindow = value;
                NotifyPropertyChanged(() => IsolationWindow);
            }
        }
        [Browsable(false)]
        [Category("Precursor Feature")]
        [PersistentParameter]
        [ItemsSource(typeof(PrecursorValidationOptions))]
        [DisplayName("Validate Precursor MIP")]
        public string ValidatePrecursor {
            get { return _validateMS1; }
            set {
                _validateMS1 = value;
                NotifyPropertyChanged(() => ValidatePrecursor);
            }
        }

        [Browsable(false)]
        public double MassBinWidth {
            get { return _massBinWidth; }
            private set {
                _massBinWidth = value;
            }
        }
        #endregion
        #region Methods
        public override PersistedProcessingStep BuildSerializableParameterList() {
            return new PersistedProcessingStep(this, false);
        }
        /// <summary>
        /// Runs the whole step and returns every surviving identification; the neighbour counts are
        /// filled in only after all proteins finish, because they compare transitions across
        /// peptides.
        /// </summary>
        public virtual IList<PeptideIdentification> Execute(
            BackgroundWorker bw,
            Run run,
            RetentionTimeSettings rtSettings,
            ISmoothing xicSmoother,
            IChromatographicPeakDetection xicPeakPicker,
            MSDataTools ms1Tools,
            MSDataTools ms2Tools,
            IList<PeptideSpectrumMatch> psms) {
            var ms2RTs = run.Sample.GetRetentionTimes(new DataExtractionSettings {
                PrecursorMassTolerance = double.MaxValue,
                MSLevel = "2"
            });
            var progress = 0;
            // Counts distinct protein names, which equals the number of groups in the parallel
            // loop below, so progress reaches 100 on the last group.
            var finish = psms.DistinctBy(p => p.Peptide.Protein.Name).Count();
            var identifications = new List<PeptideIdentification>();
            Parallel.ForEach(psms.GroupBy(psm2 => psm2.Peptide.Protein.Name),
                new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                (g, state) => {
                    progress++;
                    bw.ReportProgress(
                        (int)((100.0 * progress) / finish),
                        $"Generating Transition Groups ({progress}/{finish})");
                    // Cancellation is checked once per protein group; a group already running
                    // finishes its peptides.
                    if (bw.CancellationPending) {
                        state.Stop();
                        return;
                    }

                    foreach (var a in g.GroupBy(psm5 => psm5.Peptide)) {
                        var nextPsms = new Dictionary<double, PeptideSpectrumMatch>();
                        // Ordering by ascending E means the first match kept at a given scan time
                        // is the lowest-E one. Example: matches at 10.02 and 9.99 both snap to
                        // scan 10.0 with E 0.01 and 0.2, and the 0.01 match wins.
                        foreach (var p in a.OrderBy(psm2 => psm2.E)) {
                            // A mismatch throws inside the parallel body, so Parallel.ForEach
                            // rethrows it wrapped in an AggregateException and the whole step
                            // fails.
                            if (p.Charge != a.Key.Charge)
                                throw new Exception("peptide charge != psm charge");
                            // Overwrites the match's own RT with the nearest MS2 scan time, so the
                            // later spectrum lookup in PickTransitions uses an actual scan time.
                            p.RT = ms2RTs.GetNearestNumber(p.RT);
                            if (!nextPsms.ContainsKey(p.RT))
                                nextPsms.Add(p.RT, p);
                        }
                        var pids = CollapseTemporallyProximalMatches(
                            run,
                            rtSettings,
                            xicSmoother,
                            xicPeakPicker,
                            ms1Tools,
                            a.Key,
                            nextPsms.Values.ToList()
                            ).ToList();
                        // Must run after the collapse because it walks the matches that each
                        // identification now holds and sets their Transitions.
                        PickTransitions(run, ms2Tools, ms2RTs, a.Key, pids);
                        foreach (var pid in pids)
                            lock (__PIDLOCK) {
                                identifications.Add(pid);
                            }
                    }
                });
            // Runs on the full list after the parallel loop, so neighbours from every protein are
            // visible.
            CalculateNearestNeighborsDistances(identifications, rtSettings.RTExtractionWidth);
            return identifications;
        }
        /// <summary>
        /// Counts, for each transition, the transitions of other identifications within one
        /// isolation window below and above it in m/z and within rtWindow in time, and records the
        /// nearest distance on each side.
        /// </summary>
        public void CalculateNearestNeighborsDistances(IList<PeptideIdentification> pids, double rtWindow) {
            var kdtree = new KDTree<TransitionGroupMatch>(2);
            // loop over all transition groups in all PIDs and add them to the KDtree.
            Parallel.ForEach(pids, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, pid => {
                foreach (var tgm in pid.Transitions) {
                    lock (kdtree) {
                        // KDTree.Add is not safe for concurrent use, hence the lock; the tree keys
                        // are fragment mass and RT.
                        kdtree.Add(new[] { tgm.Fragment.MonoIsotopicMass, tgm.RT }, tgm);
                    }
                }
            });
            // loop over all the transition groups, updating their nearest neighbor counts.
            Parallel.ForEach(pids, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, pid => {
                foreach (var tgm in pid.Transitions) {
                    // The lower window spans from the mass minus one isotope spacing per charge
                    // minus the window up to the mass minus one spacing; the RT span is centred on
                    // the transition. Example with window 25 and spacing d: m/z 600 searches
                    // [600-d-25, 600-d]. The filter keeps only neighbours whose parent
                    // identifications differ in mass by less than the window.
                    var nearestNeighbors =
                        kdtree.GetNodesInsideRegion(new Hyperrectangle(tgm.MonoIsotopicMass - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / tgm.Charge - _isolationWindow, tgm.RT - rtWindow / 2, _isolationWindow, rtWindow))
                        .Where(n => n.Value != null && Math.Abs(n.Value.PeptideIdentification.MonoIsotopicMass - tgm.PeptideIdentification.MonoIsotopicMass) < _isolationWindow)
                        .ToList();
                    if (!nearestNeighbors.Any()) {
                        tgm.NumberOfNeighbors = 0;
                        // With no lower neighbour, the distance is set to a sentinel just above
                        // the window width.
                        tgm.DistanceToNearestLesserNeighbor = 1.01 * _isolationWindow;
                    } else {
                        // Assigns the count here and adds the upper count below, so the lower
                        // search must run first.
                        tgm.NumberOfNeighbors = nearestNeighbors.Count;
                        tgm.DistanceToNearestLesserNeighbor = nearestNeighbors
                            .Min(n => Math.Abs(n.Value.MonoIsotopicMass - tgm.MonoIsotopicMass));
                    }
                    // The upper window mirrors the lower one, spanning from the mass plus one
                    // spacing to the mass plus one spacing plus the window.
                    nearestNeighbors = kdtree.GetNodesInsideRegion(new Hyperrectangle(tgm.MonoIsotopicMass + IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / tgm.Charge, tgm.RT - rtWindow / 2, _isolationWindow, rtWindow))
                        .Where(n => n.Value != null && Math.Abs(n.Value.PeptideIdentification.MonoIsotopicMass - tgm.PeptideIdentification.MonoIsotopicMass) < _isolationWindow)
                        .ToList();
                    if (!nearestNeighbors.Any()) {
                        tgm.DistanceToNearestGreaterNeighbor = 1.01 * _isolationWindow;
                    } else {
                        tgm.NumberOfNeighbors += nearestNeighbors.Count;
                        tgm.DistanceToNearestGreaterNeighbor = nearestNeighbors
                            .Min(n => Math.Abs(n.Value.MonoIsotopicMass - tgm.MonoIsotopicMass));
                    }
                }
            });
        }
        /// <summary>
        /// Builds one fragment index per peptide and reuses it for every match of every
        /// identification of that peptide.
        /// </summary>
        public void PickTransitions(Run run, MSDataTools ms2Tools, IList<double> ms2RTs, Peptide peptide, IEnumerable<PeptideIdentification> peptideIDs) {
            // build nonoverlapping MIP index
            var frags = PeptideUtility.GenerateFragmentIons(peptide, run.Sample.MS2FragmentationMethods, false, false).ToList(); // generate the proper list of fragments
            // DANGER! This assumes you do not want the run acquisition windows for isolation, but your own isolation window
            frags = new HashMassIndex<FragmentIon>(
                frags.Select(f => (f.MonoIsotopicMass, f)),
                1.0)
                .Bins
                .Where(b => b.Item2.Count == 1)
                .Select(b => b.Item2.First())
                .ToList(); // build a MIP, remove overlapping fragments
            // The index adds extra charge states and applies the low-mass and precursor exclusions
            // to the fragments that survive the one-unit binning above.
            IMassIndex<FragmentIon> fragmentIndex = BuildFragmentIndex(peptide, frags);
            frags = null;
            foreach (var pid in peptideIDs) {
                foreach (var psm in pid.PeptideSpectrumMatches) {
                    // Peaks come back sorted by ascending m/z, and IdentifyCandidateTransitions
                    // relies on that order when it assigns first-come matches.
                    var ms2Peaks = GetMS2Peaks(run, ms2Tools, psm.RT).ToList();
                    psm.Transitions = ExtractTransitionGroups(ms2Tools, pid, psm, fragmentIndex, ms2Peaks).ToList();
                }
            }
        }
        #endregion

        /// <summary>
        /// Lazily yields scored transition groups; the candidate search runs when enumeration
        /// starts, which the ToList in PickTransitions forces.
        /// </summary>
        public IEnumerable<TransitionGroupMatch> ExtractTransitionGroups(MSDataTools ms2Tools, PeptideIdentification pid, PeptideSpectrumMatch psm, IMassIndex<FragmentIon> mipIndex, IList<MSPeak> peaks) {
            var (candidatesTransitions, overlappingIndex) = IdentifyCandidateTransitions(ms2Tools, pid, psm, mipIndex, peaks);


            var totalIntensity = peaks.Sum(pk => pk.Intensity);
            foreach (var kvp in candidatesTransitions) {
                var tgm = kvp.Key;
                var pks = kvp.Value;
                tgm.IsotopicProfile = new IsotopicProfile(tgm.Fragment.MonoIsotopicMass, tgm.Fragment.Charge, pks);
                tgm.RawIntensity = pks.Sum(p => p.Intensity);
                // A percentage of all peaks in the spectrum. Example: group peaks of 200 and 100
                // out of a total of 3000 give 10.
                tgm.RelativeIntensity = 100.0 * tgm.RawIntensity / totalIntensity;
                IList<MSPeak> theoretical = tgm.Fragment.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(1.0).ToList();
                theoretical = theoretical.NormalizeSum(100.0);
                // Both the observed and the theoretical isotopes above 1% are normalized to sum to
                // 100 before pairing, so the test compares shapes and not absolute intensity.
                var distPairs = tgm.IsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(1).ToList().NormalizeSum(100.0).PairPeaks(theoretical).ToList();
                // Fewer than two pairs leaves no degrees of freedom for the chi-square test, and
                // only groups with two or more pairs are yielded.
                if (distPairs.Count < 2) {
                    tgm.Pchi = 1.0;
                    tgm.Cosine = 1.0;
                } else {
                    var observed = distPairs.Select(t => t.Item1.Intensity).ToArray();
                    var theoreticald = distPairs.Select(t => t.Item2.Intensity).ToArray();
                    // Degrees of freedom are pairs minus one; for example, three paired isotopes
                    // give 2.
                    var test = new ChiSquareTest(observed, theoreticald, distPairs.Count - 1);
                    tgm.Pchi = test.PValue;
                    tgm.Cosine = Distance.Cosine(observed, theoreticald);
                    yield return tgm;
                }
            }
        }

        private Dictionary<TransitionGroupMatch, List<MSPeak>> CreateTransitionCandidates(PeptideIdentification pid, PeptideSpectrumMatch psm, Dictionary<FragmentIon, List<MSPeak>> candidates, Dictionary<MSPeak, HashSet<FragmentIon>> overlap) {
            // Each fragment with at least one matched peak becomes a transition group at the
            // match's RT, and its peak list is started afresh with only the most intense of those
            // peaks.
            return candidates.Where(kvp => kvp.Value != null && kvp.Value.Count > 0).Select(kvp => new TransitionGroupMatch(pid, kvp.Key, 0, psm.RT)).ToDictionary(tgm => tgm, tgm => new List<MSPeak> { candidates[tgm.Fragment].OrderByDescending(p => p.Intensity).First() });
        }
        /// <summary>
        /// Matches index fragments to spectrum peaks, then extends each match with further isotope
        /// peaks. It returns the candidates together with the peak index built here.
        /// </summary>
        private (Dictionary<TransitionGroupMatch, List<MSPeak>>, IMassIndex<MSPeak>) IdentifyCandidateTransitions(MSDataTools ms2Tools, PeptideIdentification pid, PeptideSpectrumMatch psm, IMassIndex<FragmentIon> mipIndex, IList<MSPeak> peaks) {
            var candidates = new Dictionary<FragmentIon, List<MSPeak>>();
            var overlap = new Dictionary<MSPeak, HashSet<FragmentIon>>();
            // Indexes the same peaks by m/z so the searches around fragment masses below can use
            // range lookups.
            var index = new HashMassIndex<MSPeak>(peaks.Select(pk => (pk.MZ, pk)), MassBinWidth);
            var predictor = new PoissonIsotopicProfilePredictorStep();
            // Peaks within the isolation window of the peptide mass are skipped so the precursor
            // region cannot match fragments.
            foreach (var peak in peaks.Where(pk => Math.Abs(pk.MZ - psm.Peptide.MonoIsotopicMass) > IsolationWindow)) { // ignore the precursor
                // The tolerance prefers the match's own fragment tolerance when it has one,
                // otherwise the MS2 mass selector's one-sided tolerance; it is computed at the
                // peak's m/z.
                var mzTolerance = psm.FragmentMZTolerance?.GetDeltaMZ(peak.MZ) ?? ms2Tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ);
                foreach (var hit in mipIndex.GetRange(peak.MZ - mzTolerance, peak.MZ + mzTolerance)
                    .Where(i => Math.Abs(i.MonoIsotopicMass - peak.MZ) < mzTolerance && !candidates.ContainsKey(i))) {
                    var tolerance = psm.FragmentMZTolerance?.GetDeltaMZ(hit.MonoIsotopicMass) ?? ms2Tools.MassSelector.GetMZToleranceForMassOneSide(hit.MonoIsotopicMass);
                    // The search is re-centred on the fragment's m/z with a tolerance taken at
                    // that m/z, and the most intense peak in range is chosen.
                    var massPeak = index.GetRange(hit.MonoIsotopicMass - tolerance, hit.MonoIsotopicMass + tolerance)
                        .Where(x => Math.Abs(x.MZ - hit.MonoIsotopicMass) < tolerance)
                        .OrderByDescending(p => p.Intensity)
                        .FirstOrDefault();
                    if (massPeak == null) {
                        // As a fallback, the peak-based tolerance is used around the fragment's
                        // m/z.
                        massPeak = index.GetRange(hit.MonoIsotopicMass - mzTolerance, hit.MonoIsotopicMass + mzTolerance)
                            .Where(x => Math.Abs(x.MZ - hit.MonoIsotopicMass) < mzTolerance)
                            .OrderByDescending(p => p.Intensity)
                            .FirstOrDefault();
                        if (massPeak == null) {
                            // If neither search finds a peak, the peak that triggered the hit is
                            // used.
                            candidates[hit] = new List<MSPeak> { peak };
                            continue;
                        }
                    }
                    candidates[hit] = new List<MSPeak> { massPeak };
                }
            }
            var transitionCandidates = CreateTransitionCandidates(pid, psm, candidates, overlap);
            foreach (var tgmAndClosePeaks in transitionCandidates) {
                var tgm = tgmAndClosePeaks.Key;
                // Predicts the theoretical isotope profile for the fragment's mass and charge and
                // stores it on the fragment for scoring in ExtractTransitionGroups.
                tgm.Fragment.TheoreticalIsotopicProfile = predictor.Execute(tgm.Fragment.MonoIsotopicMass, tgm.Fragment.Charge, 0.01);
                // The offset between the observed first peak and the transition mass, which is
                // applied to each later theoretical isotope. Example: observed at 500.004 against
                // 500.000 gives 0.004, so a theoretical 500.5 isotope is sought near 500.504.
                var theorMaxPeak = tgmAndClosePeaks.Value[0].MZ - tgm.MonoIsotopicMass;
                var closeMassPeaks = tgmAndClosePeaks.Value;
                // Skip(1) drops the first theoretical isotope, which is already represented by the
                // matched peak.
                foreach (var thPeak in tgm.Fragment.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(1.0).Skip(1)) {
                    var mass = thPeak.MZ + theorMaxPeak;
                    // The search half-width is half the one-sided MS2 tolerance at that mass.
                    var dm = ms2Tools.MassSelector.GetMZToleranceForMassOneSide(mass) / 2;
                    var closeMassPeak = index.GetRange(mass - dm, mass + dm).OrderBy(p => Math.Abs(p.MZ - thPeak.MZ)).FirstOrDefault();
                    // Stops at the first missing isotope, so the collected peaks form an unbroken
                    // run from the first one.
                    if (closeMassPeak == null) break;
                    closeMassPeaks.Add(closeMassPeak);
                }
            }
            return (transitionCandidates, index);
        }

        public IMassIndex<FragmentIon> BuildFragmentIndex(PeptideSpectrumMatch psm, IList<FragmentIon> frags) {
            return BuildFragmentIndex(psm.Peptide, frags);
        }

        /// <summary>
        /// Indexes fragments at their native charge and also at each other charge in the loop,
        /// leaving out those at or below the low-mass cutoff or within the isolation window of the
        /// peptide mass.
        /// </summary>
        public IMassIndex<FragmentIon> BuildFragmentIndex(Peptide p, IList<FragmentIon> frags) {
            var index = new HashMassIndex<FragmentIon>(MassBinWidth);
            // The charge runs from 1 while it is 1 or below the peptide charge. Example: a 3+
            // peptide gives charges 1 and 2, while a 1+ or 2+ peptide gives charge 1 only.
            for (var charge = 1; charge == 1 || charge < p.Charge; charge += 1)
                foreach (var f in frags)
                    if (charge == f.Charge) { // add the fragment as the native charge state.
                        if (f.MonoIsotopicMass <= MinTransitionMass || Math.Abs(p.MonoIsotopicMass - f.MonoIsotopicMass) < IsolationWindow)
                            continue; // ignore masses below the lower x
                        index.Add(f.MonoIsotopicMass, f);
                    } else {
                        var mz = PeptideUtility.GetChargedMassFromDifferentCharge(f.MonoIsotopicMass, f.Charge, charge);
                        if (mz <= MinTransitionMass || Math.Abs(p.MonoIsotopicMass - mz) < IsolationWindow)
                            continue;
                        // A copy at the new charge and m/z is added, leaving the source fragment
                        // unchanged.
                        index.Add(mz, new FragmentIon(f) { Charge = charge, MonoIsotopicMass = mz });
                    }
            return index;
        }


        /// <summary>
        /// Returns the MS2 peaks for the scan at rt, optionally smoothed, above the low-mass cutoff
        /// and sorted by ascending m/z.
        /// </summary>
        public IEnumerable<MSPeak> GetMS2Peaks(Run run, MSDataTools ms2Tools, double rt) {
            var dsp = run.Sample.GetSpectrum(rt);
            if (ms2Tools.Smoother != null && ms2Tools.Smoother.Enabled) {
                var smoothedPeaks = ms2Tools.Smoother.Execute(dsp);
                // Rebuilds the spectrum from the smoothed points; the original spectrum is passed
                // as the third argument.
                dsp = new MassSpectrum(smoothedPeaks.XValues, smoothedPeaks.YValues, dsp);
            }
            IList<MSPeak> picked = null;
            // A centroided spectrum needs no peak picking: every point with positive intensity
            // becomes a peak.
            if (dsp.IsCentroid) {
                picked = new List<MSPeak>();
                for (int index = 0; index < dsp.Count; index++)
                    if (dsp.YValues[index] > 0)
                        picked.Add(new MSPeak(dsp.XValues[index], dsp.YValues[index], 0, 0, 0));
                return picked.Where(pk => pk.MZ > MinTransitionMass).OrderBy(item => item.MZ);
            }

            // Profile spectra go through the MS2 peak picker, and the same cutoff and ordering
            // apply.
            return ms2Tools.PeakPicker.Execute(dsp).OrderBy(item => item.MZ).Where(pk => pk.MZ > MinTransitionMass);
        }

        #region Observation Collection
        /// <summary>
        /// Sorts the matches by RT, then sweeps them into groups in which each match lies within
        /// half the RT extraction width of the previous one. Each group is keyed by its mean RT and
        /// becomes one identification.
        /// </summary>
        public virtual IEnumerable<PeptideIdentification> CollapseTemporallyProximalMatches(Run run, RetentionTimeSettings rtSettings, ISmoothing xicSmoother, IChromatographicPeakDetection xicPeakPicker, MSDataTools ms1Tools, Peptide peptide, List<PeptideSpectrumMatch> psms) {
            var comparer = Comparer<PeptideSpectrumMatch>.Create((a, b) => a.RT.CompareTo(b.RT));
            // Sorts the caller's list in place; the sweep below depends on ascending RT.
            psms.Sort(comparer);
            var mzTolerance = ms1Tools.MassSelector.MassTolerance;
            var rtGroups = new Dictionary<double, List<PeptideSpectrumMatch>>();
            List<PeptideSpectrumMatch> group = null;
            var runningMaxRt = -1.0;
            for (var i = 0; i < psms.Count; i++) {
                var psm = psms[i];
                var rt = psms[i].RT;
                if (runningMaxRt < 0) {
                    runningMaxRt = rt;
                    group = new List<PeptideSpectrumMatch> { psm };
                } else if (rt > runningMaxRt + (rtSettings.RTExtractionWidth / 2.0)) {
                    if (group != null) {
                        var rtmean = MathNet.Numerics.Statistics.Statistics.Mean(group.Select(p => p.RT));
                        // If two groups share the same mean RT, the later one is dropped.
                        if (!rtGroups.ContainsKey(rtmean)) {
                            rtGroups.Add(rtmean, group);
                        }
                        runningMaxRt = -1;
                        // Resets the sweep and steps back so the current match starts the next
                        // group.
                        i--;
                    }
                } else if (group != null) {
                    group.Add(psm);
                    runningMaxRt = rt;
                }
            }
            // The last open group is never closed inside the loop, so it is added here.
            if (group != null && group.Count > 0) {
                var rtmean = MathNet.Numerics.Statistics.Statistics.Mean(group.Select(p => p.RT));
                if (!rtGroups.ContainsKey(rtmean)) {
                    rtGroups.Add(rtmean, group);
                }
            }
            foreach (var kvp in rtGroups) {
                // build the xic
                var temporalpsms = kvp.Value;
                // The group's RT span bounds the MS1 XIC; a single-match group gives a zero-width
                // span.
                var start = MathNet.Numerics.Statistics.Statistics.Minimum(temporalpsms.Select(p => p.RT));
                var end = MathNet.Numerics.Statistics.Statistics.Maximum(temporalpsms.Select(p => p.RT));
                // Extracts the MS1 chromatogram of the peptide mass plus or minus the MS1 mass
                // tolerance over that span.
                IXYData xicData = run.Sample.GetExtractedIonChromatogram(new DataExtractionSettings {
                    MSLevel = "1",
                    MZRanges = new List<Range> { new Range(peptide.MonoIsotopicMass - mzTolerance, peptide.MonoIsotopicMass + mzTolerance) },
                    RTRanges = new List<Range> { new Range(start, end) }
                });
                if (xicSmoother != null && xicSmoother.Enabled)
                    xicData = xicSmoother.Execute(xicData);
                var identifications = new PeptideIdentification(run, peptide, kvp.Value) {
                    StartRT = start,
                    RT = kvp.Key,
                    EndRT = end,
                    XicPeaks = xicPeakPicker.Execute(xicData).ToList()
                };
                // The identification scores as its best match's log score.
                identifications.Score = identifications.BestPeptideSpectrumMatch.LogScore;
                if (ValidatePrecursor != PrecursorValidationOptions.None
                    && !HasValidPrecursor(run, peptide, identifications.StartRT, identifications.EndRT, ms1Tools))
                    continue;
                yield return identifications;
            }
        }
        /// <summary>
        /// Extracts, optionally smooths and peak-picks an MS1 XIC for the peptide over the given RT
        /// span. It then requires a picked peak within tolerance of the theoretical monoisotopic
        /// m/z.
        /// </summary>
        protected virtual bool HasValidPrecursor(
            Run run,
            Peptide pep,
            double startRT,
            double endRT,
            MSDataTools ms1Tools) {
            IXYData xic = ms1Tools.Extractor.Execute(run.Sample, startRT, endRT, pep.MonoIsotopicMass, 0, 0);
            if (ms1Tools.Smoother != null && ms1Tools.Smoother.Enabled)
                xic = ms1Tools.Smoother.Execute(xic);
            var pickedPeaks = ms1Tools.PeakPicker.Execute(xic);

            // With no picked peaks, the check fails at once.
            if (pickedPeaks.Count == 0)
                return false;
            var theoreticalProfile = pep.GetIsotopicProfile();

            var mipPeak = pickedPeaks.FirstOrDefault(
                item => Math.Abs(item.MZ - theoreticalProfile.MonoIsotopicMZ)
                        < ms1Tools.MassSelector.GetMZToleranceForMassOneSide(theoreticalProfile.MonoIsotopicMZ));
            if (mipPeak == null)
                return false;

            // In MIP mode, finding the monoisotopic peak is enough.
            if (ValidatePrecursor == PrecursorValidationOptions.MIP)
                return true;

            var theoreticalPeaks = theoreticalProfile
                .GetIsotopesAbovePercentIntensityCutoff(30)
                .ToList();
            var expectedIntensities = new List<double>();
            var observedIntensities = new List<double>();
            // For each theoretical isotope of at least 30% relative intensity, records the most
            // intense picked peak within tolerance, if there is one.
            foreach (var theoreticalPeak in theoreticalPeaks) {
                var peak = pickedPeaks
                    .Where(
                        item => Math.Abs(item.MZ - theoreticalPeak.MZ)
                                < ms1Tools.MassSelector.GetMZToleranceForMassOneSide(theoreticalPeak.MZ))
                    .OrderByDescending(item => item.Intensity)
                    .FirstOrDefault();
                if (peak == null)
                    continue;
                observedIntensities.Add(peak.Intensity);
                expectedIntensities.Add(theoreticalPeak.Intensity);
            }

            // The check passes when at least one of those isotopes was matched.
            if (!observedIntensities.Any())
                return false;

            return true;
        }
        #endregion
    }

}
