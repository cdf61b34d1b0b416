/*
 * Matches theoretical cross-linked peptide fragments against fragment spectra and keeps, for each
 * candidate and retention time, only the fragments whose isotopic envelopes are actually seen.
 * Search drives the flow. Scan groups the candidates by charged peptide key and generates
 * fragments once per group. For each retention time, ScanSpectrum pairs spectrum peaks with
 * fragment masses, optional neutral-loss variants are added, and peaks on the precursor are
 * dropped. Search then confirms envelopes through MatchIsotopicEnvelopes and PickProfile, applies
 * the minimum-fragment thresholds and writes the survivors into RunResult.RTFragmentMap, which the
 * feature extraction methods and SetMatchedSpectrum read later. Picked peak lists are cached per
 * retention time, and denoisers are pooled in a locked stack so calls can run in parallel.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction;
using CrossLink.Processing.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps.Algorithms;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public class NaiveCrossLinkAnnotator
    {

        /// <summary>
        /// Peak lists from GetSpectrumPeaks, keyed by retention time; the concurrent type lets
        /// parallel callers read and fill it, and nothing in this class clears it.
        /// </summary>
        ConcurrentDictionary<double, IList<MSPeak>> _peakCache;
        /// <summary>
        /// Tools comes from the feature validator, so every mass tolerance used here matches the
        /// one that validator uses.
        /// </summary>
        public NaiveCrossLinkAnnotator(IRun run, IsotopicFeatureFilterer<FragmentFeature> featureValidator, double percentRelativeIntensityThreshold, int minFragsRequired, int numFragEvents, bool excludeY1s, bool featureDenoise, bool neutralLossFrags)
        {
            NumberOfFragmentationEvents = numFragEvents;
            Run = run;
            Tools = featureValidator.Tools;
            MinimumFragmentsRequired = minFragsRequired;
            PercentRelativeIntensityThreshold = percentRelativeIntensityThreshold;
            IsotopeCLAM = featureValidator;
            ExcludeY1s = excludeY1s;
            FeatureDrivenDenoising = featureDenoise;
            SearchNeutralLossFrags = neutralLossFrags;

            // The stack capacity is the logical core count, but only one denoiser is built up
            // front; FeatureDrivenDenoise creates more on demand with a different constructor.
            Denoisers = new Stack<FeatureDrivenSpectrumFilter>(GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable);
            Denoisers.Push(new FeatureDrivenSpectrumFilter(run.Experiment, run.Source.MS2FragmentationMethods, Tools, 150d));

            _peakCache = new ConcurrentDictionary<double, IList<MSPeak>>();
            FragmentSetExtractor = new AllFragmentsExtractor(Tools, run.Experiment.CrossLinker);
        }

        public IFragmentSetExtractor FragmentSetExtractor { get; set; }

        public bool SearchNeutralLossFrags { get; set; }

        /// <summary>
        /// Passed as the MSLevel of the extraction settings each time GetSpectrumPeaks reads a
        /// spectrum.
        /// </summary>
        public string SearchMSLevel { get; set; } = "2";

        public bool FeatureDrivenDenoising { get; set; }

        /// <summary>
        /// Search uses this both as the overall threshold and, halved and rounded away from zero,
        /// as the per-peptide threshold.
        /// </summary>
        public int MinimumFragmentsRequired { get; }
        public int NumberOfFragmentationEvents { get; }
        public bool ExcludeY1s { get; set; }
        /// <summary>
        /// Given in percent: MatchIsotopicEnvelopes divides it by 100, while
        /// ExtractIsotopicFeatures and the overlap solver receive it as is.
        /// </summary>
        public double PercentRelativeIntensityThreshold { get; }

        public IRun Run { get; }

        public MSDataTools Tools { get; }

        public IsotopicFeatureFilterer<FragmentFeature> IsotopeCLAM { get; }

        /// <summary>
        /// Pool of denoisers shared by threads; every access goes through lock (Denoisers) in
        /// FeatureDrivenDenoise.
        /// </summary>
        public Stack<FeatureDrivenSpectrumFilter> Denoisers { get; }

        public HashMassIndex<MSPeak> CreatePeakIndex(IEnumerable<MSPeak> database)
        {
            // Keyed by m/z, with the same 0.0001 index setting used by every HashMassIndex built
            // in this class.
            return new HashMassIndex<MSPeak>(database.Select(p => (p.MZ, p)), 0.0001);
        }

        /// <summary>
        /// This method takes Cross-Link Peptides and generates the collection of CrossLinkFragments that are theoretically possible 
        /// for the given cross-linked peptideand the set of cleavable bonds from the experiment.
        /// </summary>
        /// <param name="xlp">The cross-linked peptide.</param>
        public List<CrossLinkFragment> GenerateFragments(CrossLinkPeptide xlp)
        {
            // NumberOfFragmentationEvents is passed through, so its value sets which fragment set
            // the utility builds.
            return ExperimentalCrossLinkUtility.GenerateFragments(Run, xlp, NumberOfFragmentationEvents);
        }

        /// <summary>
        /// This method takes an experimental spectrum along with a database of CrossLinkFragments, and identifies any 
        /// matches of peaks in the spectrum to known fragments. This may return multiple MSPeaks mapping to a single Fragment,
        /// as the search employed is greedy in mass, and <see cref="NaiveCrossLinkAnnotator.MatchIsotopicEnvelopes(Dictionary{MSPeak, List{CrossLinkFragment}}, HashMassIndex{MSPeak}, bool)"/> will
        /// need to be called on the result to ensure valid matches.
        /// </summary>
        /// <param name="rt">The retention time of the experimental spectrum.</param>
        /// <param name="frags">A database of deisotoped CrossLinkFragments.</param>
        /// <returns></returns>
        Dictionary<MSPeak, List<CrossLinkFragment>> ScanSpectrum(double rt, HashMassIndex<CrossLinkFragment> frags)
        {
            // Peaks with no matching fragment get no entry, so an empty spectrum gives an empty
            // dictionary.
            var mipMatches = new Dictionary<MSPeak, List<CrossLinkFragment>>();
            var peaks = GetSpectrumPeaks(rt);
            for (var i = 0; i < peaks.Count; i++)
            {
                // The index is queried at twice the one-sided tolerance, and the exact test below
                // then uses the tolerance computed at each fragment's own mass. For example, with
                // a tolerance of 0.01 at a peak at 500.00 the query covers 499.98 to 500.02, and a
                // fragment at 500.015 survives only if its own tolerance exceeds 0.015.
                var mz = Tools.MassSelector.GetMZToleranceForMassOneSide(peaks[i].MZ);
                var candidateFrags = frags.GetRange(peaks[i].MZ - (2 * mz), peaks[i].MZ + (2 * mz));
                // The fragment's MonoIsotopicMass is compared directly with the peak m/z, because
                // the fragment index is keyed by that value.
                var obs = candidateFrags.Where(h => Math.Abs(h.MonoIsotopicMass - peaks[i].MZ) < Tools.MassSelector.GetMZToleranceForMassOneSide(h.MonoIsotopicMass)).ToList();

                if (obs.Any())
                {
                    mipMatches[peaks[i]] = obs;
                }
            }
            return mipMatches;
        }

        /// <summary>
        /// Scans the fragment spectra of the given candidates and keeps, for each retention time, the fragments
        /// whose isotopic envelopes were matched, provided the minimum fragment requirements are met.
        /// </summary>
        /// <param name="candidates">The set of cross-link site matches deriving from a given condensed spectrum.</param>
        public void Search(List<RunResult> candidates)
        {
            // Scan must run first: it also fills each candidate's expected-fragment counts before
            // any filtering happens.
            var crosslinkSpectrumMatchDict = Scan(candidates);
            // The caller's list is changed in place to hold only candidates with at least one
            // matched peak at some retention time; every other candidate is dropped.
            candidates.Clear();
            candidates.AddRange(crosslinkSpectrumMatchDict.Values.SelectMany(v => v.Keys).Distinct());
            candidates.TrimExcess();

            foreach (var rt in crosslinkSpectrumMatchDict.Keys.ToList())
            {
                var spectrum = GetSpectrumPeaks(rt);
                var precCharge = Run.Source.GetSpectrumInfo(rt).PrecursorCharge;
                // The peak index is built once per retention time and reused for every candidate
                // scanned there.
                var idx = CreatePeakIndex(spectrum);

                foreach (var rr in crosslinkSpectrumMatchDict[rt].Keys.ToList())
                {
                    var mipMap = MatchIsotopicEnvelopes(crosslinkSpectrumMatchDict[rt][rr], idx, ExcludeY1s);
                    // The map has one entry per monoisotopic peak with a confirmed envelope, so
                    // this counts matched peaks rather than fragments.
                    if (mipMap.Count >= MinimumFragmentsRequired)
                    {
                        var obs = mipMap.SelectMany(x => ToFeatures(x.Value)).ToList();
                        if (obs.GreaterThanUniqueObservations(MinimumFragmentsRequired) && obs.GreaterThanUniqueSequences(MinimumFragmentsRequired))
                        {
                            // Inner and internal fragments count toward the first test but must
                            // not be needed to pass the second one.
                            var noInnerObs = obs.Where(f => !f.Fragment.IsInner && !f.Fragment.IsInternal).ToList();
                            if (noInnerObs.GreaterThanUniqueObservations(MinimumFragmentsRequired) && noInnerObs.GreaterThanUniqueSequences(MinimumFragmentsRequired))
                            {
                                // For example, a requirement of 3 gives 1.5, which rounds to 2; a
                                // requirement of 5 gives 3, and a requirement of 4 gives 2.
                                var halfReq = (int)Math.Round(MinimumFragmentsRequired * 0.5, MidpointRounding.AwayFromZero);
                                // The alpha peptide must always meet the half requirement, while
                                // the beta peptide is checked only when it exists.
                                if (noInnerObs.GetAlphaFragments().GreaterThanUniqueObservations(halfReq)
                                    && noInnerObs.GetAlphaFragments().GreaterThanUniqueSequences(halfReq)
                                    && (rr.LinkedPeptide.BetaPeptide == null
                                        || (noInnerObs.GetBetaFragments().GreaterThanUniqueObservations(halfReq)
                                            && noInnerObs.GetBetaFragments().GreaterThanUniqueSequences(halfReq))))
                                {
                                    // Stores every distinct matched fragment, including inner and
                                    // internal ones, and replaces any earlier list for this
                                    // retention time.
                                    rr.RTFragmentMap[rt] = obs.Select(f => f.Fragment).Distinct().ToList();
                                }
                            }
                        }
                    }
                }
            }
        }

        public IEnumerable<FragmentFeature> ToFeatures(Dictionary<CrossLinkFragment, (IsotopicProfile expectedProfile, IsotopicProfile observedProfile)> fragMatches)
        {
            // Fragments that shared a feature key in MatchIsotopicEnvelopes also share the same
            // profile objects, so their features carry the same peaks.
            return fragMatches.Select(f => new FragmentFeature(f.Key, f.Value.expectedProfile.Peaks.OrderBy(p => p.MZ).ToList(), f.Value.observedProfile.Peaks.OrderBy(p => p.MZ).ToList()));
        }

        /// <summary>
        /// Scans a list of Cross-Link Site Matches against the provided experimental spectrum which has been
        /// transformed to fit the CrossLinkSiteMatch format.
        /// </summary>
        /// <param name="candidates">The set of cross-link site matches deriving from a given condensed spectrum.</param>
        Dictionary<double, Dictionary<RunResult, Dictionary<MSPeak, List<CrossLinkFragment>>>> Scan(List<RunResult> candidates)
        {
            // Candidates with the same charged peptide key get the same fragments, so fragment
            // generation runs once per group.
            var groups = candidates.GroupBy(x => x.LinkedPeptide.ChargedPeptideKey(true));
            var crplr = new Dictionary<double, Dictionary<RunResult, Dictionary<MSPeak, List<CrossLinkFragment>>>>();

            foreach (var xlg in groups)
            {
                var frags = GenerateFragmentsAndUpdateExpectedCounts(xlg);
                var indexedFrags = new HashMassIndex<CrossLinkFragment>(frags.Select(f => (f.MonoIsotopicMass, f)), 0.0001);
                // Maps each fragment retention time to the group members that list it, so each
                // spectrum is scanned once per group.
                var rtRRs = xlg.SelectMany(rr => rr.FragmentRetentionTimes.Select(rt => (rr, rt))).GroupBy(t => t.rt).ToDictionary(g => g.Key, g => g.Select(t => t.rr).ToList());

                // Retention times are visited in ascending order; the peak cache means a spectrum
                // seen by another group is not picked again.
                foreach (var rt in rtRRs.Keys.OrderBy(x => x).ToList())
                {
                    var mipMap = ScanSpectrum(rt, indexedFrags);
                    if (mipMap is null || mipMap.Count < 1)
                    {
                        continue;
                    }

                    if (SearchNeutralLossFrags)
                    {
                        // Neutral-loss matches are added before precursor filtering, so they are
                        // filtered the same way as the other matches.
                        AddNeutralLossComplementFeaturesInPlace(mipMap, rt);
                    }
                    // Only the first candidate at this retention time is used, and the check below
                    // throws if the group had more than one there.
                    var rr = rtRRs[rt][0];
                    RemoveFeaturesOverlappingPrecursorPeaks(rr, mipMap, rtRRs, rt);

                    // The outer dictionary is shared across groups, so different groups that meet
                    // at the same retention time get separate inner entries.
                    if (!crplr.ContainsKey(rt))
                    {
                        crplr[rt] = new Dictionary<RunResult, Dictionary<MSPeak, List<CrossLinkFragment>>>();
                    }
                    crplr[rt][rr] = mipMap;

                    // The check runs after the entry is stored, but the exception stops the whole
                    // Scan anyway.
                    if (rtRRs[rt].Count > 1)
                    {
                        throw new Exception("Duplicate xls found at same RT, something has gone wrong.");
                    }
                }
            }
            return crplr;
        }

        void AddNeutralLossComplementFeaturesInPlace(Dictionary<MSPeak, List<CrossLinkFragment>> mipMap, double rt)
        {
            // Water and ammonia loss variants are built only from fragments that already matched a
            // peak, so a loss is searched only when its parent was seen.
            var lossFrags = new HashMassIndex<CrossLinkFragment>(0.0001);
            foreach (var kvp in mipMap)
            {
                foreach (var f in kvp.Value)
                {
                    var lossFrag = new CrossLinkFragment(f.Precursor, f.AlphaFragment, f.BetaFragment, f.MassModification, f.SecondaryMassModification, f.Charge, f.Type, MassModification.H2OLoss);
                    lossFrags.Add(lossFrag.MonoIsotopicMass, lossFrag);
                    lossFrag = new CrossLinkFragment(f.Precursor, f.AlphaFragment, f.BetaFragment, f.MassModification, f.SecondaryMassModification, f.Charge, f.Type, MassModification.NH3Loss);
                    lossFrags.Add(lossFrag.MonoIsotopicMass, lossFrag);
                }
            }
            // Rescans the same cached peak list, and the hits are merged into the existing
            // per-peak lists.
            var mips = ScanSpectrum(rt, lossFrags);
            foreach (var pair in mips)
            {
                if (!mipMap.ContainsKey(pair.Key))
                {
                    mipMap[pair.Key] = new List<CrossLinkFragment>(pair.Value.Count);
                }
                mipMap[pair.Key].AddRange(pair.Value);
            }
        }

        void RemoveFeaturesOverlappingPrecursorPeaks(RunResult rr, Dictionary<MSPeak, List<CrossLinkFragment>> mipMap, Dictionary<double, List<RunResult>> rtRRs, double rt)
        {
            // Indexes the candidate's theoretical precursor isotopes with at least 1% intensity.
            var preIdx = new HashMassIndex<MSPeak>(rr.LinkedPeptide.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(1).Select(p => (p.MZ, p)), 0.0001);
            foreach (var peak in mipMap.Keys.ToList())
            {
                // A peak is removed only when it lies within 1 of the candidate's MonoIsotopicMass
                // and also matches one of those isotopes within tolerance. The index is searched
                // at 1.15 times the tolerance before the exact test.
                if (Math.Abs(peak.MZ - rtRRs[rt][0].MonoIsotopicMass) <= 1d && preIdx.GetRange(peak.MZ - (1.15 * Tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ)), peak.MZ + (1.15 * Tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ))).Any(p => Math.Abs(p.MZ - peak.MZ) < Tools.MassSelector.GetMZToleranceForMassOneSide(p.MZ)))
                {
                    //remove it, it's a monoisotopic peak of the precursor; we likely didn't isolate the precursor then
                    mipMap.Remove(peak);
                }
            }
        }

        List<CrossLinkFragment> GenerateFragmentsAndUpdateExpectedCounts(IGrouping<string, RunResult> xlg)
        {
            // Every member of the group shares the charged peptide key, so the first member's
            // peptide stands for all of them.
            var frags = GenerateFragments(xlg.First().LinkedPeptide);
            foreach (var rr in xlg)
            {
                #region Count Expected Fragments and Observed Fragments For Peptide

                (rr.NumPossibleFragments, rr.NumPossibleFragmentsAlpha, rr.NumPossibleFragmentsBeta) = rr.CalculateExpectedCounts(frags);
                (rr.NumPossibleSimpleFragments, rr.NumPossibleSimpleFragmentsAlpha, rr.NumPossibleSimpleFragmentsBeta) = rr.CalculateExpectedCounts(frags.Where(f => !f.IsInner && !f.IsInternal).ToList());
                (rr.NumPossibleFreeFragments, rr.NumPossibleFreeFragmentsAlpha, rr.NumPossibleFreeFragmentsBeta) = rr.CalculateExpectedCounts(frags.Where(f => f.Type == CrossLinkType.Free && !f.IsInternal).ToList());
                // Linked counts leave out internal and inner fragments, and for a Free peptide
                // they copy the free counts instead.
                if (rr.LinkedPeptide.Type != CrossLinkType.Free)
                {
                    (rr.NumPossibleLinkedFragments, rr.NumPossibleLinkedFragmentsAlpha, rr.NumPossibleLinkedFragmentsBeta) = rr.CalculateExpectedCounts(frags.Where(f => f.Type != CrossLinkType.Free && !f.IsInternal && !f.IsInner).ToList());
                }
                else
                {
                    var nFree = rr.NumPossibleFreeFragments;
                    var aFree = rr.NumPossibleFreeFragmentsAlpha;
                    var bFree = rr.NumPossibleFreeFragmentsBeta;
                    rr.NumPossibleLinkedFragments = nFree;
                    rr.NumPossibleLinkedFragmentsAlpha = aFree;
                    rr.NumPossibleLinkedFragmentsBeta = bFree;
                }

                #endregion Count Expected Fragments and Observed Fragments For Peptide
            }

            return frags;
        }

        /// <summary>
        /// For every candidate inside the CrossLinkPepReducedSearchResult object it calculates the theoretical isotopic distribution
        /// given the peptide mass and charge. It then iterates from lowest peptide peak to the highest peptide peak in the distribution,
        /// searching for peaks in the spectrum that are within a given error tolerance (by comparison to the <see cref="PercentRelativeIntensityThreshold"/>.
        /// Any peaks found to match the isotopic distribution are selected for peak reduction, while any that do not are rejected.
        ///
        /// In the case of multi-modified peptides, this procedure may reduce the number of results down to a unique set
        /// </summary>
        /// <param name="mipMap">Candidate fragments per monoisotopic peak</param>
        /// <param name="spectrum">A deisotoped, difference-reduced, spectrum</param>
        /// <param name="excludeY1s">Whether free y1 fragments are skipped</param>
        public Dictionary<MSPeak, Dictionary<CrossLinkFragment, (IsotopicProfile expectedProfile, IsotopicProfile observedProfile)>> MatchIsotopicEnvelopes(Dictionary<MSPeak, List<CrossLinkFragment>> mipMap, HashMassIndex<MSPeak> spectrum, bool excludeY1s)
        {
            Dictionary<MSPeak, Dictionary<CrossLinkFragment, (IsotopicProfile expectedProfile, IsotopicProfile observedProfile)>> mipcrossLinkFragMap = new Dictionary<MSPeak, Dictionary<CrossLinkFragment, (IsotopicProfile expectedProfile, IsotopicProfile observedProfile)>>();
            // The predictor is built once per call and reused for every group below.
            var profileFactory = new PoissonIsotopicDistributionPredictor();
            foreach (var kvp in mipMap)
            {
                var mip = kvp.Key;
                var fs = kvp.Value;
                // Fragments with the same FeatureKey share one predicted profile and one picked
                // profile, so the spectrum is searched once per key.
                foreach (var group in fs.GroupBy(f => f.FeatureKey))
                {
                    var firstFragEvent = group.First();

                    // The percent threshold is turned into a fraction here.
                    var expectedProfile = profileFactory.GetIsotopicDistribution(firstFragEvent.MonoIsotopicMass, firstFragEvent.Charge, PercentRelativeIntensityThreshold / 100d, 1);
                    // The observed envelope is anchored on this map entry's peak, which becomes
                    // its monoisotopic peak.
                    var observedProfile = PickProfile(expectedProfile, spectrum, Tools, mip);
                    if (observedProfile is null || observedProfile.IsEmpty)
                    {
                        continue; //no peak or nothing that matches forward, not worth looking through dictionaries
                    }
                    if (!mipcrossLinkFragMap.ContainsKey(mip))
                    {
                        mipcrossLinkFragMap.Add(mip, new Dictionary<CrossLinkFragment, (IsotopicProfile expectedProfile, IsotopicProfile observedProfile)>());
                    }
                    foreach (var f in group)
                    {
                        // Falls back to the beta ion when the fragment has no alpha part.
                        FragmentIon alpha = f.AlphaFragment ?? f.BetaFragment;
                        // With excludeY1s set, free y1 ions are skipped even when their envelope
                        // matched.
                        if (excludeY1s && f.IsFree && alpha.Number == 1 && alpha.Type == IonType.Y)
                        {
                            continue;
                        }
                        // A fragment keeps the first profile pair it was matched with, so a
                        // duplicate in the list does not overwrite it.
                        if (!mipcrossLinkFragMap[mip].ContainsKey(f))
                        {
                            mipcrossLinkFragMap[mip].Add(f, (expectedProfile, observedProfile));
                        }
                    }

                }
            }
            // A peak whose fragments were all skipped as y1 ions is left with an empty inner
            // dictionary, and this loop removes it.
            foreach (var pair in mipcrossLinkFragMap.Keys.ToList())
            {
                if (mipcrossLinkFragMap[pair].Count < 1)
                {
                    mipcrossLinkFragMap.Remove(pair);
                }
            }
            return mipcrossLinkFragMap;
        }

        public IList<MSPeak> GetSpectrumPeaks(double rt)
        {
            // A cache hit returns the same list instance, so callers share it and must not change
            // it.
            if (_peakCache.TryGetValue(rt, out var peaks))
            {
                return peaks;
            }
            // The precursor tolerance is set to MaxValue, so the spectrum is taken by retention
            // time alone.
            var spec = Run.Source.GetSpectrum(rt, new DataExtractionSettings { PrecursorMassTolerance = double.MaxValue, MSLevel = SearchMSLevel });
            // Smoothing runs only on profile data and only when a smoother is configured;
            // centroided spectra go straight to peak picking.
            if (!spec.IsCentroid && Tools.Smoother != null)
            {
                var data = Tools.Smoother.Execute(spec);
                spec = new MassSpectrum(data.XValues, data.YValues, spec);
            }
            var fragmentPeaks = Tools.PeakPicker.Execute(spec).ToList();

            // Empty results are returned without caching, so a later call for the same retention
            // time repeats the extraction.
            if (!fragmentPeaks.Any())
            {
                return fragmentPeaks;
            }

            var preMz = spec.PrecursorMass;
            // Precursor m/z after water or ammonia loss at the precursor charge. For example, a
            // precursor at 800.0 with charge 2 gives 800 − 9.0053 = 790.9947 for water and 800 −
            // 8.5133 = 791.4867 for ammonia.
            var preMzWater = spec.PrecursorMass - 18.0105633 / spec.PrecursorCharge;
            var preMzAmmonia = spec.PrecursorMass - 17.0265491 / spec.PrecursorCharge;

            // Drops very weak peaks and any peak within 2.5 of the precursor or either loss
            // position; in the example above, everything from 797.5 to 802.5 and from about 788.5
            // to 794.0 is removed.
            fragmentPeaks = fragmentPeaks.Where(fp => fp.Intensity > 0.01 && Math.Abs(fp.MZ - preMz) > 2.5 && Math.Abs(fp.MZ - preMzWater) > 2.5 && Math.Abs(fp.MZ - preMzAmmonia) > 2.5).ToList();
            if (fragmentPeaks.Count == 0)
            {
                return fragmentPeaks;
            }

            if (this.FeatureDrivenDenoising)
            {
                // The precursor charge is used as the highest charge the denoiser considers, and
                // the result is sorted by m/z again afterwards.
                HashMassIndex<MSPeak> denoised = FeatureDrivenDenoise(new HashMassIndex<MSPeak>(fragmentPeaks.Select(p => (p.MZ, p)), 0.0001), spec.PrecursorCharge);
                fragmentPeaks = denoised.Flatten().OrderBy(p => p.MZ).ToList();
            }

            // If two threads pick the same retention time at once, the later write replaces the
            // earlier list.
            _peakCache.AddOrUpdate(rt, fragmentPeaks, (key, oldList) => fragmentPeaks);

            return fragmentPeaks;
        }

        public IsotopicProfile PickProfile(IsotopicProfile expected, HashMassIndex<MSPeak> spectrum, MSDataTools tools, MSPeak mip = null)
        {
            // Matched peaks keyed by isotope index; a supplied mip is placed at the monoisotopic
            // index without a search.
            var peaks = new Dictionary<int, MSPeak>();
            if (mip != null)
            {
                peaks.Add(expected.MonoisotopicPeakIndex, mip);
            }
            // Walks the expected isotopes from the first index to the last, skipping the
            // monoisotopic slot when mip already fills it.
            for (int i = expected.FirstPeakIndex; i < expected.LastPeakIndex + 1; i++)
            {
                if (expected.HasIsotope(i) && (mip is null || expected.MonoisotopicPeakIndex != i))
                {
                    var t = expected.GetIsotope(i);
                    var tol = tools.MassSelector.GetMZToleranceForMassOneSide(t.MZ);
                    // Searches at 1.33 times the tolerance, then keeps only peaks within the
                    // tolerance and takes the closest one.
                    var st = spectrum.GetRange(t.MZ - (1.33 * tol), t.MZ + (1.33 * tol));
                    var candidates = st.Where(pk => Math.Abs(t.MZ - pk.MZ) < tools.MassSelector.GetMZToleranceForMassOneSide(t.MZ)).OrderBy(pk => Math.Abs(pk.MZ - t.MZ));
                    var iso = candidates.FirstOrDefault();
                    if (iso is null)
                    {
                        // Stopping at the first gap keeps the observed envelope contiguous from
                        // the first expected isotope onward.
                        break; //this pattern will never work as we have demonstrated a complete break in the pattern, no peak was present to match the expected.
                    }
                    peaks.Add(i, iso);
                }
            }
            // Without a monoisotopic match, an empty profile at the expected m/z is returned,
            // which callers treat as no match.
            if (!peaks.Any() || !peaks.ContainsKey(expected.MonoisotopicPeakIndex))
            {
                return new IsotopicProfile(expected.MonoIsotopicMZ, expected.Charge, new List<MSPeak>());
            }
            // The observed profile takes its monoisotopic m/z from the matched peak, not from the
            // prediction.
            return new IsotopicProfile(peaks[expected.MonoisotopicPeakIndex].MZ, expected.Charge, peaks);

        }

        HashMassIndex<MSPeak> FeatureDrivenDenoise(HashMassIndex<MSPeak> spectrum, int maxZ, Dictionary<MSPeak, HashSet<FragmentFeature>> knownFeatures = null)
        {
            FeatureDrivenSpectrumFilter denoiser;
            // The lock covers only taking and returning the denoiser, so denoising itself runs in
            // parallel, each thread on its own instance.
            lock (Denoisers)
            {
                if (Denoisers.Count > 0)
                {
                    denoiser = Denoisers.Pop();
                }
                else
                {
                    denoiser = new FeatureDrivenSpectrumFilter(Tools, 100d);
                }
            }
            var result = denoiser.Denoise(spectrum, maxZ, knownFeatures);
            lock (Denoisers)
            {
                Denoisers.Push(denoiser);
            }
            return result;
        }

        public HashSet<FragmentFeature> ExtractMonoisotopicPeakFeatures(RunResult rr, double rt, HashMassIndex<MSPeak> peakIdx)
        {
            var noMIP = new HashSet<CrossLinkFragment>();
            var allFeatures = new HashSet<FragmentFeature>();
            // Every fragment Search kept for this retention time is checked for its monoisotopic
            // peak alone.
            foreach (var frag in rr.RTFragmentMap[rt])
            {
                var mipMZTol = Tools.MassSelector.GetMZToleranceForMassOneSide(frag.MonoIsotopicMass);
                // The nearest peak is taken within 1.25 times the tolerance and is accepted only
                // if it also lies within the tolerance itself.
                var mip = peakIdx.GetRange(frag.MonoIsotopicMass - (1.25 * mipMZTol), frag.MonoIsotopicMass + (1.25 * mipMZTol)).OrderBy(x => Math.Abs(x.MZ - frag.MonoIsotopicMass)).FirstOrDefault();
                if (mip == null || Math.Abs(mip.MZ - frag.MonoIsotopicMass) > Tools.MassSelector.GetMZToleranceForMassOneSide(frag.MonoIsotopicMass))
                {
                    noMIP.Add(frag);
                    continue;
                }
                var observed = new List<MSPeak>(1) { mip };
                // A single expected peak at the fragment mass, with intensity 100, pairs with the
                // one observed peak.
                var expected = new List<MSPeak>(1) { new MSPeak(frag.MonoIsotopicMass, 100, 0, 0, 0) };
                allFeatures.Add(new FragmentFeature(frag, expected, observed));
            }
            // Fragments with no monoisotopic peak are removed only after the loop, because the
            // list cannot change while it is being iterated.
            if (noMIP.Any())
            {
                if (rr.RTFragmentMap.ContainsKey(rt))
                {
                    rr.RTFragmentMap[rt].RemoveAll(f => noMIP.Contains(f));
                }
            }
            return allFeatures;
        }

        public HashSet<FragmentFeature> ExtractIsotopicFeatures(RunResult rr, double rt, HashMassIndex<MSPeak> peakIdx)
        {
            var noMIP = new HashSet<CrossLinkFragment>();
            var allFeatures = new HashSet<FragmentFeature>();
            // A candidate with no fragments at this retention time yields an empty set, and its
            // map is left unchanged.
            if (!rr.RTFragmentMap.ContainsKey(rt))
            {
                return new HashSet<FragmentFeature>();
            }
            foreach (var frag in rr.RTFragmentMap[rt])
            {
                double expectedMIPMz = SelvaTor.Core.Domain.IsotopicProfile.ApproximateIndexOfHighestIsotope(ObriRia.Core.Utility.PeptideUtility.GetUnchargedMass(frag.MonoIsotopicMass, frag.Charge));
                var mipMZTol = Tools.MassSelector.GetMZToleranceForMassOneSide(frag.MonoIsotopicMass);
                var mip = peakIdx.GetRange(frag.MonoIsotopicMass - (1.25 * mipMZTol), frag.MonoIsotopicMass + (1.25 * mipMZTol)).OrderBy(x => Math.Abs(x.MZ - frag.MonoIsotopicMass)).FirstOrDefault();
                if (mip == null || Math.Abs(mip.MZ - frag.MonoIsotopicMass) > Tools.MassSelector.GetMZToleranceForMassOneSide(frag.MonoIsotopicMass))
                {
                    noMIP.Add(frag);
                    continue;
                }
                // The fragment's own theoretical profile is anchored on the monoisotopic peak just
                // found.
                var obsProf = PickProfile(frag.TheoreticalIsotopicProfile, peakIdx, Tools, mip);
                if (obsProf == null || obsProf.IsEmpty)
                {
                    continue;
                }
                // Observed isotopes are cut at the percent threshold, and the expected list is
                // trimmed to the same count so the two line up by position.
                var observed = obsProf.GetIsotopesAbovePercentIntensityCutoff(PercentRelativeIntensityThreshold).ToList();
                var expected = frag.TheoreticalIsotopicProfile.GetIsotopes(observed.Count).ToList();
                allFeatures.Add(new FragmentFeature(frag, expected, observed));
            }
            // As in ExtractMonoisotopicPeakFeatures, only fragments missing their monoisotopic
            // peak are pruned; fragments skipped for an empty profile stay in the map.
            if (noMIP.Any())
            {
                rr.RTFragmentMap[rt].RemoveAll(f => noMIP.Contains(f));
            }
            return allFeatures;
        }

        public MatchedSpectrum SetMatchedSpectrum(ICollection<RunResult> rrSet, double rt, MatchedSpectrum ms = default, bool solveOverlaps = true, ConcurrentDictionary<RunResult, bool> decisions = null)
        {
            // Peaks, PeakIdx and Features are each filled only when null, so values the caller
            // supplies are reused.
            ms.Peaks = ms.Peaks ?? GetSpectrumPeaks(rt).ToList();
            ms.PeakIdx = ms.PeakIdx ?? new HashMassIndex<MSPeak>(ms.Peaks.Select(p => (p.MZ, p)), 0.0001);
            // Feature extraction also prunes each candidate's RTFragmentMap entry as a side
            // effect.
            ms.Features = ms.Features ?? rrSet.ToDictionary(rr => rr, rr => ExtractIsotopicFeatures(rr, rt, ms.PeakIdx));
            if (solveOverlaps)
            {
                // The overlap solver gets the same percent threshold, and the decisions dictionary
                // is passed on only when the caller gives one.
                var solver = new GreedyFeatureWeightSolver(Tools, PercentRelativeIntensityThreshold);
                if (decisions == null)
                {
                    solver.SolveOverlaps(ms);
                }
                else
                {
                    solver.SolveOverlaps(ms, decisions);
                }
            }
            return ms;
        }
    }
}
