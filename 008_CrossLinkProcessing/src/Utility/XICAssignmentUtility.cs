using CrossLink.Core.Domain;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace CrossLink.Processing.Utility
{
    public class XICAssignmentUtility
    {
        public XICAssignmentUtility(PrecursorDataTools tools)
        {
            Tools = tools;
        }

        public PrecursorDataTools Tools { get; }

        public IChromatographicPeakDetection XICPeakPicker => Tools.XicPeakPicker;

        public ISmoothing XICSmoother => Tools.XicSmoother;

        public IXicExtractor XICExtractor => Tools.XicExtractor;

        public ElutionTimeSelector ElutionTimeSelector => Tools.TimeSelector;

        public AccurateMassSelector XICMassSelector => new AccurateMassSelector()
        {
            MassTolerance = XICExtractor.MassTolerance,
            MassToleranceOption = XICExtractor.MassToleranceOption
        };

        public void AssignPrecursors(BackgroundWorker bw, ISample source, List<RunResult> rrs, double relativeIntensityFloor = 25.0)
        {
            // Each result contributes its best-fragment, start, apex and end times, each with its
            // theoretical profile. Duplicate times are dropped only within one result, so two
            // results at the same time both stay in the list.
            var allProfiles = rrs.SelectMany(rr => new[] { (rr.BestFragmentRT, rr.LinkedPeptide.TheoreticalIsotopicProfile), (rr.StartRT, rr.LinkedPeptide.TheoreticalIsotopicProfile), (rr.RT, rr.LinkedPeptide.TheoreticalIsotopicProfile), (rr.EndRT, rr.LinkedPeptide.TheoreticalIsotopicProfile) }
            .DistinctBy(t => t.Item1))
            .ToList();

            var xicIndex = IndexMatchTimes(bw, source, allProfiles, relativeIntensityFloor);

            if (bw.CancellationPending)
                return;

            // Each peptide pair group is handled by one task, and results are only changed by the
            // task that owns their group.
            Parallel.ForEach(rrs.ParallelGroupByToDictionary(x => x.LinkedPeptide.ModifiedPeptidePairKey()), GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var peptideAssignWindowPairs = new Dictionary<RunResult, HashSet<IIonChromatogram>>();

                foreach (var rr in kvp.Value.OrderBy(x => x.BestFragmentRT).ToList())
                {
                    // The window is seeded with the result's own StartRT and EndRT, so the later
                    // division by 1 + peakCount averages those with the matched peak bounds. For
                    // example, a start of 10 plus matched starts of 9 and 11 gives (10 + 9 + 11) /
                    // 3 = 10.
                    var asw = new ChromatographicPeak(rr.BestFragmentRT, 0, 0, rr.StartRT, rr.EndRT);
                    var peakCount = 0;
                    var localWindows = new HashSet<IIonChromatogram>();

                    foreach (var prf in rr.LinkedPeptide.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(relativeIntensityFloor))
                    {
                        var mzTol = XICMassSelector.GetMZToleranceForMassOneSide(prf.MZ);
                        // The query box runs in RT from BestFragmentRT back to StartRT and forward
                        // to EndRT, and in m/z ± tolerance. Its axis order (RT, m/z) must match
                        // the keys added to the index.
                        var rtStart = xicIndex.CreateQuery(new[] { rr.BestFragmentRT, prf.MZ }, new[] { Math.Abs(rr.BestFragmentRT - rr.StartRT), mzTol }, new[] { Math.Abs(rr.EndRT - rr.BestFragmentRT), mzTol });
                        // When several peaks fall in the box, the one whose apex is nearest the
                        // best fragment RT wins.
                        var closestMatch = xicIndex.RetrieveRangeIntersection(rtStart.Item1, rtStart.Item2).OrderBy(t => Math.Abs(t.Item2.RT - rr.BestFragmentRT)).FirstOrDefault();

                        if (closestMatch.Item2 == null)
                        {
                            // A missing isotope whose m/z is above the most intense peak plus the
                            // tolerance ends the search for this result. A miss at or below that
                            // point skips only that isotope.
                            if (prf.MZ > rr.LinkedPeptide.TheoreticalIsotopicProfile.HighestPeak.MZ + mzTol)
                                break;

                            continue;
                        }

                        asw.StartRT += closestMatch.Item2.StartRT;
                        asw.EndRT += closestMatch.Item2.EndRT;
                        localWindows.Add(closestMatch.Item1);
                        peakCount++;
                    }

                    // Fill in the assignment window's RT
                    asw.StartRT /= (1 + peakCount);
                    // This clamp keeps the averaged window containing the best fragment RT.
                    if (asw.StartRT > rr.BestFragmentRT)
                        asw.StartRT = rr.BestFragmentRT;

                    asw.EndRT /= (1 + peakCount);
                    if (asw.EndRT < rr.BestFragmentRT)
                        asw.EndRT = rr.BestFragmentRT;

                    // Let's do some housekeeping. Filter the RunResult for results that have no peaks and fill in assignment window's XIC area
                    if (localWindows.Any())
                    {
                        // Only results with at least one matched chromatogram get a new window and
                        // an area. The others keep their StartRT, EndRT and XICArea.
                        rr.StartRT = asw.StartRT;
                        rr.EndRT = asw.EndRT;
                        peptideAssignWindowPairs.Add(rr, localWindows);
                    }

                }

                // Overlaps are trimmed before the areas are computed, so each area is integrated
                // over the trimmed window.
                RemoveMPPXICOverlaps(kvp.Value);

                foreach (var rr in kvp.Value)
                {
                    if (peptideAssignWindowPairs.ContainsKey(rr))
                        rr.XICArea = peptideAssignWindowPairs[rr].Sum(x => x.GetArea(new Range(rr.StartRT, rr.EndRT)));

                    // Unassigned runresults will not modify XICArea field, hence why a default of 0 is shown
                }
            });
        }

        /// <summary>
        /// This variant only trims overlaps. It does not touch XICArea or extract anything.
        /// </summary>
        public void AssignContiguous(List<RunResult> rrs)
        {
            // Group Runresults by peptide pair
            // Order by best scan RTs

            Parallel.ForEach(rrs.ParallelGroupByToDictionary(x => x.LinkedPeptide.ModifiedPeptidePairKey(), y => y.OrderBy(x => x.BestFragmentRT).ToList()), GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var mpps = kvp.Value;

                RemoveMPPXICOverlaps(mpps);
            });
        }

        /// <summary>
        /// Remove RT windows that overlap in a manner that doesn't make sense from a DDA assay
        /// </summary>
        /// <param name="mpps"></param>
        private void RemoveMPPXICOverlaps(List<RunResult> mpps)
        {
            // Remove overlapping peptide fragment groups for linears and crosslinks
            foreach (var g in mpps.GroupBy(x => x.Charge).ToList())
            {
                // The first result in a charge group decides whether the whole group is handled as
                // linear.
                if (g.First().LinkedPeptide.Type == CrossLinkType.Free)
                {
                    // Remove Overlaps between MPPs of same alpha_beta configurations

                    // First, let's just get the runresults in the exact same place
                    RemoveElutionOverlaps(g);
                }
                else
                {
                    foreach (var zppGroup in g.GroupBy(x => x.CrossLinkSites.WhereOrFallback(s => s.IsValid, siteEnum =>
                    {
                        var sites = siteEnum.OrderByDescending(s => s.SiteScore).ToList();
                        // The top-scoring site is always kept. Up to two more are kept only while
                        // each differs from the one before by more than 0.75 relative to 1 + the
                        // larger score. For example, scores 10 then 1 give 9 / 11 ≈ 0.82, so the
                        // second is kept.
                        return sites.TakeWhile((s, i) => i < 3 && (i == 0 || Math.Abs(sites[i - 1].SiteScore - s.SiteScore) / (1 + Math.Max(sites[i - 1].SiteScore, s.SiteScore)) > 0.75));
                    }).Select((s, acc) => s.GetURPKey()).OrderBy(k => k).Aggregate((acc, k) => acc + "_" + k)).ToList())
                    {
                        // First, let's just get the runresults in the exact same place
                        RemoveElutionOverlaps(zppGroup);
                    }
                }
            }
        }

        /// <summary>
        /// Remove any elution overlaps in a mpp run result group
        /// </summary>
        /// <param name="zppGroup"></param>
        private void RemoveElutionOverlaps(IEnumerable<RunResult> zppGroup)
        {
            // Only neighbours in best-fragment-RT order are compared, so each window is trimmed at
            // most against the results just before and after it.
            var l = zppGroup.OrderBy(x => x.BestFragmentRT).ToList();

            if (l.Count == 0)
                return;

            for (int i = 0; i < l.Count - 1; i++)
            {
                var rr1 = l[i];
                var xWindow = new Range(rr1.StartRT, rr1.EndRT);
                var rr2 = l[i + 1];
                var yWindow = new Range(rr2.StartRT, rr2.EndRT);

                if (!xWindow.OverlapsRange(yWindow))
                {
                    // Separate windows closer than ElutionWidth are joined at the midpoint of the
                    // gap. For example, 5.0 and 5.2 with a width of 0.5 both become 5.1. Wider
                    // gaps are left as they are.
                    var mean = (xWindow.Maximum + yWindow.Minimum) / 2;
                    if (yWindow.Minimum - xWindow.Maximum < ElutionTimeSelector.ElutionWidth)
                    {
                        rr1.EndRT = mean;
                        rr2.StartRT = mean;
                    }
                    continue;
                }

                // Rewrite the RT so both windows meet at the mean of their best fragment RTs
                var bestRT = (rr1.BestFragmentRT + rr2.BestFragmentRT) / 2;
                rr1.EndRT = bestRT;
                rr2.StartRT = bestRT;
            }
        }


        /// <summary>
        /// Create a zipped index of the peaks the matching algorithm will need to search for matches against the theoretical isotopic profiles of MSescan MPPs/files.
        /// </summary>
        /// <param name="profiles"></param>
        /// <returns></returns>
        public NDIndex<(IIonChromatogram, ChromatographicPeak)> IndexMatchTimes(BackgroundWorker bw, ISample source, IList<(double, IsotopicProfile)> profiles, double relativeIntensityFloor = 25)
        {
            if (relativeIntensityFloor >= 100)
                throw new ArgumentOutOfRangeException("The number of isotopes requested is less than 1 (%I >= 100%). The XIC of nothing is undefined.");

            // A floor below 1 is read as a fraction and scaled to a percent. For example, 0.25
            // becomes 25.
            if (relativeIntensityFloor < 1)
            {
                relativeIntensityFloor = relativeIntensityFloor * 100;
                if (relativeIntensityFloor >= 100)
                    relativeIntensityFloor = relativeIntensityFloor / 100;
            }

            // Isotope masses are binned, and each bin collects every elution time that asked for
            // that mass. This gives one extraction per bin instead of one per profile.
            var isotopeTimes = new HashMassWithUniqueValuesIndex<double>(XICMassSelector.GetMZToleranceForMassOneSide(1000));

            // First, let's iterate over each time in the profile list to compile a list of isotopes in the MPPs selected.
            var c = profiles.Count;
            var fin = c;
            var prog = 0;

            Parallel.ForEach(profiles, GlobalPerformanceSettings.Default.PForOptions, (tpl, state) =>
            {
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                bw.ReportProgress((int)(100d * ++prog / fin), $"Creating XIC extraction plan.. ({prog}/{fin})");

                var (rt, profile) = tpl;

                foreach (var peak in profile.GetIsotopesAbovePercentIntensityCutoff(relativeIntensityFloor))
                {
                    // The lock is needed because the bin index is filled from parallel tasks.
                    lock (isotopeTimes)
                    {
                        isotopeTimes.Add(peak.MZ, rt);
                        // second transaction, there should be no concern for duplicate points where the distance between isotopes is v. small.
                        // There is a low risk of "skipping" isotope targets as even for the same peptide, the chance of the same I% isotope peak falling into the given mass tolerance window is low but real (noise)
                        // These are glossed over, instead of doing the lazier but more costly thing of tracking a list for each XIC
                    }
                }
            });

            // Next, let's Create an index based on the array order of each of the bins for the elution times of each XIC
            var xicPeakIndex = new NDIndex<(IIonChromatogram, ChromatographicPeak)>(2);

            // The progress counters are reset here so the second phase reports its own percentage.
            c = isotopeTimes.BinCount;
            fin = c;
            prog = 0;
            Parallel.ForEach(isotopeTimes.Bins, GlobalPerformanceSettings.Default.PForOptions, (bin, state) =>
            {
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                bw.ReportProgress((int)(100d * ++prog / fin), $"Extracting XICs ({prog}/{fin})");


                var mzTol = XICMassSelector.GetMZToleranceForMassOneSide(bin.Item1);
                // One m/z window is used per bin, centred on the bin mass with the one-sided
                // tolerance.
                var mzRange = new List<Range>() { new Range(bin.Item1 - mzTol, bin.Item1 + mzTol) };

                var timeRanges = GetExtractionTimeRanges(bin);

                var rawXIC = source.GetExtractedIonChromatogram(new DataExtractionSettings()
                {
                    MSLevel = "1",
                    AggregationType = DataAggregationType.Default,
                    IonMobility = 0,
                    PrecursorMass = 0,
                    IonMobilityTolerance = double.MaxValue,
                    PrecursorMassTolerance = double.MaxValue,
                    MZRanges = mzRange,
                    RTRanges = timeRanges
                });

                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                // Each merged time range is cut out, smoothed and picked on its own, so peaks
                // never span two ranges.
                foreach (var rng in timeRanges)
                {
                    // Let's cut the region out of the xic
                    var tmp = rawXIC.XValues.Select((rt, idx) => (rt, idx)).Where(t => rng.ContainsValue(t.Item1))
                    .Select(t => (t.Item1, rawXIC.YValues[t.Item2])).ToList();

                    // Second, let's copy it into a temporary array and smooth it as dictated in the settings
                    var xic
                    = new IonChromatogram(rawXIC.StartMZ, rawXIC.EndMZ, rawXIC.Level, rawXIC.PrecursorMass, rawXIC.IonMobility,
                            tmp.Select(t => t.Item1).ToArray(),
                            tmp.Select(t => t.Item2).ToArray());

                    if (XICSmoother != null && XICSmoother.Enabled)
                    {
                        var tmpXy = XICSmoother.Execute(xic);
                        xic
                            = new IonChromatogram(xic.StartMZ, xic.EndMZ, xic.Level, xic.PrecursorMass, xic.IonMobility, tmpXy.XValues, tmpXy.YValues);
                    }

                    // Thirdly, let's grab the peaks from the MPP's XIC and find if any are along our peak's array index
                    var tmpPeaks
                    = XICPeakPicker.Execute(xic)
                      .Where(p => p.Intensity > 1).ToList();

                    if (!tmpPeaks.Any())
                        continue;

                    foreach (var peak in tmpPeaks)
                        xicPeakIndex.Add(new[] { peak.RT, bin.Item1 }, (xic, peak));
                }
            });

            return xicPeakIndex;
        }

        /// <summary>
        /// Returns the merged time ranges around each elution time of a bin, to be used for the XIC extraction
        /// </summary>
        /// <param name="bin"></param>
        /// <returns></returns>
        private IList<Range> GetExtractionTimeRanges((double, ICollection<double>) bin)
        {
            IList<Range> p = new List<Range>();

            foreach (var tm in bin.Item2)
            {
                // The half-width is twice ElutionWidth, but never less than 2. For example, a
                // width of 0.5 gives ±2 and a width of 3 gives ±6.
                var rng = new Range(
                    (tm - Math.Max(2, 2 * ElutionTimeSelector.ElutionWidth)),
                    (tm + Math.Max(2, 2 * ElutionTimeSelector.ElutionWidth)));

                p = Range.AddAndMerge(p, rng);
            }

            // Ranges closer together than that same half-width are merged, which cuts down the
            // number of separate cuts per chromatogram.
            p = Range.MergeRanges(p, Math.Max(2, 2 * ElutionTimeSelector.ElutionWidth));

            return p;
        }
    }
}
