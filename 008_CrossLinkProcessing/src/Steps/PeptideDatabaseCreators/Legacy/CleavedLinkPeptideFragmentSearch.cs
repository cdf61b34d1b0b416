/*
 * Searches MS2 spectra for the fragment ions of single peptides that carry a cleaved cross-linker
 * tag, and keeps peptides whose matches score below an E-value threshold. CreatePeptideDatabase
 * builds and sorts the peptide list and hands it to ReduceCandidatesInMemory, which first pools
 * the kept peaks of every MS2 scan into one sorted list with per-scan lookup tables. Each peptide
 * is then scored in parallel: CreateCleavedLinkerTagFragments and BuildTaggedFrags expand its
 * fragments with each tag, each fragment is matched at every usable charge, and ScorePSMs turns
 * the matches in each scan into scores. The scan tables are only read across threads; per-peptide
 * state stays local, and results go into a concurrent map keyed by peptide Id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using CrossLink.Processing.Algorithms;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.Legacy
{
    /// <summary>
    /// Inherits peptide generation and members such as ChargeStates and MIPOnly from the linear
    /// search, and replaces candidate reduction with a tag-aware fragment search.
    /// </summary>
    public class CleavedLinkPeptideFragmentSearch : LinearPeptideFragmentSearch
    {
        [ImportingConstructor]
        public CleavedLinkPeptideFragmentSearch(IServiceLocator serviceLocator) : base(serviceLocator)
        {
            Name = "Cleaved Link Peptide Search";
        }

        /// <summary>
        /// Copy constructor: passes the source instance to the base and sets the same display name
        /// as the other constructor.
        /// </summary>
        public CleavedLinkPeptideFragmentSearch(CleavedLinkPeptideFragmentSearch evg) : base(evg)
        {
            Name = "Cleaved Link Peptide Search";
        }

        /// <summary>
        /// Holds the selector from the last CreatePeptideDatabase call; ReduceCandidatesInMemory
        /// works from its own selector argument instead.
        /// </summary>
        protected AccurateMassSelector MS2Selector { get; set; }

        public override (IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>
            finalPeptides, int events) CreatePeptideDatabase(BackgroundWorker worker,
                Experiment exp, IRun run, ICrossLinkPeptideGenerator pg, MSDataTools ms2Tools)
        {
            CrossLinkGenerator = pg;
            MS2Selector = ms2Tools.MassSelector;

            var stopWatch = Stopwatch.StartNew();

            // Create the peptide database
            var peptides = GetIndividualPeptidesForCrossLinking(exp.Proteins.ToList(),
                exp.AminoAcidModifications.ToList())
                .ToList();

            // Ascending by monoisotopic mass; the event count returned below is the size of this
            // full list, not the number of peptides kept.
            peptides.Sort(Comparer<Peptide>.Create((a, b) => a.MonoIsotopicMass.CompareTo(b.MonoIsotopicMass)));

            return (ReduceCandidatesInMemory(worker, run, ms2Tools.MassSelector, ms2Tools.Smoother,
                ms2Tools.PeakPicker, peptides), peptides.Count);
        }

        /// <summary>
        /// Starts from the base class's persisted list and adds this instance's decorated
        /// properties to it.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var p = base.BuildSerializableParameterList();
            p.AddDecoratedProperties(this, false);
            return p;
        }

        protected override IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>
            ReduceCandidatesInMemory(BackgroundWorker worker, IRun run,
                AccurateMassSelector msmsMassSelector,
            ISmoothing msmsSmoother, ISpectralPeakDetection msmsPeakDetector, IList<Peptide> peptides,
            double percentEThreshold = 1.0)
        {
            // peakRTDict maps each kept peak to its scan's retention time, rtNumPeaksDict holds
            // each scan's kept peak count, and rtTopnPeaksDict holds the m/z values of its most
            // intense peaks.
            var peakRTDict = new Dictionary<MSPeak, double>();
            var rtNumPeaksDict = new Dictionary<double, int>();
            var rtTopnPeaksDict = new Dictionary<double, double[]>();

            var topN = OMSSAAlgorithm.DefaultTopNPeaks;
            // Both values are used only by ScorePSMs: mzRangeXLink as its m range, and the
            // tolerance taken at mass 1000 as one fixed tolerance for every score.
            var mzRangeXLink = 1200;
            var mzToleranceOMSSA = msmsMassSelector.GetMZToleranceForMass(1000);

            var scanCounter = 0;
            var rts = run.Source.GetRetentionTimes(DatabaseReducerBase.MS2ExtractionSettings);
            foreach (var rt in rts)
            {
                scanCounter++;
                // Progress here is by scan, e.g. scan 50 of 200 reports 25.
                worker.ReportProgress((int) (100.0 * scanCounter / rts.Count),
                    "Analyzing data file (" + scanCounter + "/" + rts.Count + ")");
                var ms2 = run.Source.GetSpectrum(rt, null);
                if (msmsSmoother != null)
                {
                    var smoothedCentroids = msmsSmoother.Execute(ms2);
                    ms2 = new MassSpectrum(smoothedCentroids.XValues, smoothedCentroids.YValues, ms2);
                }

                IList<MSPeak> filteredMsPeaks = null;
                // Centroided spectra are used directly, minus points with zero or negative
                // intensity; profile spectra need a peak detector, and with neither the scan adds
                // nothing.
                if (ms2.IsCentroid)
                {
                    filteredMsPeaks = new List<MSPeak>();
                    for (var i = 0; i < ms2.Count; i++)
                        if (ms2.YValues[i] > 0)
                            filteredMsPeaks.Add(new MSPeak(ms2.XValues[i], ms2.YValues[i], 0, 0, 0));
                    filteredMsPeaks = filteredMsPeaks.OrderBy(item => item.MZ).ToList();
                }
                else if (msmsPeakDetector != null)
                {
                    filteredMsPeaks = msmsPeakDetector.Execute(ms2).OrderBy(item => item.MZ).ToList();
                }

                if (filteredMsPeaks != null && filteredMsPeaks.Count != 0)
                {
                    // Keeps peaks at or above the OMSSA percent cutoff of the scan's most intense
                    // peak; e.g. with a cutoff of 5 and a maximum of 2000, peaks below 100 are
                    // dropped.
                    var maxIntensity = filteredMsPeaks.Count > 0 ? filteredMsPeaks.Max(item => item.Intensity) : 0;
                    filteredMsPeaks = filteredMsPeaks.Where(item =>
                            item.Intensity >= OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100.0 * maxIntensity)
                        .ToList();

                    // Only scans left with peaks are entered, and into all three tables together,
                    // so any retention time later reached from a peak has entries in each of them.
                    foreach (var p in filteredMsPeaks) peakRTDict.Add(p, rt);

                    rtNumPeaksDict.Add(rt, filteredMsPeaks.Count);
                    // With more than topN peaks only the topN most intense m/z values are stored;
                    // otherwise all are.
                    if (filteredMsPeaks.Count > topN)
                        rtTopnPeaksDict.Add(rt, filteredMsPeaks.OrderByDescending(item => item.Intensity).Take(topN)
                            .Select(item => item.MZ).ToArray());
                    else
                        rtTopnPeaksDict.Add(rt, filteredMsPeaks.Select(item => item.MZ).ToArray());
                }
            }

            // Pooling every scan's peaks into one list sorted with _peakMzComparer lets each
            // fragment window be fetched with one GetRange call across the whole run, with
            // peakRTDict giving each hit's scan.
            var sortedPeaks = new List<MSPeak>(peakRTDict.Keys);
            sortedPeaks.Sort(_peakMzComparer);

            var peptideIndex = 0;

            var candidateMap =
                new ConcurrentDictionary<int,
                    (Peptide, List<(double, double)>)>();

            Parallel.ForEach(peptides,
                new ParallelOptions {MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable},
                (peptide, state) =>
                {
                    // The counter is shared by all worker threads, so it is incremented
                    // atomically; progress reports may still arrive out of order.
                    Interlocked.Increment(ref peptideIndex);
                    worker.ReportProgress((int) (100.0 * peptideIndex / peptides.Count),
                        "Initial Peptide Search (" + peptideIndex + "/" + peptides.Count + ")");
                    // Break keeps later peptides from starting while earlier ones may still
                    // finish, and whatever candidateMap holds is still returned.
                    if (worker.CancellationPending)
                    {
                        state.Break();
                        return;
                    }

                    // local score map
                    var scoreMap = new Dictionary<double, List<FragmentIon>>();

                    // count variables
                    var retentionTimeCounter = new HashSet<double>();

                    // peak match map (peak, retention time)
                    var peakMatchList = new HashSet<double>();
                    // dictNMatchRT and peakMatchList are cleared for each charged fragment, while
                    // scoreMap and retentionTimeCounter accumulate over the whole peptide.
                    var dictNMatchRT = new Dictionary<double, List<MSPeak>>();

                    // These B collections collect scans where an isotope-shifted peak accompanies
                    // the match; such scans are not credited to the fragment.
                    var peakMatchListB = new HashSet<double>();
                    var dictNMatchRTB = new Dictionary<double, List<MSPeak>>();

                    // Tags are deduplicated by name and fetched again for every peptide.
                    var tags = run.Experiment.CrossLinker.GetAllCleavedTagsMassModifications()
                        .DistinctBy(m => m.Name).ToList();
                    var fragsWithTags = CreateCleavedLinkerTagFragments(run, peptide, tags);

                    var candidateCount = 0;
                    foreach (var fragIon in fragsWithTags)
                    {
                        foreach (var charge in ChargeStates)
                        {
                            // Fragments shorter than the charge are skipped, and candidateCount
                            // counts only the pairs searched; e.g. with charges 1 to 3, a
                            // 2-residue fragment adds 2.
                            if (fragIon.Sequence.Length < charge)
                                continue;
                            candidateCount++;
                            var chargedFragIon = new FragmentIon(fragIon)
                            {
                                Charge = charge,
                                MonoIsotopicMass = PeptideUtility.GetChargedMassFromDifferentCharge(
                                    fragIon.MonoIsotopicMass, fragIon.Charge, charge)
                            };
                            var singleChargeMonoIsotopicMass = chargedFragIon.MonoIsotopicMass;

                            // The window is the charged mass plus or minus the selector's
                            // one-sided tolerance at that mass.
                            var massWindowLower = new MSPeak(singleChargeMonoIsotopicMass -
                                                              msmsMassSelector.GetMZToleranceForMassOneSide(
                                                                  singleChargeMonoIsotopicMass), 0, 0, 0, 0);
                            var massWindowHigher = new MSPeak(singleChargeMonoIsotopicMass +
                                                               msmsMassSelector.GetMZToleranceForMassOneSide(
                                                                   singleChargeMonoIsotopicMass), 0, 0, 0, 0);

                            // Retrieve all peaks within mass window
                            var peaksWithinMassWindow = sortedPeaks
                                .GetRange(massWindowLower, massWindowHigher, _peakMzComparer).ToList();

                            var nMatches = peaksWithinMassWindow.Count;
                            if (nMatches > 0)
                            {
                                peakMatchList.Clear();

                                dictNMatchRT.Clear();
                                foreach (var peak in peaksWithinMassWindow)
                                {
                                    // A scan becomes a major-peak scan once any matched peak's m/z
                                    // is among its top-N values; this happens before the isotope
                                    // check, so the scan stays counted even if its match is
                                    // dropped below.
                                    var peakRT = peakRTDict[peak];
                                    if (!retentionTimeCounter.Contains(peakRT) &&
                                        rtTopnPeaksDict[peakRT].Contains(peak.MZ))
                                        retentionTimeCounter.Add(peakRT);

                                    if (!dictNMatchRT.TryGetValue(peakRT, out var matches))
                                    {
                                        matches = new List<MSPeak>();
                                        dictNMatchRT.Add(peakRT, matches);
                                    }

                                    matches.Add(peak);
                                    if (!peakMatchList.Contains(peakRT))
                                        peakMatchList.Add(peakRT);
                                }

                                peakMatchListB.Clear();
                                // Unless MIPOnly is set, looks at two positions below the mass:
                                // the average isotope spacing divided by 1 and by 2.
                                if (!MIPOnly)
                                    for (var i = 1; i <= 2; i++)
                                    {
                                        var iMS = singleChargeMonoIsotopicMass -
                                                  IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / i;

                                        var peakWindowLower = new MSPeak(
                                            iMS - msmsMassSelector.GetMZToleranceForMassOneSide(iMS), 0, 0, 0, 0);
                                        var peakWindowHigher = new MSPeak(
                                            iMS + msmsMassSelector.GetMZToleranceForMassOneSide(iMS), 0, 0, 0, 0);

                                        // Retrieve all peaks within mass window
                                        var peaksInTolerance =
                                            sortedPeaks
                                                .GetRange(peakWindowLower, peakWindowHigher, _peakMzComparer).ToList();

                                        if (peaksInTolerance.Any())
                                        {
                                            dictNMatchRTB.Clear();
                                            foreach (var peak in peaksInTolerance)
                                            {
                                                var peakRT = peakRTDict[peak];
                                                if (!dictNMatchRTB.TryGetValue(peakRT, out var matches))
                                                {
                                                    matches = new List<MSPeak>();
                                                    dictNMatchRTB.Add(peakRT, matches);
                                                }

                                                matches.Add(peak);
                                            }

                                            foreach (var key in dictNMatchRT.Keys.Intersect(dictNMatchRTB.Keys))
                                            {
                                                if (!peakMatchListB.Contains(key))
                                                {
                                                    // A scan is excluded when the lower position holds a
                                                    // peak with at least 20% of the strongest matched
                                                    // intensity in that scan; e.g. with a strongest
                                                    // match of 1000, a lower peak of 250 excludes it and
                                                    // one of 150 does not.
                                                    var maxIntensityPeak =
                                                        dictNMatchRT[key].Max(item => item.Intensity);
                                                    if (dictNMatchRTB[key].Any(item =>
                                                        item.Intensity >= 0.2 * maxIntensityPeak))
                                                        peakMatchListB.Add(key);
                                                }
                                            }
                                        }
                                    }

                                // Each scan left gets this charged fragment appended, so one
                                // fragment matched at several charges can appear more than once;
                                // ScorePSMs counts distinct masses.
                                foreach (var key in peakMatchList.Except(peakMatchListB))
                                {
                                    if (!scoreMap.TryGetValue(key, out var candidates))
                                    {
                                        candidates = new List<FragmentIon>();
                                        scoreMap.Add(key, candidates);
                                    }

                                    candidates.Add(chargedFragIon);
                                }
                            }
                        }
                    }

                    // Passes the peptide count as N, the fixed tolerance as t, the m/z range as m,
                    // the searched fragment-charge count as h and the threshold as Et.
                    var scoreMapReduced = ScorePSMs(retentionTimeCounter, rtNumPeaksDict, scoreMap, peptides.Count,
                        mzToleranceOMSSA, mzRangeXLink, candidateCount, percentEThreshold);
                    // A peptide is kept only if at least one scan scores under the threshold; if
                    // two peptides share an Id, TryAdd leaves the first entry in place.
                    if (scoreMapReduced.Count > 0)
                        candidateMap.TryAdd(peptide.Id, (peptide,
                            scoreMapReduced));
                });
            return candidateMap;
        }

        protected List<FragmentIon> CreateCleavedLinkerTagFragments(IRun run, Peptide peptide,
            List<MassModification> tags)
        {
            // Fragments are deduplicated by elemental composition and each is pointed back at its
            // peptide as precursor.
            var allFragments = PeptideUtility.GenerateFragmentIons(peptide, run.Source.MS2FragmentationMethods, false,
                    false)
                .DistinctBy(f => f.ElementalComposition).ToList();
            allFragments.ForEach(f => f.Precursor = peptide);

            var total = CrossLinkUtility.CountSites(peptide, run.Experiment.CrossLinker);
            // A peptide with no linker site gets no tagged fragments and is searched with its
            // plain fragments only.
            if (total < 1) return allFragments;

            var taggedFragments = BuildTaggedFrags(run, allFragments, tags, total);

            // Deduplicating again collapses the repeats BuildTaggedFrags yields for each tag.
            return taggedFragments.DistinctBy(f => f.ElementalComposition).ToList();
        }

        protected IEnumerable<FragmentIon> BuildTaggedFrags(IRun run, List<FragmentIon> fragments,
            List<MassModification> tags, int totalPeptideSites)
        {
            // Fragments are walked once per tag, so an untagged fragment is yielded once for every
            // tag; with an empty tag list nothing at all is yielded and the peptide has no
            // fragments to match.
            foreach (var frag in fragments)
            foreach (var tag in tags)
            {
                var fragSites = CrossLinkUtility.CountSites(frag, run.Experiment.CrossLinker);
                if (fragSites == totalPeptideSites)
                {
                    var fullFrag = new FragmentIon(frag);
                    fullFrag.ElementalModification += tag.ElementalComposition;
                    // The added mass is the tag mass plus its offset, e.g. a 500.0 fragment with a
                    // 100.0 tag and 2.0 offset becomes 602.0.
                    fullFrag.MonoIsotopicMass = fullFrag.MonoIsotopicMass + (tag.MonoisotopicMass + tag.MonoisotopicMassOffset);

                    yield return fullFrag;
                    continue;
                }
                else if (fragSites > 0)
                {
                    var tagFrag = new FragmentIon(frag);
                    tagFrag.ElementalModification += tag.ElementalComposition;
                    tagFrag.MonoIsotopicMass += tag.MonoisotopicMass + tag.MonoisotopicMassOffset;

                    yield return tagFrag;
                }

                // A fragment holding only some sites, or none, is also yielded untagged. A fragment
                // holding all of the peptide's sites is copied per tag, so tags never stack on it.
                yield return frag;
            }
        }

        /// <summary>
        /// Scores each scan's matches from the major-peak flag, the count of distinct fragment
        /// masses, the scan's peak count and the search-wide values, and returns only scans whose
        /// score falls below Et.
        /// </summary>
        protected List<(double RT, double Score)> ScorePSMs(HashSet<double> majorPeakRTs,
            IDictionary<double, int> rtNumPeaksDict, IDictionary<double, List<FragmentIon>> rtFragIndex, int N,
            double t, double m, int h, double Et)
        {
            return rtFragIndex.Select(kvp =>
                {
                    var majorPeak = majorPeakRTs.Contains(kvp.Key);
                    var fragmentsMatched = kvp.Value.DistinctBy(p => p.MonoIsotopicMass).Count();
                    var allPeaks = rtNumPeaksDict[kvp.Key];
                    double ePsm = double.MaxValue;

                    ePsm = XLinkAlgorithm.EabScore(majorPeak, N, fragmentsMatched, h, allPeaks, t, m);

                    // When the matches carry more than one distinct modification among parent ions
                    // or modified fragments, a null one counting as empty, the computed score is
                    // replaced so the result below is Et / 100, e.g. 0.01 for Et 1.0, which passes
                    // any positive threshold.
                    if (kvp.Value.Where(x => x.IsParentIon || (x.ElementalModification ?? "") != "")
                            .DistinctBy(x => x.ElementalModification).Count() > 1)
                        ePsm = N * Et / 10000;

                    // The score is scaled by 100 / N, e.g. N 2000 and ePsm 10 give 0.5, kept under
                    // Et 1.0.
                    return (kvp.Key, 100 * ePsm / N);
                })
                .Where(tpl => tpl.Item2 < Et)
                .ToList();
        }
    }
}
