/*
 * Filters and scores candidate crosslink spectrum matches (RunResult objects) for one run and
 * returns the ones that stay valid. Process first removes same-spectrum duplicates and precursor
 * conflicts in place. It then cuts the candidates into retention-time-ordered chunks and handles
 * those in parallel: each chunk is annotated by SpectrumAnnotator, every result is scored one
 * spectrum at a time through the extractors, PyramidScore and ScoreIsotopicEnvelopes, and
 * crosslink sites are scored and pruned. After all chunks finish, the competing sites across
 * candidates are resolved and a recurrence filter lets nearby matches of the same peptide support
 * each other. RunResult and CrossLinkSite objects are changed in place throughout, and results
 * from parallel chunks go into one list that is guarded by a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using CrossLink.Core.Domain;
using CrossLink.Processing.Algorithms;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction;
using SelvaTor.Core.Domain;
using System.Linq;
using System.Threading.Tasks;
using Accord.Statistics;
using CrossLink.Processing.Utility;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using ObriRia.Core.Domain;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    #region Run Result Processor
    /// <summary>
    /// Holds the annotator, the five fragment extractors and the site competition used for scoring,
    /// and the public scoring methods (ScoreConflictingRunResults, UpdateSharedScores,
    /// PyramidScore, CountCandidates) can be used outside Process with any MatchedSpectrum.
    /// </summary>
    public class RunResultProcessor
    {
        public const int MassRangeOMSSA = 1200;

        /// <summary>
        /// Its ElutionWidth sets the retention-time gap that RecurrentCountFilter uses to chain
        /// matches of the same peptide.
        /// </summary>
        public ElutionTimeSelector TimeSelector { get; }

        public GreedyFeatureWeightSolver OverlapSolver { get; }

        /// <summary>
        /// The one-sided m/z tolerance at mass 1000, passed as the tolerance to every ExScore call
        /// in ScoreIsotopicEnvelopes.
        /// </summary>
        public double MassToleranceOMSSA { get; }

        public BackgroundWorker Worker { get; }

        public NaiveCrossLinkAnnotator SpectrumAnnotator { get; }

        public SiteMatchCompetition SiteMatchValidator { get; }

        /// <summary>
        /// This is the annotator's own extractor, so "all" features are exactly what the annotator
        /// extracts; the other four extractors are built here.
        /// </summary>
        public IFragmentSetExtractor AllExtractor { get; }

        public IFragmentSetExtractor BestSiteExtractor { get; }

        public IFragmentSetExtractor SimpleExtractor { get; }

        public IFragmentSetExtractor FreeExtractor { get; }

        public IFragmentSetExtractor LinkedExtractor { get; }

        /// <summary>
        /// The value is copied into the annotator when it is built, so setting this property later
        /// does not change the annotator's SearchMSLevel.
        /// </summary>
        public string SearchMSLevel { get; set; }

        public int NumberOfFragmentationEvents { get; }


        /// <summary>
        /// Construction order matters: SpectrumAnnotator must exist before AllExtractor reads its
        /// FragmentSetExtractor, and SimpleExtractor must exist before its free and linked
        /// sub-extractors are taken from it.
        /// </summary>
        public RunResultProcessor(BackgroundWorker bw, ElutionTimeSelector ets, MSDataTools tools, IRun run,
            double riThreshold, int minFragsRequired, int numFragEvents, bool excludeY1s = false, string searchMSLevel = "2", bool featureDenoise = true,
            bool neutralLossFrags = false)
        {
            TimeSelector = ets;
            // The tolerance is fixed once here at mass 1000 and is not recomputed for each
            // fragment mass.
            MassToleranceOMSSA = tools.MassSelector.GetMZToleranceForMassOneSide(1000);
            Worker = bw;
            NumberOfFragmentationEvents = numFragEvents;
            SearchMSLevel = searchMSLevel;
            SpectrumAnnotator = new NaiveCrossLinkAnnotator(run,
                new IsotopicFeatureFilterer<FragmentFeature>(tools, 0.35, 0.05), riThreshold, minFragsRequired,
                numFragEvents, excludeY1s, featureDenoise, neutralLossFrags)
            {
                SearchMSLevel = searchMSLevel
            };
            SiteMatchValidator = new SiteMatchCompetition(tools);
            AllExtractor = SpectrumAnnotator.FragmentSetExtractor;
            // BestSite and Simple extractors are built from the experiment's crosslinker, so the
            // run must have an experiment with a crosslinker set.
            BestSiteExtractor = new BestSiteFragmentsExtractor(tools, run.Experiment.CrossLinker);
            SimpleExtractor = new SimpleFragmentsExtractor(tools, run.Experiment.CrossLinker);
            // These casts only work because the line above builds a SimpleFragmentsExtractor;
            // giving SimpleExtractor another type would throw InvalidCastException here.
            FreeExtractor = ((SimpleFragmentsExtractor)SimpleExtractor).FreeExtractor;
            LinkedExtractor = ((SimpleFragmentsExtractor)SimpleExtractor).LinkedExtractor;
            OverlapSolver = new GreedyFeatureWeightSolver(this);
        }

        /// <summary>
        /// Changes the caller's list by deduplication and conflict removal, then returns a new list
        /// made of the surviving valid results. Scoring runs inside the chunks, and the
        /// cross-candidate site choice and recurrence filter run only after every chunk has
        /// finished, because they need the whole set.
        /// </summary>
        public List<RunResult> Process(List<RunResult> candidates)
        {
            RemoveDuplicatedRTs(candidates);
            TruncateTertiaryLossConflicts(candidates);
            var maxFragTol = SpectrumAnnotator.Tools.MassSelector.GetMZToleranceForMassOneSide(1000);
            // ToList runs the lazy iterator to the end before candidates is reassigned;
            // YieldChunks also clears its group lists as it goes, so it must not be enumerated
            // twice.
            var chunks = YieldChunks(candidates).ToList();
            candidates = new List<RunResult>();
            var maxProgress = chunks.Count;
            var finished = maxProgress;
            var prog = 0;
            // Each chunk is handled independently. When cancellation is pending the loop is
            // stopped for new chunks, and chunks already running finish.
            Parallel.ForEach(chunks, GlobalPerformanceSettings.Default.PForOptions, (List<RunResult> chunk, ParallelLoopState state) =>
            {
                if (Worker.CancellationPending)
                {
                    state.Stop();
                    return;
                }
                // The shown counts are chunk counts multiplied by 32, so they estimate the
                // progress rather than count results.
                Worker.ReportProgress(++prog * 100 / finished,$"Processing Spectrum Matches... ({prog * 32}/{finished * 32})");
                foreach (var rr in chunk)
                {
                    // All three probabilistic scores are reset to double.MaxValue before the
                    // search, so no value from an earlier pass survives into this scoring.
                    rr.ProbabilisticScore = double.MaxValue;
                    rr.ProbabilisticScoreAlpha = double.MaxValue;
                    rr.ProbabilisticScoreBeta = double.MaxValue;
                }
                SpectrumAnnotator.Search(chunk);
                // Results without a fragment map, with an empty map, or marked invalid by the
                // annotator are dropped here, so the steps below can assume each result has at
                // least one retention time in RTFragmentMap.
                chunk.RemoveAll(rr => rr.RTFragmentMap == null || !rr.RTFragmentMap.Any() || !rr.IsValid);
                chunk.TrimExcess();
                EstimateBestFragmentRT(chunk);
                // Builds retention time → results matched there. A result with several retention
                // times in its map appears in several lists and is scored once per time.
                var grouped = chunk.SelectMany(x => x.RTFragmentMap.Keys.Select(rt => (x, rt))).GroupBy(t => t.rt).ToDictionary(g => g.Key, g => g.Select(x => x.Item1).ToList());
                // The returned score table is not kept; the method updates scores, sites and
                // status on the results themselves.
                IndependentlyScoreRunResults(grouped);
                foreach (var item in chunk)
                {
                    if (item.IsValid)
                    {
                        // List<T> is not thread-safe, and several chunks add to the same shared
                        // list at once.
                        lock (candidates)
                        {
                            candidates.Add(item);
                        }
                    }
                }
            });

            // Runs only after all chunks, because the site totals it uses are summed over every
            // candidate.
            ChooseMostCommonSites(candidates);
            // Groups the results by their final BestFragmentRT and builds one MatchedSpectrum per
            // group, so the recurrence filter sees every candidate that shares a spectrum.
            RecurrentCountFilter(candidates.ParallelGroupByToDictionary(x => x.BestFragmentRT, y => SpectrumAnnotator.SetMatchedSpectrum(y, y.First().BestFragmentRT)), TimeSelector.ElutionWidth);
            candidates.RemoveAll(x => !x.IsValid);
            return candidates;
        }

        /// <summary>
        /// Resolves sites that compete within a result by how much support each residue pairing
        /// gets across all target results. Example: a result with valid sites whose codified links
        /// total 5.2 and 3.1 over all candidates keeps the 5.2 site and has the 3.1 site
        /// invalidated.
        /// </summary>
        private static void ChooseMostCommonSites(List<RunResult> candidates)
        {
            // Totals come only from non-decoy results and valid sites, and are computed before the
            // parallel loop changes any IsValid flags, so the order in which results are visited
            // cannot change them.
            ConcurrentDictionary<int, double> linkCounts = candidates.Where(x => !x.Decoy).SelectMany(x => x.CrossLinkSites).Where(s => s.IsValid).ParallelGroupByToDictionary(s => s.CodifyResidues().Item1, y => y.Sum(s => s.SiteScore));
            Parallel.ForEach(candidates, GlobalPerformanceSettings.Default.PForOptions, rr =>
            {
                // Results with fewer than two sites, or fewer than two valid sites, have nothing
                // to compete and are left unchanged.
                if (rr.CrossLinkSites.Count < 2)
                {
                    return;
                }
                var sites = rr.CrossLinkSites.Where(s => s.IsValid).ToList();
                if (sites.Count < 2)
                {
                    return;
                }
                foreach (var ak in sites.GroupBy(s =>
                {
                    var codifiedLink = s.CodifyResidues().Item1;
                    // Links seen only on decoys or invalid sites get -1, so they rank below any
                    // site with a total, and they are invalidated whenever another site has a
                    // total.
                    return linkCounts.ContainsKey(codifiedLink) ? linkCounts[codifiedLink] : -1;
                }).OrderByDescending(g => g.Key).Skip(1))
                {
                    foreach (var al in ak)
                    {
                        al.IsValid = false;
                    }
                }
            });
        }
 
        /// <summary>
        /// Within each charged peptide key, keeps one result per first fragment retention time. Two
        /// matches of the same peptide and charge to the same spectrum become one, and the first
        /// one in group order is the one kept.
        /// </summary>
        private static void RemoveDuplicatedRTs(List<RunResult> candidates)
        {
            // Removes identifications which came from the same spectrum.
            DefaultProcessor.CollapseReferencesAndIDs(candidates);
            var reduced = candidates.ParallelGroupByReduce(c => c.LinkedPeptide.ChargedPeptideKey(true),
                set => set.ToList().DistinctBy(y => y.FragmentRetentionTimes[0]).ToList()).SelectMany(v => v).ToList();
            // The list is refilled in place so that the caller's reference sees the reduced set.
            candidates.Clear();
            candidates.AddRange(reduced);
            candidates.TrimExcess();
        }

        /// <summary>
        /// Rejects results that lack alpha evidence, lack beta evidence when a beta peptide exists,
        /// or fall below the score thresholds, and returns the retention-time map built before any
        /// rejections were made.
        /// </summary>
        private Dictionary<double, List<RunResult>> FinalizeSiteLocalizedChunk(List<RunResult> chunk, double omssaT, int omssaM)
        {
            foreach (var c in chunk)
            {
                var _ = c.LinkedPeptide.Type;
            }
            // Built before statuses change, so rejected results still appear in the returned map.
            var localized = chunk.SelectMany(x => x.RTFragmentMap.Keys.Select(rt => (x, rt))).GroupBy(t => t.rt).ToDictionary(g => g.Key, g => g.Select(x => x.Item1).ToList());
            foreach (var rr in chunk)
            {
                if (rr.DecisionStatus == RunResultDecisionStatus.Rejected)
                {
                    continue;
                }
                // Rejects when no retention time in the map has a single distinct alpha fragment
                // feature.
                if (rr.RTFragmentMap.All(x => !x.Value.GetAlphaFragments().DistinctBy(f => f.FeatureKey).Any()))
                {
                    rr.DecisionStatus = RunResultDecisionStatus.Rejected;
                }
                else if (rr.LinkedPeptide.BetaPeptide != null && rr.RTFragmentMap.All(x => !x.Value.GetBetaFragments().DistinctBy(f => f.FeatureKey).Any()))
                {
                    rr.DecisionStatus = RunResultDecisionStatus.Rejected;
                }
                else if (rr.BestSiteScore <= 1 || Math.Min(rr.AlphaLogScore, rr.BetaLogScore) <= 1 || rr.Score < 1)
                {
                    rr.DecisionStatus = RunResultDecisionStatus.Rejected;
                    continue;
                }
            }
            return localized;
        }

        /// <summary>
        /// Starts every best RT at the first fragment retention time. IndependentlyScoreRunResults
        /// later overwrites BestFragmentRT with each time it scores, so the value that remains is
        /// the last group visited there.
        /// </summary>
        private static void EstimateBestFragmentRT(List<RunResult> chunk)
        {
            foreach (var rr in chunk)
            {
                // After Process has filtered, every map is non-empty, so this rejection only
                // matters for other callers.
                if (rr.RTFragmentMap.Count == 0)
                {
                    rr.DecisionStatus = RunResultDecisionStatus.Rejected;
                    continue;
                }
                rr.BestFragmentRT = rr.FragmentRetentionTimes[0];
                rr.BestAlphaRT = rr.FragmentRetentionTimes[0];
                rr.BestBetaRT = rr.FragmentRetentionTimes[0];
            }
        }

        /// <summary>
        /// Builds one SiteMatch per crosslink site at this retention time, scores the features that
        /// support and do not support each site, and hands the competition winners to
        /// TransferFinalSiteMatchesToRunResult. ConnectEvidenceGraph has to run first because it
        /// fills the PositiveFeatures and NegativeFeatures used for scoring.
        /// </summary>
        private void ScoreAndValidateSites(RunResult rr, double rt, MatchedSpectrum ms)
        {
            // Simple scoring for each of the sites based off of the emperical scoring method and whether or not the peaks were explained.
            var siteMatches = rr.CrossLinkSites.Select(s => new SiteMatch(s, rr, rt) { IsValid = true }).ToList();
            // The top-20 peak list is computed once per call and shared by every site's scoring.
            var topTwentyFragmentPeaks = ms.Peaks.OrderByDescending(p => p.Intensity).Take(20).ToList();
            foreach (var sm in siteMatches)
            {
                sm.H = rr.NumPossibleFragments;
                (sm.Ha, sm.Hb) = (rr.NumPossibleFragmentsAlpha, rr.NumPossibleFragmentsBeta);
                sm.ConnectEvidenceGraph(SpectrumAnnotator.Tools, AllExtractor.Extract(rr, ms));

                // A match skipped here keeps no expectation scores but is still passed to
                // CompetitivelyFilter with the rest.
                if (sm.H == 0)
                {
                    // If the site was not meant to be tested, skip it.
                    continue;
                }
                // These fallbacks change only the counts stored on the SiteMatch; the
                // ScoreIsotopicEnvelopes calls below pass the result's own fragment counts.
                if (sm.Ha == 0)
                {
                    sm.Ha = sm.H;
                }
                if (sm.Hb == 0)
                {
                    sm.Hb = sm.H;
                }
                // Each site with a beta side counts 2, otherwise 1. Example: two sites, one with a
                // beta side, give nlinks 3, so Np is 4 and Nxl is 3.
                var nlinks = sm.RunResult.CrossLinkSites.Sum(x => x.HasBeta ? 2 : 1);
                var (score, alphaScore, betaScore) = ScoreIsotopicEnvelopes(rr, sm.PositiveFeatures, ms.PeakIdx, ms.Peaks, sm.RunResult.CrossLinkSites.Count + 1, nlinks + 1, rr.NumPossibleFragments, rr.NumPossibleFragmentsAlpha, rr.NumPossibleFragmentsBeta, topTwentyFragmentPeaks);
                // Features against the site are scored the same way as features for it, and their
                // totals go into the Shared component of the match.
                var (negScore, negAScore, negBScore) = ScoreIsotopicEnvelopes(rr, sm.NegativeFeatures, ms.PeakIdx, ms.Peaks, sm.RunResult.CrossLinkSites.Count + 1, nlinks + 1, rr.NumPossibleFragments, rr.NumPossibleFragmentsAlpha, rr.NumPossibleFragmentsBeta, topTwentyFragmentPeaks);
                sm.ExpectationScores = new Scores
                {
                    Positive = new Scores.ScoresComponent
                    {
                        All = new Scores.CrossLinkExpectationScores
                        {
                            Score = score,
                            AlphaScore = alphaScore,
                            BetaScore = betaScore
                        }
                    },
                    Shared = new Scores.ScoresComponent
                    {
                        All = new Scores.CrossLinkExpectationScores
                        {
                            Score = negScore,
                            AlphaScore = negAScore,
                            BetaScore = negBScore
                        }
                    }
                };
                sm.AddScoresToMatch();
            }
            // Only matches that CompetitivelyFilter returns reach the result, and sites with no
            // returned match are removed there.
            TransferFinalSiteMatchesToRunResult(rr, SiteMatchValidator.CompetitivelyFilter(siteMatches).ToList());
        }

        /// <summary>
        /// Copies the winning match for each site onto the site and tracks the result's best site
        /// score. If no match for a site is valid, the highest-scoring invalid match still supplies
        /// the values, and the site becomes invalid.
        /// </summary>
        private static void TransferFinalSiteMatchesToRunResult(RunResult rr, List<SiteMatch> matches)
        {
            var mapping = matches.GroupBy(sm => sm.Site).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var site in mapping.Keys)
            {
                var matchForSite = mapping[site].Where(x => x.IsValid).OrderByDescending(x => x.Score).FirstOrDefault() ?? mapping[site].OrderByDescending(x => x.Score).First();
                site.BestRT = matchForSite.RT;
                site.IsValid = matchForSite.IsValid;
                site.SiteScore = matchForSite.Score;
                site.PositiveScore = matchForSite.PositiveScore;
                site.NegativeScore = matchForSite.NegativeScore;
                site.FirstResidueScore = matchForSite.Site.FirstResidueScore;
                site.SecondResidueScore = matchForSite.Site.SecondResidueScore;
                site.SupportingFragments.Clear();
                // Supporting and unsupporting fragment lists are replaced, not merged, and
                // fragments are deduplicated.
                site.SupportingFragments.AddRange(matchForSite.PositiveFeatures.Select(ff => ff.Fragment).Distinct());
                site.UnsupportingFragments.Clear();
                site.UnsupportingFragments.AddRange(matchForSite.NegativeFeatures.Select(ff => ff.Fragment).Distinct());
                // BestSiteScore is replaced when it is about zero or when the site's plain score
                // is higher, and it is stored as Score plus MinHalfScore. Example: site scores 2.0
                // (half 0.5) then 2.3 give 2.5 after the first site, and 2.3 does not replace it.
                if (Math.Abs(rr.BestSiteScore) < 0.0001 || site.SiteScore > rr.BestSiteScore)
                {
                    rr.BestSiteScore = matchForSite.Score + matchForSite.MinHalfScore;
                    rr.BestSiteMinHalfScore = matchForSite.MinHalfScore;
                }
            }
            // Cleanup after with the sites left in mapping.Keys
            rr.CrossLinkSites.RemoveAll(s => !mapping.ContainsKey(s));
            // Free peptides keep their status without any valid site; a crosslink or dead-end with
            // no valid site left is rejected.
            if (rr.CrossLinkSites.Any(s => s.IsValid) || rr.LinkedPeptide.Type == CrossLinkType.Free)
            {
                return;
            }
            rr.DecisionStatus = RunResultDecisionStatus.Rejected;
        }

        /// <summary>
        /// Public entry point that gives the same positive-only scores as
        /// ScoreConflictingRunResults.
        /// </summary>
        public Dictionary<RunResult, Scores> ScoreConflictGroup(MatchedSpectrum ms)
        {
            return ScoreConflictingRunResults(ms);
        }

        /// <summary>
        /// Returns (alpha, beta) ladder coverage. The beta score copies alpha when there is no beta
        /// peptide or the link is homotypic; an empty feature set gives (0, 0).
        /// </summary>
        private (double, double) ScoreSequenceCoverage(RunResult rr, HashSet<FragmentFeature> features)
        {
            double scoreA = 0, scoreB = 0;
            if (!features.Any())
            {
                return (scoreA, scoreB);
            }
            scoreA = ScoreSequenceCoverage(features, rr.LinkedPeptide.AlphaPeptide.Sequence.Length + 1, ff => ff.Fragment.AlphaFragment);
            if (rr.LinkedPeptide.BetaPeptide != null && !rr.LinkedPeptide.IsHomotypicInterLink)
            {
                scoreB = ScoreSequenceCoverage(features, rr.LinkedPeptide.BetaPeptide.Sequence.Length + 1, ff => ff.Fragment.BetaFragment);
            }
            else
            {
                scoreB = scoreA;
            }
            return (scoreA, scoreB);
        }

        /// <summary>
        /// Scores ion ladders. For simple features, the best score at each forward and each
        /// backward ion length is summed along runs of consecutive lengths, weighted by length, and
        /// the square root is taken and normalized. Example: forward lengths 1, 2, 3 with best
        /// scores 0.5, 0.4, 0.6 become 0.5, 0.9, 1.5; the weighted sum is 6.8, and with
        /// peptideLength 9 the result is sqrt(6.8001)/10 ≈ 0.26.
        /// </summary>
        private static double ScoreSequenceCoverage(HashSet<FragmentFeature> features, int peptideLength, Func<FragmentFeature, FragmentIon> ionSelector)
        {
            var coverage = 0d;
            if (!features.Any())
            {
                return coverage;
            }

            var f = features.Where(ff => ff.IsSimple && (ionSelector(ff)?.IsForwardIon ?? false)).GroupBy(ff => (double)(ionSelector(ff)?.Sequence?.Length ?? -1)).ToDictionary(g => g.Key, g => g.Max(ff => ff.Score));
            var r = features.Where(ff => ff.IsSimple && (ionSelector(ff)?.IsBackwardIon ?? false)).GroupBy(ff => (double)(ionSelector(ff)?.Sequence?.Length ?? -1)).ToDictionary(g => g.Key, g => g.Max(ff => ff.Score));
            // Lengths are visited in ascending order so that f[l-1] already holds its running
            // total when it is added; a gap in the ladder restarts the accumulation.
            foreach (var l in f.Keys.Where(x => x > 0 && x < peptideLength).OrderBy(x => x))
            {
                if (f.ContainsKey(l - 1))
                {
                    f[l] += f[l - 1];
                }
            }
            foreach (var l in r.Keys.Where(x => x > 0 && x < peptideLength).OrderBy(x => x))
            {
                if (r.ContainsKey(l - 1))
                {
                    r[l] += r[l - 1];
                }
            }
            coverage = f.Sum(kvp => kvp.Key * kvp.Value) + r.Sum(kvp => kvp.Key * kvp.Value);
            // The 0.0001 keeps the square root defined, so features that give no ladder entries
            // still score 0.01/(peptideLength+1) rather than 0.
            return Math.Sqrt(coverage + 0.0001) / (peptideLength + 1);
        }

        /// <summary>
        /// Scores each result alone at every retention time it matched. Each result gets its own
        /// MatchedSpectrum, so other candidates at the same time do not affect its scores. It also
        /// rewrites the fragment map and the site lists, and the returned table is indexed by time
        /// and then by result.
        /// </summary>
        public Dictionary<double, Dictionary<RunResult, Scores.ILinkedExpectationScores>> IndependentlyScoreRunResults(Dictionary<double, List<RunResult>> rtRRs)
        {
            var empty = new List<CrossLinkSite>();
            var scores = new Dictionary<double, Dictionary<RunResult, Scores.ILinkedExpectationScores>>();
            var counts = rtRRs.ToDictionary(k => k.Key, k => k.Value.Count);
            foreach (var kvp in rtRRs)
            {
                var rt = kvp.Key;
                scores.Add(rt, new Dictionary<RunResult, Scores.ILinkedExpectationScores>());
                var charge = SpectrumAnnotator.Run.Source.GetSpectrumInfo(rt).PrecursorCharge;
                foreach (var rr in kvp.Value)
                {
                    // The spectrum holds only this result, so CountCandidates inside
                    // ScoreRunResult sees a single candidate.
                    var ms = SpectrumAnnotator.SetMatchedSpectrum(new[] { rr }, rt);
                    rr.BestFragmentRT = rt;
                    // Having no annotated features at this time rejects the result and skips all
                    // scoring for it.
                    if (!ms.Features[rr].Any())
                    {
                        rr.DecisionStatus = RunResultDecisionStatus.Rejected;
                        continue;
                    }
                    ms.Features[rr] = AllExtractor.Extract(rr, ms);
                    // The fragment map for this time is rebuilt from the extracted features, and
                    // the line after it removes fragments whose features scored below 0.25, so the
                    // map and the features stay in step.
                    rr.RTFragmentMap[rt] = ms.Features[rr].Select(f => f.Fragment).ToList();
                    ms.Features[rr].RemoveWhere(x => x.Score < 0.25);
                    var remainingFragments = ms.Features[rr].ToDictionary(msf => msf.Fragment, msf => msf);
                    rr.RTFragmentMap[rt].RemoveAll(x => !remainingFragments.ContainsKey(x));
                    var oldCrossLinkSites = rr.CrossLinkSites;
                    // ScoreRunResult runs with an empty site list in place, and the real list is
                    // put back right after it.
                    rr.CrossLinkSites = empty;
                    var scoresToStore = ScoreRunResult(rr, ms);
                    rr.CrossLinkSites = oldCrossLinkSites;
                    scores[rt].Add(rr, scoresToStore);
                    rr.ProbabilisticScore = scoresToStore.E;
                    rr.Score = scoresToStore.Score;
                    rr.BestAlphaRT = rt;
                    rr.ProbabilisticScoreAlpha = scoresToStore.Ea;
                    rr.AlphaScore = scoresToStore.AlphaScore;
                    if (rr.LinkedPeptide.BetaPeptide != null)
                    {
                        rr.BestBetaRT = rt;
                        rr.ProbabilisticScoreBeta = scoresToStore.Eb;
                        rr.BetaScore = scoresToStore.BetaScore;
                    }
                    else
                    {
                        // Without a beta peptide, the beta fields copy the alpha scores so that
                        // later minimums and thresholds treat both sides the same.
                        rr.BestBetaRT = rt;
                        rr.ProbabilisticScoreBeta = scoresToStore.Ea;
                        rr.BetaScore = scoresToStore.AlphaScore;
                    }
                    // Sites are rebuilt from the updated result before site scoring. Free peptides
                    // keep these sites but skip site scoring and cleanup.
                    rr.CrossLinkSites = CrossLinkProcessingUtility.GetCrossLinkSites(rr);
                    if (rr.LinkedPeptide.Type == CrossLinkType.Free)
                    {
                        continue;
                    }
                    ScoreAndValidateSites(rr, rt, ms);
                    CleanSiteListsAfterSiteSearch(rr);
                }
            }
            return scores;
        }

        /// <summary>
        /// Changes the IsValid value of RunResults that contain less than the minimum number of features found from other run results that are nearby
        /// </summary>
        private void RecurrentCountFilter(
            ConcurrentDictionary<double, MatchedSpectrum> spectrumMatches, double elutionWidth = 1.0, ParallelOptions po = null)
        {
            var matches = new ConcurrentDictionary<string, List<RunResult>>();
            //// Count fragments for each spectrum -> convert to linked spectra
            Parallel.ForEach(spectrumMatches.OrderBy(x => x.Key), po ?? GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var localizedRT = kvp.Key;
                var ms = kvp.Value;
                foreach (var rr in ms.Features.Keys)
                {
                    // Validity is overwritten here rather than combined, so earlier IsValid values
                    // do not count. Example: MinimumFragmentsRequired 4 gives a total threshold of
                    // 4 and alpha and beta thresholds of 2; a value of 1 gives 1 for both, because
                    // of Math.Max.
                    rr.IsValid = ms.Features[rr].Where(ff => ff.IsSimple).WeightedGreaterThanUniqueSequences(Math.Max(1, SpectrumAnnotator.MinimumFragmentsRequired));
                    rr.IsValid &= ms.Features[rr].Where(ff => ff.IsSimple).GetAlphaFragments().WeightedGreaterThanUniqueSequences(Math.Max(1, SpectrumAnnotator.MinimumFragmentsRequired / 2.0));
                    if (rr.LinkedPeptide.BetaPeptide != null)
                    {
                        rr.IsValid &= ms.Features[rr].Where(ff => ff.IsSimple).GetBetaFragments().WeightedGreaterThanUniqueSequences(Math.Max(1, SpectrumAnnotator.MinimumFragmentsRequired / 2.0));
                    }
                    // For cleavable crosslinkers, each side also needs cleaved-crosslink fragments
                    // with distinct sequences: either the simple ones pass half the threshold, or
                    // all of them pass the full threshold.
                    if (SpectrumAnnotator.Run.Experiment.CrossLinker.IsCleavable && rr.LinkedPeptide.Type != CrossLinkType.Free)
                    {
                        rr.IsValid &= LinkedExtractor.Extract(rr, ms).Where(x => x.IsSimple &&
                            x.Fragment.Type == CrossLinkType.CleavedCrossLink).GetAlphaFragments().OrderByDescending(f => f.Score).
                            DistinctBy(f => f.Fragment.AlphaFragment.Sequence).WeightedGreaterThanUniqueSequences(Math.Max(1, SpectrumAnnotator.MinimumFragmentsRequired / 2.0))
                            || LinkedExtractor.Extract(rr, ms).
                            Where(x => x.Fragment.Type == CrossLinkType.CleavedCrossLink).GetAlphaFragments().OrderByDescending(f => f.Score).
                            DistinctBy(f => f.Fragment.AlphaFragment.Sequence).WeightedGreaterThanUniqueSequences(Math.Max(1d, SpectrumAnnotator.MinimumFragmentsRequired));
                        if (rr.LinkedPeptide.BetaPeptide != null)
                        {
                            rr.IsValid &= LinkedExtractor.Extract(rr, ms).
                            Where(x => x.IsSimple && x.Fragment.Type == CrossLinkType.CleavedCrossLink).GetBetaFragments().OrderByDescending(f => f.Score).
                            DistinctBy(f => f.Fragment.BetaFragment.Sequence).WeightedGreaterThanUniqueSequences(Math.Max(1, SpectrumAnnotator.MinimumFragmentsRequired / 2.0))
                            || LinkedExtractor.Extract(rr, ms).
                            Where(x => x.Fragment.Type == CrossLinkType.CleavedCrossLink).GetBetaFragments().OrderByDescending(f => f.Score).
                            DistinctBy(f => f.Fragment.BetaFragment.Sequence).WeightedGreaterThanUniqueSequences(Math.Max(1d, SpectrumAnnotator.MinimumFragmentsRequired));
                        }
                    }
                    // The dictionary is concurrent but its lists are not, so each add locks the
                    // list for that peptide.
                    var peptideList = matches.GetOrAdd(rr.LinkedPeptide.PeptideKey(false), _ => new List<RunResult>());
                    lock (peptideList)
                    {
                        peptideList.Add(rr);
                    }
                }
            });

            // Worry about recurring RRs
            Parallel.ForEach(matches, po ?? GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var sameSeq = new List<RunResult>();
                // Runs are chained: each result joins when it lies within elutionWidth of the
                // previous result, not of the first. Example: times 10.0, 10.6, 11.3 and 13.0 with
                // width 1.0 form runs {10.0, 10.6, 11.3} and {13.0}, and one valid member makes
                // the whole first run valid.
                foreach (var rr in kvp.Value.OrderBy(x => x.BestFragmentRT))
                {
                    if (sameSeq.Count == 0 || Math.Abs(sameSeq.Last().BestFragmentRT - rr.BestFragmentRT) < elutionWidth)
                    {
                        // add to sameSeqCharge
                        sameSeq.Add(rr);
                    }
                    else
                    {
                        // process as group
                        if (sameSeq.Any(x => x.IsValid))
                        {
                            foreach (var x in sameSeq)
                            {
                                x.IsValid = true;
                            }
                        }
                        // add to new list
                        sameSeq.Clear();
                        sameSeq.Add(rr);
                    }
                }
                // The last run never reaches the else branch, so it is handled after the loop.
                // This pass only ever sets IsValid to true.
                if (sameSeq.Any(x => x.IsValid))
                {
                    foreach (var x in sameSeq)
                    {
                        x.IsValid = true;
                    }
                }
            });
        }

        /// <summary>
        /// Walks the retention-time groups in ascending order and adds whole groups until a chunk
        /// holds at least the average group size (at least 3), so one time group is never split
        /// across chunks. Example: group sizes 2, 5, 1, 4 average 3 and give chunks of 7 and 5.
        /// </summary>
        private IEnumerable<List<RunResult>> YieldChunks(List<RunResult> candidates, ParallelOptions po = null)
        {
            var rtGroups = candidates.ParallelGroupByToDictionary(x => x.BestFragmentRT, po);
            // The capacity is set to the largest group or 32, whichever is bigger; it affects only
            // allocation, not where chunks are cut.
            var longestLength = rtGroups.Any() ? Math.Max(rtGroups.Max(kvp => kvp.Value.Count), 32) : 32;
            var meanLength = rtGroups.Any() ? (int)(Math.Max(rtGroups.Average(kvp => kvp.Value.Count), 3)) : 3;
            var outer = new List<RunResult>(longestLength);
            foreach (var kvp in rtGroups.OrderBy(kvp => kvp.Key))
            {
                outer.AddRange(kvp.Value);
                if (outer.Count >= meanLength)
                {
                    yield return outer;
                    outer = new List<RunResult>(longestLength);
                }
                // Each group's list is cleared after it has been copied, which frees memory but
                // empties the lists inside the dictionary.
                kvp.Value.Clear();
            }
            // Leftover groups below the size limit become a final, smaller chunk; no candidates
            // gives no chunks.
            if (outer.Any())
            {
                yield return outer;
            }
        }

        /// <summary>
        /// Only dead-ends and results with a beta peptide go past the first check. Duplicate
        /// residue pairs are removed when both sides are the same, the three best sites by score
        /// are kept, and if no site is valid the top-scoring tie group becomes valid only for
        /// accepted results.
        /// </summary>
        private static void CleanSiteListsAfterSiteSearch(RunResult rr)
        {
            if (rr.LinkedPeptide.Type != CrossLinkType.DeadEnd && rr.LinkedPeptide.BetaPeptide == null)
            {
                return;
            }
            // Clear duplicate sites, keeping the highest scoring ones
            var sites = rr.CrossLinkSites.OrderByDescending(s => s.SiteScore).ToList();
            if (rr.LinkedPeptide.Type == CrossLinkType.DeadEnd || (rr.LinkedPeptide.IsHomotypicInterLink && (rr.LinkedPeptide.AlphaPeptide == rr.LinkedPeptide.BetaPeptide ||
                rr.LinkedPeptide.AlphaPeptide.ModifiedSequence == rr.LinkedPeptide.BetaPeptide.ModifiedSequence)))
            {
                var siteHashes = new HashSet<string>();
                rr.CrossLinkSites.Clear();
                foreach (var site in sites)
                {
                    // The non-short-circuit | records both orderings. A site is kept when either
                    // ordering is new, so a later site with the pair reversed is dropped, and the
                    // higher-scoring one, seen first, is kept.
                    if (siteHashes.Add($"{site.FirstSite}_{site.SecondSite}") |
                        siteHashes.Add($"{site.SecondSite}_{site.FirstSite}"))
                    {
                        rr.CrossLinkSites.Add(site);
                    }
                }
            }
            // Only keep top 3.
            if (sites.Count > 3)
            {
                // The top three are taken from the sorted list before deduplication, so after the
                // removal the result can hold fewer than three sites.
                sites.RemoveRange(3, sites.Count - 3);
                rr.CrossLinkSites.RemoveAll(s => !sites.Contains(s));
            }
            if (rr.LinkedPeptide.Type == CrossLinkType.Free)
            {
                return;
            }
            // If all the sites are not valid, just choose the highest scoring one.
            if (rr.CrossLinkSites.All(s => !s.IsValid))
            {
                // Ties on SiteScore are handled together: every site sharing the top score gets
                // the same IsValid.
                var group = rr.CrossLinkSites.GroupBy(s => s.SiteScore).OrderByDescending(g => g.Key).FirstOrDefault();
                if (group == null)
                {
                    return;
                }
                group.ForEach(x =>
                {
                    x.IsValid = rr.DecisionStatus == RunResultDecisionStatus.Accepted;
                });
            }
        }

        /// <summary>
        /// Positive scoring for one spectrum. The first and third values from CountCandidates
        /// (candidate count and distinct peptide count) are passed as Nx and Np. The All, Free,
        /// Linked and Simple components are combined with Add and then Divide(4.0), and BestSite is
        /// left out.
        /// </summary>
        private Scores.ILinkedExpectationScores ScoreRunResult(RunResult rr, MatchedSpectrum ms)
        {
            var (nx2, np, nP2, np2) = CountCandidates(ms.Features.Keys.ToList());
            // The added 1 keeps the intensity divisor in UpdateSimilarityMetrics non-zero for an
            // empty or zero-intensity spectrum.
            var totalSpecIntensity = 1 + ms.Peaks.Sum(p => Math.Abs(p.Intensity));
            var scores = PositivelyScoreRunResult(ms, rr, totalSpecIntensity, nx2, nP2);
            return scores.Positive.All.Add(scores.Positive.Free).Add(scores.Positive.Linked).Add(scores.Positive.Simple).Divide(4.0);
        }

        /// <summary>
        /// This function produces a dictionary returning the score of each RunResult given certain assumptions.
        /// It assumes all overlap can be assigned to any of the individual peptides it is shared with.
        /// </summary>
        public Dictionary<RunResult, Scores> ScoreConflictingRunResults(MatchedSpectrum ms)
        {
            var ms2All = ms.Features.Keys.ToList();
            if (!ms2All.Any())
            {
                return new Dictionary<RunResult, Scores>();
            }
            var scores = new Dictionary<RunResult, Scores>();
            var totalSpecIntensity = 1 + ms.Peaks.Sum(p => Math.Abs(p.Intensity));
            var maxCharge = ms.Features.Keys.Max(x => x.Charge);
            var (nx, np, nx2, np2) = CountCandidates(ms2All);
            foreach (var rr in ms.Features.Keys)
            {
                scores[rr] = PositivelyScoreRunResult(ms, rr, totalSpecIntensity, nx, nx2);
            }
            return scores;
        }

        /// <summary>
        /// UpdateSimilarityMetrics runs first and writes PercentIntensity, SpectrumSimilarity and
        /// the sequence coverage scores onto rr. Each feature set is then scored against the
        /// fragment counts of its own kind, and BestSite uses the All counts.
        /// </summary>
        protected Scores PositivelyScoreRunResult(MatchedSpectrum ms, RunResult rr,
            double totalSpecIntensity, int Nx, int Np)
        {
            UpdateSimilarityMetrics(ms, rr, totalSpecIntensity);
            var (habAll, haAll, hbAll) = (rr.NumPossibleFragments, rr.NumPossibleFragmentsAlpha, rr.NumPossibleFragmentsBeta);
            var (habLinked, haLinked, hbLinked) = (rr.NumPossibleLinkedFragments, rr.NumPossibleLinkedFragmentsAlpha, rr.NumPossibleLinkedFragmentsBeta);
            var (habSimple, haSimple, hbSimple) = (rr.NumPossibleSimpleFragments, rr.NumPossibleSimpleFragmentsAlpha, rr.NumPossibleSimpleFragmentsBeta);
            var (habFree, haFree, hbFree) = (rr.NumPossibleFreeFragments, rr.NumPossibleFreeFragmentsAlpha, rr.NumPossibleFreeFragmentsBeta);
            var all = AllExtractor.Extract(rr, ms);
            var simple = SimpleExtractor.Extract(rr, ms);
            // Store Scores (all, simple, free, linked, bestSite)
            var scores = new Scores()
            {
                Positive = new Scores.ScoresComponent
                {
                    All = PyramidScore(rr, all, ms.PeakIdx, ms.Peaks, Nx, Np, habAll, haAll, hbAll),
                    Simple = PyramidScore(rr, simple, ms.PeakIdx, ms.Peaks, Nx, Np, habSimple, haSimple, hbSimple)
                },
                Shared = new Scores.ScoresComponent()
            };
            // If the peptide is a crosslink or monolink, more work needs to be done.
            if (rr.LinkedPeptide.Type != CrossLinkType.Free)
            {
                var free = FreeExtractor.Extract(rr, ms);
                var linked = LinkedExtractor.Extract(rr, ms);
                var bestSite = BestSiteExtractor.Extract(rr, ms);
                scores.Positive.BestSite = PyramidScore(rr, bestSite, ms.PeakIdx, ms.Peaks, Nx, Np, habAll, haAll, hbAll);
                scores.Positive.Free = PyramidScore(rr, free, ms.PeakIdx, ms.Peaks, Nx, Np, habFree, haFree, hbFree);
                scores.Positive.Linked = PyramidScore(rr, linked, ms.PeakIdx, ms.Peaks, Nx, Np, habLinked, haLinked, hbLinked);
            }
            else
            {
                // A free peptide has no linked side, so BestSite is built from All, and Free and
                // Linked from Simple, with Add(0).
                scores.Positive.BestSite = scores.Positive.All.Add(0);
                scores.Positive.Free = scores.Positive.Simple.Add(0);
                scores.Positive.Linked = scores.Positive.Simple.Add(0);
            }
            return scores;
        }

        /// <summary>
        /// For each result, marks the features whose peaks match peaks of any other result in the
        /// spectrum and scores them again, storing the outcome as that result's Shared component.
        /// map needs an entry for every result in ms.Features, as ScoreConflictingRunResults
        /// produces, or the indexer throws.
        /// </summary>
        public Dictionary<RunResult, Scores> UpdateSharedScores(Dictionary<RunResult, Scores> map, int Nx, int Np, MatchedSpectrum ms)
        {
            if (!ms.Features.Any())
            {
                return map;
            }
            var maxCharge = ms.Features.Keys.Max(x => x.Charge);
            var run = ms.Features.Keys.ToList();
            foreach (var rr in ms.Features.Keys)
            {
                // The index holds the observed peak m/z of every other result's features with bin
                // width 0.0001, so only near-identical peak positions count as shared.
                var featureIndex = new HashMassIndex<FragmentFeature>(ms.Features.Where(x => x.Key != rr).SelectMany(x => x.Value.SelectMany(ff => ff.Observed.Select(p => (p.MZ, ff)))), 0.0001);
                var (habAll, haAll, hbAll) = (rr.NumPossibleFragments, rr.NumPossibleFragmentsAlpha, rr.NumPossibleFragmentsBeta);
                var (habLinked, haLinked, hbLinked) = (rr.NumPossibleLinkedFragments, rr.NumPossibleLinkedFragmentsAlpha, rr.NumPossibleLinkedFragmentsBeta);
                var (habSimple, haSimple, hbSimple) = (rr.NumPossibleSimpleFragments, rr.NumPossibleSimpleFragmentsAlpha, rr.NumPossibleSimpleFragmentsBeta);
                var (habFree, haFree, hbFree) = (rr.NumPossibleFreeFragments, rr.NumPossibleFreeFragmentsAlpha, rr.NumPossibleFreeFragmentsBeta);
                var all = AllExtractor.Extract(rr, ms).AssignSharedFeatures(featureIndex, SpectrumAnnotator.Tools);
                var simple = SimpleExtractor.Extract(rr, ms).AssignSharedFeatures(featureIndex, SpectrumAnnotator.Tools);
                // Store Scores (all, simple, free, linked, bestSite)
                var scores = new Scores.ScoresComponent
                {
                    All = PyramidScore(rr, all, ms.PeakIdx, ms.Peaks, Nx, Np, habAll, haAll, hbAll),
                    Simple = PyramidScore(rr, simple, ms.PeakIdx, ms.Peaks, Nx, Np, habSimple, haSimple, hbSimple)
                };
                // If the peptide is a crosslink or monolink, more work needs to be done.
                if (rr.LinkedPeptide.Type != CrossLinkType.Free)
                {
                    var free = FreeExtractor.Extract(rr, ms).AssignSharedFeatures(featureIndex, SpectrumAnnotator.Tools);
                    var linked = LinkedExtractor.Extract(rr, ms).AssignSharedFeatures(featureIndex, SpectrumAnnotator.Tools);
                    var bestSite = BestSiteExtractor.Extract(rr, ms).AssignSharedFeatures(featureIndex, SpectrumAnnotator.Tools);
                    scores.BestSite = PyramidScore(rr, bestSite, ms.PeakIdx, ms.Peaks, Nx, Np, habAll, haAll, hbAll);
                    scores.Free = PyramidScore(rr, free, ms.PeakIdx, ms.Peaks, Nx, Np, habFree, haFree, hbFree);
                    scores.Linked = PyramidScore(rr, linked, ms.PeakIdx, ms.Peaks, Nx, Np, habLinked, haLinked, hbLinked);
                }
                else
                {
                    scores.BestSite = scores.All.Add(0);
                    scores.Free = scores.Simple.Add(0);
                    scores.Linked = scores.Simple.Add(0);
                }
                // Update the shared scores
                map[rr].Shared = rr.LinkedPeptide.IsHomotypicInterLink ? scores.Multiply(2.0) : scores;
            }
            return map;
        }

        /// <summary>
        /// PercentIntensity is the summed intensity of the distinct matched peaks over the spectrum
        /// total, times 100. Example: matched peaks of 300 and 200 in a spectrum summing 1000 give
        /// 500/1001·100 ≈ 49.95.
        /// </summary>
        private void UpdateSimilarityMetrics(MatchedSpectrum ms, RunResult rr, double totalSpecIntensity)
        {
            var features = AllExtractor.Extract(rr, ms);
            var peaks = features.SelectMany(ff => ff.Observed).Distinct().OrderBy(p => p.MZ).ToList();
            rr.PercentIntensity = peaks.Sum(p => Math.Abs(p.Intensity)) / totalSpecIntensity;
            rr.PercentIntensity *= 100;
            rr.SpectrumSimilarity = features.Similarity(ms.PeakIdx, rr.Charge, SpectrumAnnotator.Tools);
            rr.SpectrumSimilarity *= 100;
            (rr.AlphaSequenceScore, rr.BetaSequenceScore) = ScoreSequenceCoverage(rr, features);
        }

        /// <summary>
        /// All counts start at 1. nx adds each result, nx2 each new alpha or beta peptide id, np
        /// each non-free result, and np2 the new ids from non-free results only. Example: [free P1,
        /// crosslink P1–P2] gives (3, 2, 3, 2), since P1 was first counted on the free result.
        /// </summary>
        public (int, int, int, int) CountCandidates(List<RunResult> rrs)
        {
            var (nx, np, nx2, np2) = (1, 1, 1, 1);
            var alreadyCounted = new HashSet<int>();
            var peptides = new HashSet<int>();
            foreach (var rr in rrs)
            {
                nx++;
                var countA = peptides.Add(rr.LinkedPeptide.AlphaPeptide.Id) ? 1 : 0;
                var countB = (rr.LinkedPeptide.BetaPeptide != null) && peptides.Add(rr.LinkedPeptide.BetaPeptide.Id) ? 1 : 0;
                nx2 += countA + countB;
                if (rr.LinkedPeptide.Type != CrossLinkType.Free)
                {
                    np++;
                    np2 += countA + countB;
                }
            }
            return (nx, np, nx2, np2);
        }

        /// <summary>
        /// The features are copied into a new set, so envelope scoring does not change the caller's
        /// set; the FragmentFeature objects themselves are shared.
        /// </summary>
        public Scores.CrossLinkExpectationScores PyramidScore(RunResult rr, HashSet<FragmentFeature> features, HashMassIndex<MSPeak> spectrum,
            IList<MSPeak> spectrumPeaks, int Nxl, int Np, int hab, int ha, int hb, bool setFragmentWeights = false)
        {
            var topTwentyFragmentPeaks = spectrumPeaks.OrderByDescending(p => p.Intensity).Take(20).ToList();
            var localFeatures = new HashSet<FragmentFeature>(features);
            var (totalTheoreticalScore, totalAlphaTheoreticalScore, totalBetaTheoreticalScore) = ScoreIsotopicEnvelopes(rr, localFeatures, spectrum, spectrumPeaks, Nxl, Np,
                hab, ha, hb, topTwentyFragmentPeaks);
            return new Scores.CrossLinkExpectationScores
            {
                Score = totalTheoreticalScore,
                AlphaScore = totalAlphaTheoreticalScore,
                BetaScore = totalBetaTheoreticalScore
            };
        }

        /// <summary>
        /// Checks whether the first N accepted peaks of any fragment hit the 3 or 10 most intense
        /// spectrum peaks. A top-3 hit returns (true, 3, hits), a top-10 hit returns (true, 10,
        /// hits), and otherwise the result is (false, 10, 3).
        /// </summary>
        public (bool, int, int) GetDataDependentOMSSAParameters(IList<MSPeak> spectrumPeaks, Dictionary<CrossLinkFragment, List<MSPeak>> acceptedFeatures, int N = 1)
        {
            var omssaM = 3;
            var dataDependent = false;
            var omssaDt = 10;
            var topTwentyFragmentPeaks = spectrumPeaks.OrderByDescending(p => p.Intensity).Take(10).ToList();
            var intensitySortedTopThreeFragmentPeaks = topTwentyFragmentPeaks.OrderByDescending(p => p.Intensity).Take(3).ToList();
            // Peaks are deduplicated by m/z before counting, so a peak claimed by several
            // fragments counts once.
            var topThreeCount = acceptedFeatures.Values.SelectMany(v => v.Take(N)).DistinctBy(item => item.MZ).Intersect(intensitySortedTopThreeFragmentPeaks).Count();
            var topThirtyCount = acceptedFeatures.Values.SelectMany(v => v.Take(N)).DistinctBy(item => item.MZ).Intersect(topTwentyFragmentPeaks).Count();
            if (topThreeCount >= 1)
            {
                // Indicates we found a really big peak, concentrate on it moreso.
                omssaDt = 3;
                omssaM = topThreeCount;
                dataDependent = true;
            }
            else if (topThirtyCount >= 1)
            {
                // Indicates we found a smaller peak, concentrate on it just a little.
                omssaDt = 10;
                omssaM = topThirtyCount;
                dataDependent = true;
            }
            return (dataDependent, omssaDt, omssaM);
        }

        /// <summary>
        /// The window widens in steps: top 3, then 5, 10, 20. Each wider step is tried only if the
        /// list is long enough. The function returns at the first window where any accepted peak at
        /// isotope index iso is present. Lists shorter than 20 that reach the last check always
        /// yield (false, 20, 0).
        /// </summary>
        public (bool, int, int) GetDataDependentOMSSAParameters(Dictionary<CrossLinkFragment, List<MSPeak>> acceptedFeatures,
            List<MSPeak> intensitySortedTopTwentyFragmentPeaks, int iso)
        {
            // Returned when no window finds a hit.
            var omssaDt = 20;
            var omssaM = 0;
            var dataDependent = false;
            // Find the most common top 3 fragment peak in the list
            var countTopThreeCommon = acceptedFeatures.Values.Where(v => v.Count > iso).Select(v => v[iso])
                .Distinct().Intersect(intensitySortedTopTwentyFragmentPeaks.Take(3)).Count();
            if (countTopThreeCommon >= 1)
            {
                // Indicates we found a really big peak, concentrate on it moreso.
                omssaDt = 3;
                omssaM = countTopThreeCommon;
                dataDependent = true;
                return (dataDependent, omssaDt, omssaM);
            }
            if (intensitySortedTopTwentyFragmentPeaks.Count < 5)
            {
                return (false, 20, 0);
            }
            // Now do the same thing but for top five
            var countTopFiveCommon = acceptedFeatures.Values.Where(v => v.Count > iso).Select(v => v[iso])
                .Distinct().Intersect(intensitySortedTopTwentyFragmentPeaks.Take(5)).Count();
            if (countTopFiveCommon >= 1)
            {
                omssaDt = 5;
                omssaM = countTopFiveCommon;
                dataDependent = true;
                return (dataDependent, omssaDt, omssaM);
            }
            if (intensitySortedTopTwentyFragmentPeaks.Count < 10)
            {
                return (false, 20, 0);
            }
            // Now try doing it for top 10
            var countTopTenCommon = acceptedFeatures.Values.Where(v => v.Count > iso).Select(v => v[iso]).Distinct()
                .Intersect(intensitySortedTopTwentyFragmentPeaks.Take(10)).Count();
            if (countTopTenCommon >= 1)
            {
                omssaDt = 10;
                omssaM = countTopTenCommon;
                dataDependent = true;
                return (dataDependent, omssaDt, omssaM);
            }
            if (intensitySortedTopTwentyFragmentPeaks.Count < 20)
            {
                return (false, 20, 0);
            }
            // Finally try doing it for top twenty
            var countTopTwentyCommon = acceptedFeatures.Values.Where(v => v.Count > iso).Select(v => v[iso])
                .Distinct().Intersect(intensitySortedTopTwentyFragmentPeaks).Count();
            if (countTopTwentyCommon >= 1)
            {
                omssaDt = 20;
                omssaM = countTopTwentyCommon;
                dataDependent = true;
            }
            return (dataDependent, omssaDt, omssaM);
        }

        /// <summary>
        /// Sums expectation-based scores over isotope positions, from 0 up to the largest number of
        /// observed peaks on any feature. The data-dependent window for each position is found
        /// first, then ExScore is computed for the whole match, the alpha side and the beta side.
        /// Negative values are dropped from the sums.
        /// </summary>
        private (double, double, double) ScoreIsotopicEnvelopes(RunResult rr, HashSet<FragmentFeature> features, HashMassIndex<MSPeak> spectrum, IList<MSPeak> spectrumPeaks, int Nxl, int Np,
            int hab, int ha, int hb, List<MSPeak> topTwentyFragmentPeaks)
        {
            // DistinctBy keeps the first feature seen for each fragment, so repeated features of
            // one fragment add only one peak list.
            var fmap = features.DistinctBy(f => f.Fragment).ToDictionary(x => x.Fragment, x => x.Observed);
            var fmapAlpha = fmap.Keys.GetAlphaFragments().ToDictionary(f => f, f => fmap[f]);
            var fmapBeta = rr.LinkedPeptide.BetaPeptide != null ? fmap.Keys.GetBetaFragments().ToDictionary(f => f, f => fmap[f]) : fmapAlpha;
            // With no features, maxCount is 1, so one iteration still runs and scores zero matched
            // peaks.
            var maxCount = features.Any() ? features.Max(k => k.Observed.Count) : 1;
            var totalTheoreticalScore = 0d;
            var totalAlphaTheoreticalScore = 0d;
            var totalBetaTheoreticalScore = 0d;
            var allScores = new Dictionary<int, (bool, double, int, int, int, int)>();
            var alphaScores = new Dictionary<int, (bool, double, int, int, int, int)>();
            var betaScores = new Dictionary<int, (bool, double, int, int, int, int)>();
            // Score of the natural isotopic predicted distribution from crosslink
            // M0 | M1 + M2 | etc.
            var minMass = (int)rr.LinkedPeptide.AlphaPeptide.MonoIsotopicMass;
            var maxMass = rr.LinkedPeptide.BetaPeptide != null ? (int)rr.LinkedPeptide.BetaPeptide.MonoIsotopicMass : minMass;
            // Masses are truncated to whole numbers first. Example: alpha 1500, beta 2400 and
            // PrecursorScore 0.5 give (1897.37 + 750)/2 = 1323.68, truncated to 1323, plus 1,
            // which is 1324.
            var ppm = (int)((Math.Sqrt(minMass * maxMass) + Math.Min(minMass, maxMass) * rr.PrecursorScore) / 2) + 1;
            for (var iso = 0; iso < maxCount; iso++)
            {
                var (dataDependent, omssaT, omssaM) = GetDataDependentOMSSAParameters(fmap, topTwentyFragmentPeaks, iso);
                var (alphaIonDependent, alphaOmssaT, alphaOmssaM) = GetDataDependentOMSSAParameters(fmapAlpha, topTwentyFragmentPeaks, iso);
                var (betaIonDependent, betaOmssaT, betaOmssaM) = GetDataDependentOMSSAParameters(fmapBeta, topTwentyFragmentPeaks, iso);
                allScores[iso] = (dataDependent, MassToleranceOMSSA, hab, omssaT, omssaM, ppm);
                alphaScores[iso] = (alphaIonDependent, MassToleranceOMSSA, ha, alphaOmssaT, alphaOmssaM, ppm);
                betaScores[iso] = (betaIonDependent, MassToleranceOMSSA, hb, betaOmssaT, betaOmssaM, ppm);
            }

            for (var iso = 0; iso < maxCount; iso++)
            {
                var (dd, omssaTol, h, dt, m, ppmPar) = allScores[iso];
                var (aIonDependent, omssaATol, hA, alphaOmssaT, alphaOmssaM, ppmAPar) = alphaScores[iso];
                bool ibd;
                double omssaBT;
                int hB, dtB, mB, ppmBPar2;
                // A missing beta peptide or a homotypic link reuses the alpha parameters for the
                // beta side.
                if (rr.LinkedPeptide.BetaPeptide == null || rr.LinkedPeptide.IsHomotypicInterLink)
                {
                    ibd = aIonDependent;
                    omssaBT = omssaATol;
                    hB = hA;
                    dtB = alphaOmssaT;
                    mB = alphaOmssaM;
                    ppmBPar2 = ppmAPar;
                }
                else
                {
                    (ibd, omssaBT, hB, dtB, mB, ppmBPar2) = betaScores[iso];
                }
                // CountRelevantPeaks is called with its default isotope 0, so every iteration uses
                // the same peak counts.
                var (totalPeakCount, totalAlphaPeakCount, totalBetaPeakCount) = CountRelevantPeaks(rr, features, spectrum, spectrumPeaks);
                var scores = new Scores.CrossLinkExpectationScores
                {
                    E = XLinkAlgorithm.ExScore(dd, Nxl, totalPeakCount, h, spectrumPeaks.Count + 1, dt, m, omssaTol, ppmPar),
                    Ea = XLinkAlgorithm.ExScore(aIonDependent, Np, totalAlphaPeakCount, hA, spectrumPeaks.Count + 1, alphaOmssaT, alphaOmssaM,
                        omssaATol, ppmAPar),
                    Eb = XLinkAlgorithm.ExScore(ibd, Np, totalBetaPeakCount, hB, spectrumPeaks.Count + 1, dtB, mB, omssaBT,
                        ppmBPar2)
                };
                // Only the non-negative part of each iteration's scores is added, so one poor
                // isotope position cannot lower the totals.
                totalTheoreticalScore += Math.Max(scores.Score, 0);
                totalAlphaTheoreticalScore += Math.Max(scores.AlphaScore, 0);
                totalBetaTheoreticalScore += Math.Max(scores.BetaScore, 0);
            }
            return (totalTheoreticalScore, totalAlphaTheoreticalScore, totalBetaTheoreticalScore);
        }

        /// <summary>
        /// The "counts" are the summed feature scores of the features that have a peak at the given
        /// isotope index, truncated to int, plus 1. Example: feature scores totalling 2.7 give 2 +
        /// 1 = 3, and no features give 1.
        /// </summary>
        private (int, int, int) CountRelevantPeaks(RunResult rr, HashSet<FragmentFeature> features, HashMassIndex<MSPeak> spectrum, IList<MSPeak> spectrumPeaks, int isotope = 0)
        {
            var acceptedAll = new HashSet<FragmentFeature>(features.Where(f => f.Observed.Count > isotope));
            var totalCount = (int)new HashMassIndex<FragmentFeature>(acceptedAll.Select(f => (f.Observed[isotope].MZ, f)), 0.0001)
                .Bins.Sum(b => b.Item2.Sum(x => x.Score));

            var alphaCount = (int)new HashMassIndex<FragmentFeature>(acceptedAll.GetAlphaFragments().Select(f => (f.Observed[isotope].MZ, f)), 0.0001)
                .Bins.Sum(b => b.Item2.Sum(x => x.Score));
            // Without a beta peptide, the beta count copies the alpha count.
            var betaCount = rr.LinkedPeptide.BetaPeptide != null ? (int)new HashMassIndex<FragmentFeature>(acceptedAll.GetBetaFragments().Select(f => (f.Observed[isotope].MZ, f)), 0.0001)
                .Bins.Sum(b => b.Item2.Sum(x => x.Score)) : alphaCount;

            return (totalCount + 1, alphaCount + 1, betaCount + 1);
        }

        /// <summary>
        /// Within each spectrum and modified peptide-pair key, keeps only one member of a group:
        /// the one with the highest PrecursorScore, and among ties the one with the lowest
        /// MonoIsotopicMass. Example: scores 0.9, 0.9 and 0.7 with masses 2000.1 and 1998.1 for the
        /// two 0.9 results keep the 1998.1 one.
        /// </summary>
        private static void TruncateTertiaryLossConflicts(List<RunResult> havePrecursors)
        {
            // Add the top performing RunResult scored by precursor score to the candidates
            Parallel.ForEach(havePrecursors.ParallelGroupByToDictionary(z => z.FragmentRetentionTimes[0]), GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                foreach (var group in kvp.Value.GroupBy(x => x.LinkedPeptide.ModifiedPeptidePairKey(true)))
                {
                    // Groups with a single member keep their status, which is why a result
                    // arriving as Undecided is also removed by the final RemoveAll.
                    if (group.Count() <= 1)
                    {
                        continue;
                    }
                    foreach (var item in group)
                    {
                        // Every member is reset first, so all losers are left Undecided and
                        // removed below.
                        item.DecisionStatus = RunResultDecisionStatus.Undecided;
                    }
                    var group2 = group.GroupBy(y => y.PrecursorScore).OrderByDescending(g => g.Key).First();
                    (group2.Count() < 2 ? group2.First() : group2.OrderBy(y => y.MonoIsotopicMass).First()).DecisionStatus = RunResultDecisionStatus.Accepted;
                }
            });
            // Removal happens after the parallel loop, so the list is not changed while it is
            // being grouped.
            havePrecursors.RemoveAll(y => y.DecisionStatus == RunResultDecisionStatus.Undecided);
        }
    }
    #endregion
}
