/*
 * Scores and checks cross-link identifications held in a RunResult against fragment spectra.
 * PercentIntensity matches theoretical isotope peaks of the selected fragments to observed peaks
 * and reports the share of spectrum intensity they explain. GetCrossLinkSites lists candidate
 * residue pairs. Both ScoreSites overloads score candidate sites with XLinkAlgorithm.EabScore as
 * the negative natural log of a probability. AssessRunResult raises quality flags and, as a side
 * effect, writes the contiguous fragment counts back onto the RunResult. It uses
 * HighestContiguousSequence for those counts.
 */
namespace CrossLink.Processing
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using CrossLink.Core.Domain;
    using CrossLink.Core.Utility;
    using CrossLink.Processing.Algorithms;
    using CrossLink.Processing.Steps;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Extensions;
    using SelvaTor.Processing.Steps;
    using ObriRia.Core.Domain;

    /// <summary>
    /// Cross Link Processing Utilities
    /// </summary>
    public static class CrossLinkProcessingUtility
    {
        /// <summary>
        /// Returns the percentage of total peak intensity in sortedPeaks that is explained by
        /// isotope peaks of runResult.SelectedCrossLinkFragments, each matched within the
        /// selector's one-sided m/z tolerance. For example, a total of 1000 with matched peaks
        /// summing to 250 gives 25. A total intensity of zero makes the final division yield NaN or
        /// infinity.
        /// </summary>
        public static double PercentIntensity(
            RunResult runResult,
            IList<MSPeak> sortedPeaks,
            AccurateMassSelector massSelector)
        {
            if (sortedPeaks == null || sortedPeaks.Count < 0)
            {
                return double.NaN;
            }

            // Calcualte total intensity
            var totalIntensity = sortedPeaks.Sum(p => p.Intensity);

            HashSet<MSPeak> alphaPeaks = new HashSet<MSPeak>();
            HashSet<MSPeak> betaPeaks = new HashSet<MSPeak>();
            // Because this is a set, an observed peak claimed by several fragments or isotopes
            // adds its intensity only once to the numerator.
            HashSet<MSPeak> matchedPeaks = new HashSet<MSPeak>();

            // Each fragment starts with a zero offset, so a shift measured on one fragment never
            // carries over to the next.
            foreach (var fragment in runResult.SelectedCrossLinkFragments)
            {
                // Holds the observed-minus-theoretical m/z shift of the first isotope. It is then
                // added to the later isotopes so they are searched where the measured envelope
                // actually sits. If the first isotope has no match, the offset stays zero.
                double theoreticalPeakOffsetOriginal = 0;
                // The loop count comes from the isotopes returned by the cutoff call, but the
                // peaks are read from the full profile by index, starting at zero.
                for (int i = 0; i < fragment.TheoreticalIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(1.0).ToList().Count; i++)
                {
                    var peak = fragment.TheoreticalIsotopicProfile[i];
                    var peakMz = peak.MZ + theoreticalPeakOffsetOriginal;
                    // The window is symmetric. With a tolerance of 0.01, a peak at 500.25 accepts
                    // observed peaks from 500.24 to 500.26 inclusive.
                    var peakMzVariability = massSelector.GetMZToleranceForMassOneSide(peakMz);

                    var possiblePeakMatches = sortedPeaks.Where(item =>
                            item.MZ <= (peakMz + peakMzVariability) && item.MZ >= (peakMz - peakMzVariability)).ToList();

                    if (possiblePeakMatches.Count != 0)
                    {
                        // When two candidates are equally close, the first one in sortedPeaks
                        // order wins. Distances are compared with a 1e-10 slack so that
                        // floating-point noise does not break the tie test.
                        var minDistance = possiblePeakMatches.Min(item => Math.Abs(item.MZ - peakMz));
                        var closestPeak = possiblePeakMatches.FirstOrDefault(item => Math.Abs(Math.Abs(item.MZ - peakMz) - minDistance) < 1e-10);

                        // Only the first isotope sets the offset. At that point the offset is
                        // still zero, so peakMz equals peak.MZ.
                        if (i == 0)
                        {
                            theoreticalPeakOffsetOriginal = closestPeak.MZ - peak.MZ;
                        }

                        // Only add the peak if it isn't in the hashset.
                        if (!matchedPeaks.Contains(closestPeak))
                        {
                            matchedPeaks.Add(closestPeak);
                        }

                        if (fragment.IsAlphaFragment)
                        {
                            alphaPeaks.Add(closestPeak);
                        }
                        else if (fragment.IsBetaFragment)
                        {
                            betaPeaks.Add(closestPeak);
                        }
                    }
                }
            }

            // Both sums use raw intensities, so the result lies between 0 and 100 whenever every
            // intensity is non-negative.
            return 100.0 * (matchedPeaks.Sum(p => p.Intensity) / totalIntensity);
        }

        /// <summary>
        /// Builds the list of possible link positions for the run result's peptide from the residue
        /// sites each peptide offers to the cross-linker. Duplicates are removed by site key, and
        /// every returned site is initialised as valid with resolutions and shares of 1. Free
        /// peptides and unhandled types give an empty list.
        /// </summary>
        public static List<CrossLinkSite> GetCrossLinkSites(RunResult runResult)
        {
            List<CrossLinkSite> sites = new List<CrossLinkSite>();
            if (runResult.LinkedPeptide.Type == CrossLinkType.Free)
            {
                return sites;
            }

            CrossLinkPeptide xl = runResult.LinkedPeptide;
            // Alpha-reactive positions on the alpha peptide are needed by every branch below, so
            // they are computed once here.
            List<int> alphaPeptideAlphaSites = xl.AlphaPeptide.GetAlphaLinkSites(xl.CrossLinker);
            // For a link between two peptides, every alpha-peptide site is paired with every
            // beta-peptide site. For example, alpha sites [3,7] and beta sites [2] give (3,2) and
            // (7,2).
            if (xl.Type == CrossLinkType.CrossLinked || xl.Type == CrossLinkType.CrossLinkedPlusDeadEnd)
            {
                List<int> betaPeptideBetaSites = xl.BetaPeptide.GetBetaLinkSites(xl.CrossLinker);
                // A heterobifunctional linker can bind in either orientation. The second product
                // therefore pairs the alpha peptide's beta-reactive sites with the beta peptide's
                // alpha-reactive sites.
                if (xl.CrossLinker.HeteroBiFunctional)
                {
                    List<int> alphaPeptideBetaSites = xl.AlphaPeptide.GetBetaLinkSites(xl.CrossLinker);
                    List<int> betaPeptideAlphaSites = xl.BetaPeptide.GetAlphaLinkSites(xl.CrossLinker);
                    sites.AddRange(alphaPeptideAlphaSites.SelectMany(alphaSite => betaPeptideBetaSites, (alphaSite, betaSite) => new CrossLinkSite(xl, alphaSite, betaSite)));
                    sites.AddRange(alphaPeptideBetaSites.SelectMany(alphaSite => betaPeptideAlphaSites, (alphaSite, betaSite) => new CrossLinkSite(xl, alphaSite, betaSite)));
                }
                else
                {
                    sites.AddRange(alphaPeptideAlphaSites.SelectMany(alphaSite => betaPeptideBetaSites, (alphaSite, betaSite) => new CrossLinkSite(xl, alphaSite, betaSite)));
                }
            }
            else if (xl.Type == CrossLinkType.SelfLinked)
            {
                // Both ends lie on the alpha peptide. Each orientation keeps only pairs whose
                // first position is lower, so the lower residue always comes first and no residue
                // links to itself.
                if (xl.CrossLinker.HeteroBiFunctional)
                {
                    List<int> alphaPeptideBetaSites = xl.AlphaPeptide.GetBetaLinkSites(xl.CrossLinker);
                    sites.AddRange(alphaPeptideAlphaSites
                        .SelectMany(alphaSite => alphaPeptideBetaSites, (alphaSite, betaSite) => new { alphaSite, betaSite })
                        .Where(a => a.alphaSite < a.betaSite)
                        .Select(a => new CrossLinkSite(xl, a.alphaSite, a.betaSite)));
                    sites.AddRange(alphaPeptideBetaSites
                        .SelectMany(betaSite => alphaPeptideAlphaSites, (betaSite, alphaSite) => new { betaSite, alphaSite })
                        .Where(a => a.betaSite < a.alphaSite)
                        .Select(a => new CrossLinkSite(xl, a.betaSite, a.alphaSite)));
                }
                else
                {
                    // Keeping only a < b yields each unordered pair once. For example, sites
                    // [2,5,7] give (2,5), (2,7) and (5,7).
                    sites.AddRange(alphaPeptideAlphaSites.SelectMany(alphaSite => alphaPeptideAlphaSites, (alphaSite, alphaSite2) => new { alphaSite, alphaSite2 })
                        .Where(a => a.alphaSite < a.alphaSite2)
                        .Select(a => new CrossLinkSite(xl, a.alphaSite, a.alphaSite2)));
                }
            }
            else if (xl.Type == CrossLinkType.DeadEnd || xl.Type == CrossLinkType.CleavedCrossLink)
            {
                // Single-ended forms record one residue, stored as both positions of the site.
                // Union merges the two reactive lists without repeating a position.
                if (xl.CrossLinker.HeteroBiFunctional)
                {
                    List<int> alphaPeptideBetaSites = xl.AlphaPeptide.GetBetaLinkSites(xl.CrossLinker);
                    List<int> alphaPeptideLinkSites = alphaPeptideAlphaSites.Union(alphaPeptideBetaSites).ToList();
                    sites.AddRange(alphaPeptideLinkSites.Select(alphaSite => new CrossLinkSite(xl, alphaSite, alphaSite)));
                }
                else
                {
                    sites.AddRange(alphaPeptideAlphaSites.Select(alphaSite => new CrossLinkSite(xl, alphaSite, alphaSite)));
                }
            }

            // The first site seen for each key is kept, so a pair produced by both
            // heterobifunctional orientations survives only once.
            var uniqueSitesDict = new Dictionary<string, CrossLinkSite>();

            foreach (CrossLinkSite s in sites)
            {
                var key = s.GetSiteKey();
                if (!uniqueSitesDict.ContainsKey(key))
                {
                    uniqueSitesDict.Add(key, s);
                }
            }

            var uniqueSites = uniqueSitesDict.Values.ToList();
            // These fields start at 1 for every returned site, whatever values the CrossLinkSite
            // objects held before.
            foreach (CrossLinkSite s in uniqueSites)
            {
                s.IsValid = true;
                s.InternalResolution = 1;
                s.ExternalResolution = 1;
                s.InternalShare = 1;
                s.ExternalShare = 1;
            }

            return uniqueSites;
        }

        /// <summary>
        /// Scores each candidate site as -ln(probability) from EabScore and returns the scores
        /// keyed by site. As a side effect it overwrites each site's SupportingFragments with the
        /// matched fragments that evaluate true for it.
        /// </summary>
        public static Dictionary<CrossLinkSite, double> ScoreSites(
            List<CrossLinkSite> sites,
            List<CrossLinkFragment> possibleFragments,
            List<CrossLinkFragment> matchedFragments,
            double fragmentTolerance,
            int totalFragmentPeakCount)
        {
            bool HasAlphaCleavedXLFragment = matchedFragments.Any(f => f.AlphaFragment != null && f.IsCleavedLink);
            bool HasBetaCleavedXLFragment = matchedFragments.Any(f => f.BetaFragment != null);

            // Find the fragment that supports the most sites
            int maxSupport = 0;
            foreach (var site in sites)
            {
                // maxSupport becomes the largest number of distinct-mass theoretical fragments
                // that any single site could explain. It is passed to EabScore as the reference
                // for every site.
                var distinctMasses = possibleFragments.Where(f => f.EvaluateForSite(site)).DistinctBy(f => f.MonoIsotopicMass);

                int numSupport = distinctMasses.Sum(f => f.EvaluateForSite(site) ? 1 : 0);
                if (numSupport > maxSupport)
                {
                    maxSupport = numSupport;
                }
            }

            var scores = new Dictionary<CrossLinkSite, double>();

            foreach (var site in sites)
            {
                List<CrossLinkFragment> supportingFragments = new List<CrossLinkFragment>();
                List<CrossLinkFragment> contradictingFragments = new List<CrossLinkFragment>();
                // Each matched fragment goes into exactly one list, depending on EvaluateForSite
                // for the current site.
                foreach (var f in matchedFragments)
                {
                    if (f.EvaluateForSite(site))
                    {
                        supportingFragments.Add(f);
                    }
                    else
                    {
                        contradictingFragments.Add(f);
                    }
                }

                site.SupportingFragments = supportingFragments;

                // The site count passed to the score is one more than the number of candidates.
                int numberOfSites = sites.Count + 1;
                // Fragments that share a monoisotopic mass count once. For example, two charge
                // states of the same ion add 1 to numMatched.
                int numMatched = site.SupportingFragments.DistinctBy(f => f.MonoIsotopicMass).Sum(f => f.EvaluateForSite(site) ? 1 : 0);
                int totalPeakCount = totalFragmentPeakCount;
                double maxFragmentMass = 1200;
                double tolerance = fragmentTolerance;

                // Score via Eab
                double probability = XLinkAlgorithm.EabScore(false, numberOfSites, numMatched, maxSupport, totalPeakCount, tolerance, maxFragmentMass);
                // A probability of 0.01 gives a score of about 4.6. A probability of 1 gives 0,
                // and a probability of 0 gives positive infinity.
                scores[site] = -Math.Log(probability);
            }

            return scores;
        }

        /// <summary>
        /// Stores site scores on runResult.CrossLinkSites, using the fragments matched at retention
        /// time rt. Free peptides are handed to the faux-site scorer, which updates BestSiteScore
        /// instead.
        /// </summary>
        public static void ScoreSites(RunResult runResult, List<CrossLinkFragment> possibleFragments, double rt, double fragmentTolerance, int totalFragmentPeakCount)
        {
            // Check to see if the best hit was a free peptide.
            if (runResult.LinkedPeptide.Type == CrossLinkType.Free)
            {
                // A free peptide has no CrossLinkSites to score, so the method returns right after
                // the faux score is assigned.
                AssignFreePeptideFauxSiteScore(runResult, possibleFragments, rt, fragmentTolerance, totalFragmentPeakCount);
                return;
            }

            // Find the fragment that supports the most sites
            int maxSupport = 0;
            foreach (var site in runResult.CrossLinkSites)
            {
                // Unlike the list overload, this one counts a theoretical fragment once per mass
                // and charge combination. The same mass at charges 1 and 2 therefore gives a
                // support of 2 here.
                var distinctMasses = possibleFragments.Where(f => f.EvaluateForSite(site)).DistinctBy(f => $"{f.MonoIsotopicMass}_{f.Charge}");

                int numSupport = distinctMasses.Count();
                if (numSupport > maxSupport)
                {
                    maxSupport = numSupport;
                }
            }

            foreach (var site in runResult.CrossLinkSites)
            {
                List<CrossLinkFragment> supportingFragments = new List<CrossLinkFragment>();
                List<CrossLinkFragment> contradictingFragments = new List<CrossLinkFragment>();
                // The matched fragments are taken from RTFragmentMap for the given rt, so that map
                // must hold an entry for rt before this is called.
                foreach (var f in runResult.RTFragmentMap[rt])
                {
                    if (f.EvaluateForSite(site))
                    {
                        supportingFragments.Add(f);
                    }
                    else
                    {
                        contradictingFragments.Add(f);
                    }
                }

                site.SupportingFragments = supportingFragments;

                int numberOfSites = runResult.CrossLinkSites.Count + 1;
                // Here numMatched collapses fragments by mass alone, so two charge states of one
                // matched ion count once.
                int numMatched = site.SupportingFragments.DistinctBy(f => f.MonoIsotopicMass).Count();
                int totalPeakCount = totalFragmentPeakCount;
                double maxFragmentMass = 1200;
                double tolerance = fragmentTolerance;

                // Score via Eab
                double probability = XLinkAlgorithm.EabScore(false, numberOfSites, numMatched, maxSupport, totalPeakCount, tolerance, maxFragmentMass);
                // The score is written onto the site itself rather than returned.
                site.SiteScore = -Math.Log(probability);
            }
        }

        /// <summary>
        /// Gives a free peptide a score by inventing candidate positions on the alpha peptide and
        /// scoring them as if they were link sites. BestSiteScore is only ever raised by this
        /// method.
        /// </summary>
        private static void AssignFreePeptideFauxSiteScore(RunResult runResult, List<CrossLinkFragment> possibleFragments, double rt, double fragmentTolerance, int totalFragmentPeakCount)
        {
            // choose what site we want to grade
            List<int> linkSites = runResult.LinkedPeptide.AlphaPeptide.GetLinkSites(runResult.Run.Experiment.CrossLinker);
            // if it lacked a normal fixed or variable residue, check the elements modified sites (we assume ie only one element mod attached)
            if (!linkSites.Any())
            {
                if (runResult.LinkedPeptide.AlphaPeptide.ElementalModificationSites.Any())
                {
                    // When the cross-linker offers no residue, positions are taken from elemental
                    // modification sites as Item1 minus one.
                    linkSites = runResult.LinkedPeptide.AlphaPeptide.ElementalModificationSites.Select(tpl => tpl.Item1 - 1).ToList();
                }
                // we still dont have a valid site so we just pick the middle one
                if (!linkSites.Any())
                {
                    // The final fallback is the middle position by integer division. For example,
                    // a sequence of length 11 gives 5.
                    linkSites.Add(runResult.LinkedPeptide.AlphaPeptide.Sequence.Length / 2);
                }
            }

            // Find the fragment that supports the most sites
            int maxSupport = 0;
            foreach (var site in linkSites)
            {
                // Each position becomes a site built without the precursor-type restriction, with
                // -1 as the third argument.
                var faux = CrossLinkSite.BuildWithoutPrecursorTypeRestriction(runResult.LinkedPeptide, site, -1);
                var distinctMasses = possibleFragments.Where(f => f.EvaluateForSite(faux)).DistinctBy(f => f.MonoIsotopicMass);

                int numSupport = distinctMasses.Count();
                if (numSupport > maxSupport)
                {
                    maxSupport = numSupport;
                }
            }


            int numberOfSites = linkSites.Count + 1;
            // numMatched is every fragment matched at rt, with no per-site filtering or mass
            // deduplication.
            int numMatched = runResult.RTFragmentMap[rt].Count;
            int totalPeakCount = totalFragmentPeakCount;
            double maxFragmentMass = 1200;
            double tolerance = fragmentTolerance;

            // Score via Eab
            double probability = XLinkAlgorithm.EabScore(false, numberOfSites, numMatched, maxSupport, totalPeakCount, tolerance, maxFragmentMass);
            // Math.Max keeps any higher score already stored, so repeated calls never lower
            // BestSiteScore.
            runResult.BestSiteScore = Math.Max(-Math.Log(probability), runResult.BestSiteScore);
        }

        /// <summary>
        /// Collects assessment flags for one run result and records the best contiguous forward and
        /// backward fragment runs for the alpha and beta peptides. Each cancellation check returns
        /// the flags gathered so far, so a cancelled call can leave the contiguity fields unset.
        /// </summary>
        public static IEnumerable<AssessmentFlag> AssessRunResult(BackgroundWorker bw, RunResult runResult, IEnumerable<RunResult> allRunResults, int MinContiguousFragments, bool includeInnerFrags)
        {
            List<AssessmentFlag> flagList = new List<AssessmentFlag>();

            // Conflict Detection
            if (bw.CancellationPending)
            {
                return flagList;
            }

            // A conflict is another run result seen at this run result's best fragment retention
            // time, with a precursor mass close to this one. Its decision status must equal this
            // one's or be Unknown.
            List<RunResult> conflicts = allRunResults.Where(rr =>
            {
                bool sameRun = runResult == rr;
                bool doNotPassFilter = runResult.DecisionStatus != rr.DecisionStatus && rr.DecisionStatus != RunResultDecisionStatus.Unknown;
                // Conflicts are only looked for when this result is not a decoy. The window is
                // asymmetric and exclusive: with the other mass at 1000, this mass must lie
                // strictly between 998 and 1005.
                bool NotAllowedConflict = runResult.Decoy == false && runResult.LinkedPeptide.MonoIsotopicMass > (rr.LinkedPeptide.MonoIsotopicMass - 2) && runResult.LinkedPeptide.MonoIsotopicMass < (rr.LinkedPeptide.MonoIsotopicMass + 5);
                bool HasSameRetentionTime = rr.FragmentRetentionTimes.Contains(runResult.BestFragmentRT);
                return !sameRun && !doNotPassFilter && NotAllowedConflict && HasSameRetentionTime;
            }).ToList();

            if (bw.CancellationPending)
            {
                return flagList;
            }

            // A lower Q among the conflicts adds the high-scoring flag, while any conflict at all
            // adds the generic one, so both can appear together.
            if (conflicts.Any(item => item.Q < runResult.Q))
            {
                flagList.Add(AssessmentFlag.GenericHasHighScoringConflicts);
            }

            if (conflicts.Count > 0)
            {
                flagList.Add(AssessmentFlag.GenericHasConflicts);
            }

            if (bw.CancellationPending)
            {
                return flagList;
            }

            // Alpha checks use the selected fragments marked as alpha.
            var alphaPeptideFragments = runResult.SelectedCrossLinkFragments.Where(item => item.IsAlphaFragment).ToList();
            alphaPeptideFragments = alphaPeptideFragments ?? new List<CrossLinkFragment>();

            if (alphaPeptideFragments.Count == 0)
            {
                flagList.Add(AssessmentFlag.GenericCrossLinkPeptideMissingFragments);
            }

            if (alphaPeptideFragments.Count < MinContiguousFragments)
            {
                flagList.Add(AssessmentFlag.GenericCrossLinkPeptideLowOnFragments);
            }

            // If no alpha fragments exist, both Any calls are false, so the one-side flag is added
            // as well as the missing-fragments flag.
            if (!alphaPeptideFragments.Any(item => item.AlphaFragment.IsForwardIon) ||
                !alphaPeptideFragments.Any(item => item.AlphaFragment.IsBackwardIon))
            {
                flagList.Add(AssessmentFlag.GenericMissingFragmentsOneSideFlag);
            }
            // The parent-ion reward needs either a cleaved-link alpha parent ion, or a
            // cross-linked alpha parent ion whose beta part is a one-residue internal ion. It is
            // granted only when the peptide type is neither Free nor SelfLinked.
            if (alphaPeptideFragments.Any(item => item.Type == CrossLinkType.CleavedCrossLink && item.AlphaFragment.IsParentIon)
                || alphaPeptideFragments.Any(item => item.Type == CrossLinkType.CrossLinked && item.AlphaFragment.IsParentIon && item.BetaFragment.IsInternalIon && item.BetaFragment.Sequence.Length == 1))
            {
                if (runResult.LinkedPeptide.Type != CrossLinkType.Free && runResult.LinkedPeptide.Type != CrossLinkType.SelfLinked)
                {
                    flagList.Add(AssessmentFlag.CleavedLinkParentIonReward);
                }
            }
            if (bw.CancellationPending)
            {
                return flagList;
            }


            // Fragment numbers are deduplicated and sorted first, because
            // HighestContiguousSequence only counts steps of exactly one between neighbours.
            var alphaMatchedFwdFrags = alphaPeptideFragments.Where(item => item.AlphaFragment.IsForwardIon).Select(item => item.AlphaFragment.Number).Distinct().OrderBy(n => n).ToList();
            var alphaMatchedBkdFrags = alphaPeptideFragments.Where(item => item.AlphaFragment.IsBackwardIon).Select(item => item.AlphaFragment.Number).Distinct().OrderBy(n => n).ToList();
            runResult.BestForwardContiguousAlpha = HighestContiguousSequence(alphaMatchedFwdFrags);
            runResult.BestBackwardContiguousAlpha = HighestContiguousSequence(alphaMatchedBkdFrags);

            // The flag is raised only when both directions fall short. A single long run in either
            // direction is enough to avoid it.
            if (runResult.BestForwardContiguousAlpha < MinContiguousFragments && runResult.BestBackwardContiguousAlpha < MinContiguousFragments)
            {
                flagList.Add(AssessmentFlag.GenericNoContiguousFragments);
            }

            if (bw.CancellationPending)
            {
                return flagList;
            }

            // With no beta peptide, the alpha contiguity values are copied to the beta fields, and
            // the beta checks are skipped.
            if (runResult.LinkedPeptide.BetaPeptide == null)
            {
                runResult.BestForwardContiguousBeta = runResult.BestForwardContiguousAlpha;
                runResult.BestBackwardContiguousBeta = runResult.BestBackwardContiguousAlpha;
                return flagList;
            }

            var betaPeptideFragments = runResult.SelectedCrossLinkFragments.Where(item => item.IsBetaFragment).ToList();
            // The missing, low and one-side flags can be added a second time here for the beta
            // peptide, so the same flag may appear twice in the result.
            if (betaPeptideFragments.Count == 0)
            {
                flagList.Add(AssessmentFlag.GenericCrossLinkPeptideMissingFragments);
            }

            if (betaPeptideFragments.Count < MinContiguousFragments)
            {
                flagList.Add(AssessmentFlag.GenericCrossLinkPeptideLowOnFragments);
            }

            if (!betaPeptideFragments.Any(item => item.BetaFragment.IsForwardIon) ||
                !betaPeptideFragments.Any(item => item.BetaFragment.IsBackwardIon))
            {
                flagList.Add(AssessmentFlag.GenericMissingFragmentsOneSideFlag);
            }
            // A class number of 5 from CrimpFDR stops the method before the beta contiguity values
            // are computed.
            if (bw.CancellationPending || CrimpFDR.GetClassNumber(runResult) == 5)
            {
                return flagList;
            }

            var betaMatchedFwdFrags = betaPeptideFragments.Where(item => item.BetaFragment.IsForwardIon).Select(item => item.BetaFragment.Number).Distinct().OrderBy(n => n).ToList();
            var betaMatchedBkdFrags = betaPeptideFragments.Where(item => item.BetaFragment.IsBackwardIon).Select(item => item.BetaFragment.Number).Distinct().OrderBy(n => n).ToList();
            runResult.BestForwardContiguousBeta = HighestContiguousSequence(betaMatchedFwdFrags);
            runResult.BestBackwardContiguousBeta = HighestContiguousSequence(betaMatchedBkdFrags);
            // Matching on Name means the no-contiguous flag is added at most once, even when both
            // peptides fall short.
            if (flagList.All(f => f.Name != AssessmentFlag.GenericNoContiguousFragments.Name) &&
                runResult.BestForwardContiguousBeta < MinContiguousFragments &&
                runResult.BestBackwardContiguousBeta < MinContiguousFragments)
            {
                flagList.Add(AssessmentFlag.GenericNoContiguousFragments);
            }

            // This is the beta mirror of the alpha parent-ion reward: the beta fragment is the
            // parent ion, and the alpha fragment must be a one-residue internal ion.
            if (betaPeptideFragments.Any(item => item.Type == CrossLinkType.CleavedCrossLink && item.BetaFragment.IsParentIon) ||
                betaPeptideFragments.Any(item => item.Type == CrossLinkType.CrossLinked && item.BetaFragment.IsParentIon && item.AlphaFragment.IsInternalIon && item.AlphaFragment.Sequence.Length == 1))
            {
                if (runResult.LinkedPeptide.Type != CrossLinkType.Free && runResult.LinkedPeptide.Type != CrossLinkType.SelfLinked)
                {
                    flagList.Add(AssessmentFlag.CleavedLinkParentIonReward);
                }
            }
            return flagList;
        }

        /// <summary>
        /// Returns the length of the longest run of consecutive integers in a sorted input. For
        /// example, [1,2,3,5,6] gives 3, [3,4] gives 2, and an empty input gives 0.
        /// </summary>
        public static int HighestContiguousSequence(IEnumerable<int> sequence)
        {
            int bestSoFar = 0;
            int localContiguous = 0;
            int previous = 0;

            foreach (var index in sequence)
            {
                // previous starts at 0, so a first value of 1 continues a run from zero. A
                // repeated value has a difference of 0 and starts a new run.
                if (index - previous == 1)
                {
                    localContiguous = localContiguous + 1;
                }
                else
                {
                    if (localContiguous > bestSoFar)
                    {
                        bestSoFar = localContiguous;
                    }

                    // A break starts a new run of length 1 after the run just ended has been
                    // recorded in bestSoFar.
                    localContiguous = 1;
                }

                previous = index;
            }

            // The last run is never closed by a break inside the loop, so it is compared here.
            return Math.Max(bestSoFar, localContiguous);
        }


    }
}
