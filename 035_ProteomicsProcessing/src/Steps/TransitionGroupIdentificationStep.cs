/*
 * Turns peptide-spectrum matches into peptide identifications that carry selected MS2 transitions,
 * and runs as an exported, non-shared processing step. Execute splits the matches by protein name
 * and handles the proteins in parallel. Within each protein, matches are grouped per peptide,
 * snapped to the nearest MS2 retention time and deduplicated. CollapseTemporallyProximalMatches
 * merges matches that lie close in retention time into identifications, each with an MS1 XIC and
 * optional precursor validation. PickTransitions then matches each match's MS2 peaks against a
 * fragment index built for the peptide and keeps the top N fragments by their share of total
 * intensity.
 */
using Proteomics.Core.Domain;
using SelvaTor.Core.Processing;
using System.ComponentModel;
using System.Collections.Generic;
using SelvaTor.Processing;
using SelvaTor.Core;
using System.Linq;
using System;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using ObriRia.Core.Domain;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.ComponentModel.Composition;
using Proteomics.Core.Utility;
using ObriRia.Core.Utility;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Extensions;
using System.Threading.Tasks;
using SelvaTor.Core.Utility;
using MathNet.Numerics.Statistics;

namespace Proteomics.Processing.Steps
{
    /// <summary>
    /// The transitiongroup identification step.
    /// </summary>
    [Export]
    [Export(typeof(ITransitionGroupIdentificationStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class TransitionGroupIdentificationStep : ProcessingStepBase, ITransitionGroupIdentificationStep
    {
        #region [Fields]
        /// <summary>
        /// Orders peaks by ascending m/z.
        /// </summary>
        private readonly Comparer<MSPeak> _peakMZComparer = Comparer<MSPeak>.Create((a, b) => a.MZ.CompareTo(b.MZ));

        private string _overlapResolver = OverlapResolvers.AcceptBoth;

        /// <summary>
        /// Bin width of the hash mass indexes built over MS2 peaks and fragment ions; the private
        /// setter on MassBinWidth keeps it fixed outside this class.
        /// </summary>
        private double _massBinWidth = 0.001;

        /// <summary>
        /// Distance in Th from the peptide's monoisotopic mass inside which fragments are left out
        /// of the index and MS2 peaks do not seed candidates.
        /// </summary>
        private double _isolationWindow = 25.0;

        /// <summary>
        /// Low-mass cutoff: fragments at or below it are left out of the index, and GetMS2Peaks
        /// drops MS2 peaks at or below it.
        /// </summary>
        private double _minTransitionMass = 350.0;

        /// <summary>
        /// With the default MIP, HasValidPrecursor requires only an MS1 peak at the monoisotopic
        /// m/z; None skips the check; any other value also requires at least one isotope at the 30%
        /// cutoff to be found.
        /// </summary>
        private string _validateMS1 = PrecursorValidationOptions.MIP;

        /// <summary>
        /// Budget of distinct-mass transitions returned per PSM; with zero or less,
        /// ExtractTransitionGroups returns nothing because its loop breaks before the first yield.
        /// </summary>
        private int _N = 5;

        /// <summary>
        /// Serialises appends to the shared identifications list from the parallel protein workers.
        /// </summary>
        private readonly object __PIDLOCK = new object();
        #endregion

        #region [Constructors]
        /// <summary>
        /// Initializes a new instance of the <see cref="TransitionGroupIdentificationStep" /> class.
        /// </summary>
        [ImportingConstructor]
        public TransitionGroupIdentificationStep()
        {
            Name = "Transition Group Identification Search";
        }
        #endregion

        #region [Properties]
        [PersistentParameter]
        [Category("Transition Groups")]
        [DisplayName("Take N (per PSM)")]
        [Description("The top N most intense are selected, this setting provides the N value")]
        public int N
        {
            get { return _N; }
            set
            {
                _N = value;
                NotifyPropertyChanged(() => N);
            }
        }

        [PersistentParameter]
        [Category("Transition Groups")]
        [DisplayName("Minimum m/z")]
        [Description("The cutoff m/z below which fragments are not considered for transition groups (the low-mass cutoff)")]
        public double MinTransitionMass
        {
            get { return _minTransitionMass; }
            set
            {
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
        public string OverlapResolver
        {
            get { return _overlapResolver; }
            set
            {
                _overlapResolver = value;
                NotifyPropertyChanged(() => OverlapResolver);
            }
        }

        [PersistentParameter]
        [Category("Precursor Feature")]
        [DisplayName("Precursor Isolation Window (Th, one-sided)")]
        [Description("The precursor isolation window size (Th, one-sided)")]
        public double IsolationWindow
        {
            get { return _isolationWindow; }
            set
            {
                _isolationWindow = value;
                NotifyPropertyChanged(() => IsolationWindow);
            }
        }

        [Browsable(false)]
        [Category("Precursor Feature")]
        [PersistentParameter]
        [ItemsSource(typeof(PrecursorValidationOptions))]
        [DisplayName("Validate Precursor MIP")]
        public string ValidatePrecursor
        {
            get { return _validateMS1; }
            set
            {
                _validateMS1 = value;
                NotifyPropertyChanged(() => ValidatePrecursor);
            }
        }

        [Browsable(false)]
        public double MassBinWidth
        {
            get
            {
                return _massBinWidth;
            }
            private set
            {
                _massBinWidth = value;
            }
        }
        #endregion

        #region [ProcessingStepBase Methods]
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this);
        }
        #endregion

        #region [Methods]

        public virtual IList<PeptideIdentification> Execute(
            BackgroundWorker bw,
            Run run,
            RetentionTimeSettings rtSettings,
            ISmoothing xicSmoother,
            IChromatographicPeakDetection xicPeakPicker,
            MSDataTools ms1Tools,
            MSDataTools ms2Tools,
            IList<PeptideSpectrumMatch> psms)
        {
            // The unbounded precursor tolerance keeps every MS2 scan, and these times form the
            // grid onto which PSM retention times are snapped.
            var ms2RTs = run.Sample.GetRetentionTimes(new DataExtractionSettings()
            {
                PrecursorMassTolerance = double.MaxValue,
                MSLevel = "2"
            });

            // finish equals the number of protein groups the parallel loop visits, so progress
            // runs from 1 to finish.
            int progress = 0,
                finish = psms
                        .DistinctBy(p => p.Peptide.Protein.Name)
                        .Count();

            var identifications = new List<PeptideIdentification>();

            // Each protein is an independent unit of work; only the identifications list is
            // shared, so appends to it are locked below.
            Parallel.ForEach(
                psms.GroupBy(psm => psm.Peptide.Protein.Name),
                new ParallelOptions()
                { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                (g, state) =>
            {
                progress++;
                bw.ReportProgress((int)(100.0 * progress / finish), String.Format("Generating Transition Groups ({0}/{1})", progress, finish));

                // Stopping prevents further protein groups from starting; groups already running
                // finish, and the partial list is still returned.
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                // Within a protein, each Peptide key gets its own identifications and transitions.
                foreach (var peptides in g.GroupBy(psm => psm.Peptide))
                {
                    var pepPSMs = new Dictionary<double, PeptideSpectrumMatch>();
                    // Ordering by E ascending means that when several PSMs snap to the same MS2
                    // time, the one with the smallest E is kept.
                    foreach (var psm in peptides.OrderBy(psm => psm.E))
                    {
                        // A mismatch aborts the whole parallel loop; the exception surfaces from
                        // Parallel.ForEach wrapped in an AggregateException.
                        if (psm.Charge != peptides.Key.Charge)
                        {
                            throw new Exception("peptide charge != psm charge");
                        }

                        //align RT bin to nearest experiemntal
                        psm.RT = SelvaTor.Core.Utility.SearchUtility.GetNearestNumber(ms2RTs, psm.RT);
                        // Keyed by the snapped RT, so PSMs at 10.02 and 10.04 that both snap to a
                        // scan at 10.03 leave only the first.
                        if (!pepPSMs.ContainsKey(psm.RT))
                        {
                            pepPSMs.Add(psm.RT, psm);
                        }
                    }

                    // ToList forces the lazy enumeration once, so PickTransitions and the loop
                    // below see the same identification objects.
                    var ids = CollapseTemporallyProximalMatches(run, rtSettings, xicSmoother, xicPeakPicker, ms1Tools, peptides.Key, pepPSMs.Values.ToList()).ToList();
                    // Fills Transitions on every PSM of these identifications in place.
                    PickTransitions(run, ms2Tools, ms2RTs, peptides.Key, ids);

                    foreach (var id in ids)
                    {
                        lock (__PIDLOCK)
                        {
                            identifications.Add(id);
                        }
                    }
                }
            });

            return identifications;
        }

        public void PickTransitions(Run run, MSDataTools ms2Tools, IList<double> ms2RTs, Peptide peptide, IEnumerable<PeptideIdentification> peptideIDs)
        {
            // Fragments come from the sample's MS2 fragmentation methods; the list is released
            // once indexed because only the index is used afterwards.
            var ions = peptide.GenerateFragmentIons(run.Sample.MS2FragmentationMethods).ToList();
            var index = BuildFragmentIndex(peptide, ions);
            ions = null;

            foreach (var pid in peptideIDs)
            {
                foreach (var psm in pid.PeptideSpectrumMatches)
                {
                    // Each PSM reads the spectrum at its own snapped RT, giving peaks above
                    // MinTransitionMass in ascending m/z.
                    var ms2Peaks = GetMS2Peaks(run, ms2Tools, psm.RT).ToList();

                    // ToList materialises the lazy top-N selection.
                    psm.Transitions = ExtractTransitionGroups(ms2Tools, pid, psm, index, ms2Peaks).ToList();
                }
            }
        }

        public IEnumerable<TransitionGroupMatch> ExtractTransitionGroups(
            MSDataTools ms2Tools,
            PeptideIdentification pid,
            PeptideSpectrumMatch psm,
            IMassIndex<FragmentIon> mipIndex,
            IList<MSPeak> peaks)
        {
            // Item1 is the candidate map; the peak index in Item2 is not needed here.
            var tgd = IdentifyCandidateTransitions(ms2Tools, pid, psm, mipIndex, peaks);
            var tgcandidates = tgd.Item1;
            // The denominator covers all MS2 peaks passed in, not only matched ones, so candidate
            // percentages need not sum to 100.
            var totalTGIntensity = peaks.Sum(pk => pk.Intensity);

            // relative intensity is computed as % that the tg contributes to total ms2 intensity
            foreach (var tg in tgcandidates)
            {
                var tgm = tg.Key;
                var peakList = tg.Value;
                // Each candidate list holds a single peak, so a 2,000 peak in a spectrum totalling
                // 50,000 gives RelativeIntensity 4.0.
                tgm.RawIntensity = peakList.Sum(p => p.Intensity);
                tgm.RelativeIntensity = (100.0 * tgm.RawIntensity / totalTGIntensity);
            }

            // sort by relative intensity and take top N
            var sortedTGs = tgcandidates.OrderByDescending(kvp => kvp.Key.RelativeIntensity);
            // assignedN counts only transitions whose mass is farther than the tolerance from the
            // previously returned one, so near-duplicate masses ride along without using up N.
            int assignedN = 0;
            double last = 0.0;
            foreach (var kvp in sortedTGs)
            {
                if (assignedN >= _N)
                {
                    break;
                }

                // Yielding comes before the count, so the item that fills the budget is still
                // returned, and the break happens on the next item.
                yield return kvp.Key;

                // Example with N = 2 and a 0.01 tolerance, in intensity order 500.00, 500.005,
                // 700.0: 500.00 counts (1), 500.005 does not count, and 700.0 counts (2), so three
                // transitions are returned.
                double overlap = psm.FragmentMZTolerance?.GetDeltaMZ(kvp.Key.Fragment.MonoIsotopicMass) ?? ms2Tools.MassSelector.GetMZToleranceForMassOneSide(kvp.Key.Fragment.MonoIsotopicMass);
                if (Math.Abs(kvp.Key.Fragment.MonoIsotopicMass - last) > overlap)
                {
                    assignedN++;
                }

                // last is the previous item in intensity order, not mass order, so two close
                // masses separated by a distant one both count.
                last = kvp.Key.Fragment.MonoIsotopicMass;
            }
        }

        private Dictionary<TransitionGroupMatch, List<MSPeak>> CreateTransitionCandidates(
            PeptideIdentification pid, 
            PeptideSpectrumMatch psm, 
            Dictionary<FragmentIon, List<MSPeak>> candidates, 
            Dictionary<MSPeak, HashSet<FragmentIon>> overlap)
        {
            // Fragments without peaks are dropped; each survivor becomes a new match at the PSM's
            // RT with intensity 0, which ExtractTransitionGroups fills in later, paired with the
            // most intense peak of its list.
            return candidates
                .Where(kvp => kvp.Value != null && kvp.Value.Count > 0)
                .Select(kvp => new TransitionGroupMatch(pid, kvp.Key, 0.0, psm.RT))
                .ToDictionary(
                    tgm => tgm,
                    tgm => new List<MSPeak>() { candidates[tgm.Fragment].OrderByDescending(p => p.Intensity).First() });
        }

        private (Dictionary<TransitionGroupMatch, List<MSPeak>> transitionCandidates, IMassIndex<MSPeak> ms2PeakIndex) IdentifyCandidateTransitions(
            MSDataTools ms2Tools,
            PeptideIdentification pid,
            PeptideSpectrumMatch psm,
            IMassIndex<FragmentIon> mipIndex,
            IList<MSPeak> peaks)
        {            
            var candidates = new Dictionary<FragmentIon, List<MSPeak>>();
            var overlap = new Dictionary<MSPeak, HashSet<FragmentIon>>();
            // Indexes peaks by m/z in MassBinWidth bins so that fragments can look up nearby
            // peaks.
            var index = new HashMassIndex<MSPeak>(peaks.Select(pk => (pk.MZ, pk)), MassBinWidth);

            // Peaks within IsolationWindow of the peptide mass do not seed matches, but they stay
            // in the index and can still be chosen below as a fragment's best peak.
            foreach (var peak in peaks.Where(pk => Math.Abs(pk.MZ - psm.Peptide.MonoIsotopicMass) > IsolationWindow))
            {
                // Uses the PSM's fragment tolerance when set, otherwise the MS2 selector's
                // one-sided tolerance, evaluated at the peak's m/z.
                var mzTolerance = psm.FragmentMZTolerance?.GetDeltaMZ(peak.MZ) ?? ms2Tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ);

                // Each fragment is assigned once, by the first peak that reaches it; with peaks in
                // ascending m/z, as from GetMS2Peaks, the lowest matching peak triggers the
                // assignment.
                foreach (var hit in mipIndex.GetRange(peak.MZ - mzTolerance, peak.MZ + mzTolerance).Where(i => Math.Abs(i.MonoIsotopicMass - peak.MZ) < mzTolerance && !candidates.ContainsKey(i)))
                {
                    // The tolerance is recomputed at the fragment's own mass, which can differ
                    // from the one at the triggering peak.
                    var tolerance = psm.FragmentMZTolerance?.GetDeltaMZ(hit.MonoIsotopicMass) ?? ms2Tools.MassSelector.GetMZToleranceForMassOneSide(hit.MonoIsotopicMass);

                    // overlap - just get the most intense peak
                    var maxMass = index.GetRange(hit.MonoIsotopicMass - tolerance, hit.MonoIsotopicMass + tolerance)
                        .Where(x => Math.Abs(x.MZ - hit.MonoIsotopicMass) < tolerance)
                        .OrderByDescending(x => x.Intensity)
                        .FirstOrDefault();

                    // Every hit ends up with exactly one peak: the best within this tolerance,
                    // else from the widened search below, else the triggering peak itself.
                    if (maxMass == null)
                    {
                        // no peak within the fragment tolerance, so fall back to the peak tolerance
                        var mp = index.GetRange(hit.MonoIsotopicMass - mzTolerance, hit.MonoIsotopicMass + mzTolerance)
                            .Where(x => Math.Abs(x.MZ - hit.MonoIsotopicMass) < mzTolerance)
                            .OrderByDescending(x => x.Intensity)
                            .FirstOrDefault();

                        if (mp == null)
                        {
                            candidates[hit] = new List<MSPeak>() { peak };
                        }
                        else
                        {
                            candidates[hit] = new List<MSPeak>() { mp };
                        }

                        continue;
                    }

                    candidates[hit] = new List<MSPeak>() { maxMass };
                }
            }

            return (CreateTransitionCandidates(pid, psm, candidates, overlap), index);
        }

        /// <summary>
        /// Overload that indexes fragments for the PSM's peptide.
        /// </summary>
        public IMassIndex<FragmentIon> BuildFragmentIndex(PeptideSpectrumMatch psm, IList<FragmentIon> frags)
        {
            return BuildFragmentIndex(psm.Peptide, frags);
        }

        public IMassIndex<FragmentIon> BuildFragmentIndex(Peptide p, IList<FragmentIon> frags)
        {
            var index = new HashMassIndex<FragmentIon>(MassBinWidth);
            // Target charges run from 1 to Charge − 1, with 1 always included: charge 3 gives z =
            // 1 and 2, while charge 1 or 2 gives only z = 1.
            for (int z = 1; (z == 1) || (z < p.Charge); ++z)
            {
                foreach (var ion in frags)
                {
                    // Ions already at charge z are indexed at their own mass; others are converted
                    // to z, so an ion can appear once per target charge.
                    if (z == ion.Charge)
                    {
                        // Masses at or below MinTransitionMass or within IsolationWindow of the
                        // peptide mass are skipped.
                        if (ion.MonoIsotopicMass <= MinTransitionMass || Math.Abs(p.MonoIsotopicMass - ion.MonoIsotopicMass) < IsolationWindow)
                        {
                            continue;
                        }
                        index.Add(ion.MonoIsotopicMass, ion);
                    }
                    else
                    {
                        var convert = ObriRia.Core.Utility.PeptideUtility.GetChargedMassFromDifferentCharge(ion.MonoIsotopicMass, ion.Charge, z);
                        if (convert <= MinTransitionMass || Math.Abs(p.MonoIsotopicMass - convert) < IsolationWindow)
                        {
                            continue;
                        }
                        // Charge and mass are set on a new FragmentIon built from the source, not
                        // on the source ion.
                        index.Add(convert, new FragmentIon(ion) { Charge = z, MonoIsotopicMass = convert });
                    }
                }
            }

            return index;
        }

        public IEnumerable<MSPeak> GetMS2Peaks(Run run, MSDataTools ms2Tools, double rt)
        {
            // Fetches the spectrum at this retention time, which Execute has already snapped to an
            // MS2 scan time.
            var original = run.Sample.GetSpectrum(rt, null);

            // MassSpectrum by def cannot (does not allow mutations past creation), must: create a new one with smoothed values
            if (ms2Tools.Smoother != null && ms2Tools.Smoother.Enabled)
            {
                var ys = ms2Tools.Smoother.Execute(original);
                original = new MassSpectrum(ys.XValues, ys.YValues, original);
            }

            IList<MSPeak> picked = null;
            // Centroid points become peaks directly; zero-intensity points are dropped, and no
            // peak picker runs.
            if (original.IsCentroid)
            {
                picked = new List<MSPeak>();
                for (int i = 0; i < original.Count; ++i)
                {
                    if (original.YValues[i] > 0.0)
                    {
                        picked.Add(new MSPeak(original.XValues[i], original.YValues[i], 0.0, 0.0, 0.0));
                    }
                }

                // Keeps only peaks strictly above MinTransitionMass, matching the at-or-below
                // exclusion in BuildFragmentIndex.
                return picked
                    .Where(pk => pk.MZ > MinTransitionMass)
                    .OrderBy(item => item.MZ);
            }

            // Profile data goes through the configured MS2 peak picker, with the same ordering and
            // cutoff.
            return ms2Tools
                .PeakPicker
                .Execute(original)
                .OrderBy(item => item.MZ)
                .Where(pk => pk.MZ > MinTransitionMass);
        }

        public virtual IEnumerable<PeptideIdentification> CollapseTemporallyProximalMatches(
            Run run,
            RetentionTimeSettings rtSettings,
            ISmoothing xicSmoother,
            IChromatographicPeakDetection xicPeakPicker,
            MSDataTools ms1Tools,
            Peptide peptide,
            List<PeptideSpectrumMatch> psms)
        {
            // Sorting mutates the passed list; the grouping loop depends on ascending RT.
            psms.Sort(Comparer<PeptideSpectrumMatch>.Create((a, b) => a.RT.CompareTo(b.RT)));
            // MS1 tolerance that sets the XIC m/z window around the peptide mass.
            var tol = ms1Tools.MassSelector.MassTolerance;

            var rtToPsms = new Dictionary<double, List<PeptideSpectrumMatch>>();
            List<PeptideSpectrumMatch> group = null;
            // A negative refRT marks that no group is open, so the next PSM starts one.
            double refRT = -1.0;
            for (int i = 0; i < psms.Count; ++i)
            {
                var psm = psms[i];
                var rt = psms[i].RT;
                if (refRT < 0)
                {
                    refRT = rt;
                    group = new List<PeptideSpectrumMatch> { psm };
                    continue;
                }

                // combine PSMs that are within window (half) of refRT
                if (rt > refRT + (rtSettings.RTExtractionWidth / 2))
                {
                    if (group != null)
                    {
                        // handles floating point whatnot EX: 11.40000000001
                        var meanRT = group.Select(p => p.RT).Mean();
                        // Groups with an identical mean RT keep only the first.
                        if (!rtToPsms.ContainsKey(meanRT))
                        {
                            rtToPsms.Add(meanRT, group);
                        }

                        // Resetting refRT and stepping i back revisits the PSM that broke the
                        // window, so it opens the next group.
                        refRT = -1;
                        --i;
                    }

                    continue;
                }

                if (group != null)
                {
                    group.Add(psm);
                    refRT = rt;
                }
            }

            // The last open group is never closed inside the loop, so it is stored here; with no
            // PSMs, group stays null and nothing is yielded.
            if (group != null && group.Count > 0)
            {
                var meanRT = group.Select(p => p.RT).Mean();
                if (!rtToPsms.ContainsKey(meanRT))
                {
                    rtToPsms.Add(meanRT, group);
                }
            }

            foreach (var kvp in rtToPsms)
            {
                var groupPsms = kvp.Value;

                // The identification spans the earliest to the latest PSM RT of its group, while
                // its RT is the mean used as the key.
                var rtStart = groupPsms.Select(p => p.RT).Minimum();
                var rtEnd = groupPsms.Select(p => p.RT).Maximum();
                // MS1 XIC over the peptide mass ± tol, limited to that span and optionally
                // smoothed before chromatographic peak picking.
                IXYData xic = run.Sample.GetExtractedIonChromatogram(
                    new DataExtractionSettings()
                    {
                        MSLevel = "1",
                        MZRanges = new List<Range>() { new Range(peptide.MonoIsotopicMass - tol, peptide.MonoIsotopicMass + tol) },
                        RTRanges = new List<Range>() { new Range(rtStart, rtEnd) }
                    });
                if (xicSmoother != null && xicSmoother.Enabled)
                {
                    xic = xicSmoother.Execute(xic);
                }

                var id = new PeptideIdentification(run, peptide, groupPsms)
                {
                    StartRT = rtStart,
                    RT = kvp.Key,
                    EndRT = rtEnd,
                    XicPeaks = xicPeakPicker.Execute(xic).ToList()
                };
                // Score comes from the LogScore of the best PSM as chosen by
                // PeptideIdentification.
                id.Score = id.BestPeptideSpectrumMatch.LogScore;

                // Validation runs lazily as the caller enumerates, and groups that fail it yield
                // nothing.
                if (ValidatePrecursor == PrecursorValidationOptions.None
                    || HasValidPrecursor(run, peptide, id.StartRT, id.EndRT, ms1Tools))
                {
                    yield return id;
                }
            }
        }

        protected virtual bool HasValidPrecursor(Run run, Peptide pep, double startRT, double endRT, MSDataTools ms1Tools)
        {
            // The MS1 extractor pulls its own XIC for the span, separate from the one stored on
            // the identification.
            IXYData xic = ms1Tools.Extractor.Execute(run.Sample, startRT, endRT, pep.MonoIsotopicMass);
            if (ms1Tools.Smoother != null && ms1Tools.Smoother.Enabled)
            {
                xic = ms1Tools.Smoother.Execute(xic);
            }

            var peaks = ms1Tools.PeakPicker.Execute(xic);

            // no peaks found, likely opposite signal to extraction
            if (peaks.Count == 0)
            {
                return false;
            }

            // Some picked peak must lie within the one-sided MS1 tolerance of the theoretical
            // monoisotopic m/z.
            var theoreticalProfile = ObriRia.Core.Utility.PeptideUtility.GetIsotopicProfile(pep);
            if (peaks.FirstOrDefault(item => Math.Abs(item.MZ - theoreticalProfile.MonoIsotopicMZ) < ms1Tools.MassSelector.GetMZToleranceForMassOneSide(theoreticalProfile.MonoIsotopicMZ)) == null)
            {
                return false;
            }

            // MIP mode stops after the monoisotopic check.
            if (ValidatePrecursor == PrecursorValidationOptions.MIP)
            {
                return true;
            }

            // Other modes look for each isotope passing the 30 cutoff, taking the most intense
            // peak within tolerance.
            var theoreticalPeaks = theoreticalProfile.GetIsotopesAbovePercentIntensityCutoff(30).ToList();
            var obsInt = new List<double>();
            var theoInt = new List<double>();
            foreach (var theoreticalPeak in theoreticalPeaks)
            {
                var foundPeak = peaks.Where(item => Math.Abs(item.MZ - theoreticalPeak.MZ) < ms1Tools.MassSelector.GetMZToleranceForMassOneSide(theoreticalPeak.MZ))
                    .OrderByDescending(item => item.Intensity)
                    .FirstOrDefault();
                if (foundPeak == null)
                {
                    continue;
                }

                obsInt.Add(foundPeak.Intensity);
                theoInt.Add(theoreticalPeak.Intensity);
            }

            // Validation passes when at least one such isotope is found.
            if (!obsInt.Any())
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
