/*
 * Scores and filters cross-link fragment matches. The distance helpers measure how much of an
 * observed set is left unexplained by an expected set or spectrum. Where peaks are compared,
 * ComplementaryNeutralAdditionPeakWeight takes a point off for each peak with a partner at a
 * shifted mass and adds a point back for a partner at the opposite shift. Alpha/beta selectors
 * pick side-specific subsets, which the counting helpers reduce by sequence or by first observed
 * peak. The threshold predicates stop enumerating as soon as the limit is passed.
 */
using CrossLink.Core.Domain;
using SelvaTor.Processing;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Extensions;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public static class FragmentFeatureExtensions
    {
        /// <summary>
        /// Counts what LeftDifference yields against expected deduplicated by FeatureKey, then
        /// divides by the full expected count, duplicates included; e.g. 3 left over against 6
        /// expected gives 0.5.
        /// </summary>
        public static double SetDifferenceRatioDistance(this List<CrossLinkFragment> observed, List<CrossLinkFragment> expected)
        {
            var difference = observed.LeftDifference(expected.DistinctBy(f => f.FeatureKey)).ToList();
            var expectedCount = expected.Count;

            // An empty expected list scores 0 before any division.
            if (expectedCount == 0) return 0;

            var distance = difference.Count / (double)Math.Max(expectedCount, 1);
            return distance;
        }

        public static double FuzzyMZDistance(this List<CrossLinkFragment> observed, List<CrossLinkFragment> expected, MSDataTools tools)
        {
            // The left-over observed items are the numerator candidates; the Math.Max calls keep
            // the denominator at least 1.
            var observedMissed = observed.LeftDifference(expected).ToList();
            var max = Math.Max(Math.Max(observedMissed.Count, expected.Count), 1);
            if (max == 0) return 0;
            var expectedMissed = observed.RightDifference(expected).ToList();

            // Indexes the RightDifference items by mass so each left-over observed item can be
            // range-queried.
            var rightMasses = new HashMassIndex<CrossLinkFragment>(expectedMissed.Select(f => (f.MonoIsotopicMass, f)), 0.0001);

            // Drops an observed item if some indexed item lies within its one-sided tolerance,
            // either at its own mass or at its mass shifted by one of the two deltas at its
            // charge.
            observedMissed.RemoveAll(f => rightMasses.GetRange(f.MonoIsotopicMass - tools.MassSelector.GetMZToleranceForMassOneSide(f.MonoIsotopicMass), f.MonoIsotopicMass + tools.MassSelector.GetMZToleranceForMassOneSide(f.MonoIsotopicMass)).Any()
            || f.RetrievePlusNeutralMassFeatures(tools, rightMasses).Any()
            || f.RetrievePlusNeutralMassFeatures(tools, rightMasses, delta: 17.026549).Any());

            // Example: 10 expected, 4 left over and 3 of them explained by a match, so 1 / 10 =
            // 0.1.
            var dist = observedMissed.Count / Math.Max(max, 1.00);
            return dist;
        }


        public static double Similarity(this ICollection<FragmentFeature> observed, HashMassIndex<MSPeak> spectrum, int maxZ, MSDataTools tools)
        {
            if (!observed.Any() || !spectrum.Any()) return 0;
            // Both accumulators start at 1, so the weight denominator below is never zero even for
            // very weak spectra.
            double denominator = 1, maxIntensity = 1;
            foreach(var s in spectrum.Flatten())
            {
                denominator += Math.Abs(s.Intensity);
                maxIntensity = Math.Max(Math.Abs(s.Intensity), maxIntensity);
            }
            double denom = Math.Sqrt(denominator * maxIntensity);
            // Weight is sqrt(intensity / sqrt(sumAbs * maxAbs)); intensities 3 and 1 give denom
            // sqrt(5*3)≈3.873 and weights ≈0.880 and ≈0.508. Flatten must not yield a peak twice,
            // or ToDictionary throws.
            Dictionary<MSPeak, double> peakWeights = spectrum.Flatten().ToDictionary(p => p, p => Math.Sqrt(p.Intensity/denom));

            var foundPeaks = observed.SelectMany(f => f.Observed).Distinct().ToList();
            var expectedPeaks = spectrum.Flatten().ToList();

            if (foundPeaks.Count == 0) return 0;
            var expIdx = new HashMassIndex<MSPeak>(expectedPeaks.Select(p => (p.MZ, p)), 0.0001);


            // Every observed peak must also be in the spectrum, since the dictionary lookup throws
            // on a missing key.
            var wF = foundPeaks.Sum(p => peakWeights[p]);

            foreach (var foundPeak in foundPeaks)
            {
                // Charges run from 1 up to maxZ - 1; maxZ = 3 checks z = 1 and 2.
                for (int i = 1; i < maxZ; i++)
                {
                    // Each check returns 0 or 1, so wF moves in whole units: minus 1 when a
                    // partner exists at a positive shift, plus 1 when one exists at a negative
                    // shift.
                    double w = Math.Max(ComplementaryNeutralAdditionPeakWeight(foundPeak, i, expIdx, peakWeights, tools, neutralMass: 18.0105633), ComplementaryNeutralAdditionPeakWeight(foundPeak, i, expIdx, peakWeights, tools, neutralMass: 17.026549));
                    wF -= w;
                    w = Math.Max(ComplementaryNeutralAdditionPeakWeight(foundPeak, i, expIdx, peakWeights, tools, neutralMass: -1 * 18.0105633), ComplementaryNeutralAdditionPeakWeight(foundPeak, i, expIdx, peakWeights, tools, neutralMass: -1 * 17.026549));
                    wF += w;
                }
            }

            // A negative total is clamped to 0, and the sum of all peak weights is floored at 1
            // before dividing.
            if (Math.Max(wF, 0) == 0) return 0;
            return Math.Max(wF, 0) / Math.Max(peakWeights.Sum(kvp => kvp.Value), 1);
        }

        public static double Distance(this ICollection<FragmentFeature> observed, ICollection<FragmentFeature> expected, MSDataTools tools)
        {
            // Every distinct peak in either set gets weight 1.0, so the final denominator is the
            // number of distinct peaks.
            var peakWeights = observed.Concat(expected).SelectMany(f => f.Observed.Select(p => (f, p))).GroupBy(t => t.p).ToDictionary(g => g.Key, g => 1.0);
            // Keys only cover observed peaks, which is all the loop below looks up; a peak shared
            // by features of several charges is tested once per distinct charge.
            var expectedChargeStatesByPeak = observed.SelectMany(f => f.Observed.Select(p => (f, p))).GroupBy(t => t.p).ToDictionary(g => g.Key, g => g.Select(i => i.f.Charge).Distinct().ToArray());
            var foundPeaksUncut = observed.SelectMany(f => f.Observed).Distinct().ToList();
            var expectedPeaksUncut = expected.SelectMany(f => f.Observed).Distinct().ToList();

            if (foundPeaksUncut.Count == 0) return 0;
            // The starting score counts observed peaks also present in expected; e.g. 3 shared out
            // of 6 distinct peaks, with no partner adjustments, gives 3 / 6 = 0.5.
            double wF = foundPeaksUncut.Intersect(expectedPeaksUncut).Sum(p => peakWeights[p]);

            var expIdx = new HashMassIndex<MSPeak>(expectedPeaksUncut.Select(p => (p.MZ, p)), 0.0001);
            foreach(var peak in foundPeaksUncut)
            {
                foreach(var charge in expectedChargeStatesByPeak[peak])
                {
                    var w = Math.Max(ComplementaryNeutralAdditionPeakWeight(peak, charge, expIdx, peakWeights, tools, neutralMass: 18.0105633), ComplementaryNeutralAdditionPeakWeight(peak, charge, expIdx, peakWeights, tools, neutralMass: 17.026549));
                    wF -= w;
                    w = Math.Max(ComplementaryNeutralAdditionPeakWeight(peak, charge, expIdx, peakWeights, tools, neutralMass: -1 * 18.0105633), ComplementaryNeutralAdditionPeakWeight(peak, charge, expIdx, peakWeights, tools, neutralMass: -1 * 17.026549));
                    wF += w;
                }
            }

            if (Math.Max(wF, 0) == 0) return 0;
            return Math.Max(wF, 0) / Math.Max(peakWeights.Sum(xvp => xvp.Value), 1);
        }

        public static double ComplementaryNeutralAdditionPeakWeight(MSPeak pk, int z, HashMassIndex<MSPeak> yIdx, Dictionary<MSPeak, double> peakWeights, MSDataTools tools, double neutralMass = 17.026549)
        {
            // Converts the peak m/z to a mass at charge z, adds the shift, and converts back, so
            // the partner is looked up in m/z at the same charge.
            var comp = PeptideUtility.GetUnchargedMass(pk.MZ, z) + neutralMass;

            var compmz = PeptideUtility.GetChargedMass(comp, z);
            var mzt = tools.MassSelector.GetMZToleranceForMassOneSide(compmz);

            // A partner counts only if it is not the peak itself, exceeds 20% of its intensity,
            // and also lies within mzt of the peak's own m/z.
            if (!yIdx.GetRange(compmz - mzt, compmz + mzt).Where(x => x != pk && x.Intensity > 0.20 * pk.Intensity && Math.Abs(pk.MZ - x.MZ) < mzt).Any())
            {
                return 0;
            }

            return 1.00;
        }

        public static IEnumerable<CrossLinkFragment> RetrievePlusNeutralMassFeatures(this CrossLinkFragment feat, MSDataTools tools, HashMassIndex<CrossLinkFragment> posIndex, double delta = 18.0105633)
        {
            // MonoIsotopicMass is converted as if it were an m/z at the fragment's charge.
            var massChanged = PeptideUtility.GetUnchargedMass(feat.MonoIsotopicMass, feat.Charge) + delta;
            massChanged = PeptideUtility.GetChargedMass(massChanged, feat.Charge);
            var tolValue = tools.MassSelector.GetMZToleranceForMassOneSide(massChanged);
            return posIndex.GetRange(massChanged - tolValue, massChanged + tolValue);
        }

        public static IEnumerable<FragmentFeature> RetrievePlusNeutralMassFeatures(this FragmentFeature feat, MSDataTools tools, HashMassIndex<FragmentFeature> posIndex, double delta = 18.0105633)
        {
            // Needs at least one observed peak; only the first is shifted.
            var neutralMZ = PeptideUtility.GetUnchargedMass(feat.Observed[0].MZ, feat.Charge) + delta;
            neutralMZ = PeptideUtility.GetChargedMass(neutralMZ, feat.Charge);
            var tolValue = tools.MassSelector.GetMZToleranceForMassOneSide(neutralMZ);
            return posIndex.GetRange(neutralMZ - tolValue, neutralMZ + tolValue);
        }

        public static IEnumerable<MSPeak> RetrievePlusNeutralMassFeatures(this MSPeak feat, MSDataTools tools, HashMassIndex<MSPeak> posIndex, double delta = 18.0105633)
        {
            // Tries charges 1 to 3 lazily; a peak matched under several charges is yielded once
            // per charge.
            for(int z = 1; z < 4; z++)
            {
                var neutralMZ = PeptideUtility.GetUnchargedMass(feat.MZ, z) + delta;
                neutralMZ = PeptideUtility.GetChargedMass(neutralMZ, z);
                var tolValue = tools.MassSelector.GetMZToleranceForMassOneSide(neutralMZ);
                foreach(var p in posIndex.GetRange(neutralMZ - tolValue, neutralMZ + tolValue)) yield return p;
            }
        }

        public static IEnumerable<CrossLinkFragment> GetAlphaFragments(this IEnumerable<CrossLinkFragment> theoreticFragments)
        {
            // Needs an alpha part plus one of four cases: an alpha fragment, an alpha internal ion
            // without beta, an inner fragment, or a cleaved link.
            return theoreticFragments.Where(f => f.AlphaFragment != null && (f.IsAlphaFragment || (f.AlphaFragment.IsInternalIon && f.BetaFragment == null) || f.IsInner || (f.IsCleavedLink && f.AlphaFragment != null)));
        }

        public static IEnumerable<CrossLinkFragment> GetBetaFragments(this IEnumerable<CrossLinkFragment> theoreticFragments)
        {
            return theoreticFragments.Where(f => f.BetaFragment != null && (f.IsBetaFragment || (f.BetaFragment.IsInternalIon && f.AlphaFragment == null) || f.IsInner || (f.IsCleavedLink && f.BetaFragment != null)));
        }

        public static IEnumerable<FragmentFeature> GetAlphaFragments(this IEnumerable<FragmentFeature> theoreticFragments)
        {
            // Same rule as the CrossLinkFragment version, but alpha parent ions are excluded.
            return theoreticFragments.Where(f => f.Fragment.AlphaFragment != null && !f.Fragment.AlphaFragment.IsParentIon && (f.Fragment.IsAlphaFragment || (f.Fragment.AlphaFragment.IsInternalIon && f.Fragment.BetaFragment == null) || f.Fragment.IsInner || (f.Fragment.IsCleavedLink && f.Fragment.AlphaFragment != null)));
        }

        public static IEnumerable<FragmentFeature> GetBetaFragments(this IEnumerable<FragmentFeature> theoreticFragments)
        {
            return theoreticFragments.Where(f => f.Fragment.BetaFragment != null && !f.Fragment.BetaFragment.IsParentIon &&  (f.Fragment.IsBetaFragment || (f.Fragment.BetaFragment.IsInternalIon && f.Fragment.AlphaFragment == null) || f.Fragment.IsInner || (f.Fragment.IsCleavedLink && f.Fragment.BetaFragment != null)));
        }

        public static double Hamming(this ISpectralFeature considering, IEnumerable<ISpectralFeature> candidates)
        {
            var allPeaks = candidates.SelectMany(c => c.Observed).Distinct().ToList();
            var withCompetitorPeaksCount = allPeaks.Union(considering.Observed).Count();
            var hammingDistance = allPeaks.Intersect(considering.Observed).Count();
            // Share of the feature's peaks not found among the candidates, over the size of the
            // union; 4 own peaks, 5 candidate peaks, 2 shared gives (4 - 2) / 7 ≈ 0.286. With no
            // peaks on either side this is 0 / 0, which is NaN.
            return (considering.Observed.Count - hammingDistance) / (double)withCompetitorPeaksCount;
        }

        public static double Hamming(this ISpectralFeature context, ISpectralFeature competitor)
        {
            var allPeaks = competitor.Observed;
            // Same measure against one competitor; its peaks are not deduplicated before the set
            // operations, which remove duplicates anyway.
            var withCompetitorPeaksCount = allPeaks.Union(context.Observed).Count();
            var hammingDistance = allPeaks.Intersect(context.Observed).Count();
            return (context.Observed.Count - hammingDistance) / (double)withCompetitorPeaksCount;
        }

        public static HashSet<FragmentFeature> AssignSharedFeatures(this IEnumerable<FragmentFeature> left, HashMassIndex<FragmentFeature> rightIndex, MSDataTools tools)
        {
            // A feature is shared when any right-index entry lies within the one-sided tolerance
            // of its first observed m/z; AssignExclusiveFeatures keeps exactly the rest for the
            // same index.
            return new HashSet<FragmentFeature>(left.Where(ff => rightIndex.GetRange(ff.Observed[0].MZ - tools.MassSelector.GetMZToleranceForMassOneSide(ff.Observed[0].MZ), ff.Observed[0].MZ + tools.MassSelector.GetMZToleranceForMassOneSide(ff.Observed[0].MZ)).Any()));
        }

        public static HashSet<FragmentFeature> AssignExclusiveFeatures(this IEnumerable<FragmentFeature> left, HashMassIndex<FragmentFeature> rightIndex, MSDataTools tools)
        {
            return new HashSet<FragmentFeature>(left.Where(ff => !rightIndex.GetRange(ff.Observed[0].MZ - tools.MassSelector.GetMZToleranceForMassOneSide(ff.Observed[0].MZ), ff.Observed[0].MZ + tools.MassSelector.GetMZToleranceForMassOneSide(ff.Observed[0].MZ)).Any()));
        }

        public static int CountUniqueSequences(this IEnumerable<FragmentFeature> db)
        {
            // Key joins alpha sequence, beta sequence and modification name, with fixed
            // placeholders for missing parts, so alpha-only and beta-only fragments with the same
            // sequence differ.
            return db.DistinctBy(ff => (ff.Fragment.AlphaFragment?.Sequence ?? "-") + "_" + (ff.Fragment.BetaFragment?.Sequence ?? ".") + "_" + (ff.Fragment.MassModification?.Name ?? "[]")).Count();
        }

        public static int CountUniqueAlphaSequences(this IEnumerable<FragmentFeature> db)
        {
            return db.GetAlphaFragments().DistinctBy(ff => ff.Fragment.AlphaFragment.Sequence).Count();
        }

        public static int CountUniqueBetaSequences(this IEnumerable<FragmentFeature> db)
        {
            return db.GetBetaFragments().DistinctBy(ff => ff.Fragment.BetaFragment.Sequence).Count();
        }

        public static int CountUniqueObservations(this IEnumerable<FragmentFeature> db)
        {
            // Features are counted as the same observation when their first peaks are equal.
            return db.DistinctBy(f => f.Observed[0]).Count();
        }

        public static int CountUniqueAlphaObservations(this IEnumerable<FragmentFeature> db)
        {
            return db.GetAlphaFragments().CountUniqueObservations();
        }

        public static int CountUniqueBetaObservations(this IEnumerable<FragmentFeature> db)
        {
            return db.GetBetaFragments().CountUniqueObservations();
        }

        /// <summary>
        /// Stops at the first distinct first-peak that makes the count exceed threshold, so
        /// threshold 2 returns true on the third distinct peak.
        /// </summary>
        public static bool GreaterThanUniqueObservations(this IEnumerable<FragmentFeature> db, int threshold)
        {
            var sequences = new HashSet<MSPeak>();
            foreach(var d in db)
            {
                sequences.Add(d.Observed[0]);
                if (sequences.Count > threshold) return true;
            }
            return false;
        }

        public static bool GreaterThanUniqueSequences(this IEnumerable<FragmentFeature> db, int threshold)
        {
            var sequences = new HashSet<string>();
            foreach (var d in db)
            {
                sequences.Add(d.UniqueSequenceKey);
                if (sequences.Count > threshold) return true;
            }
            return false;
        }

        /// <summary>
        /// Each sequence group adds (average + max) / (count + 1); scores 2 and 4 add (3 + 4) / 3 ≈
        /// 2.33. Unlike the other predicates this returns true when the running sum reaches the
        /// threshold, not only when it exceeds it.
        /// </summary>
        public static bool WeightedGreaterThanUniqueSequences(this IEnumerable<FragmentFeature> db, double threshold)
        {
            var weight = 0.0;
            var sequences = db.GroupBy(x => x.UniqueSequenceKey);
            foreach (var seq in sequences)
            {
                var averageScore   = seq.Average(y => y.Score);
                var maxScore       = seq.Max(y => y.Score);
                var totalScore     = averageScore + maxScore;

                var count          = seq.Count() +  1;
                var adjustedScore  = totalScore / count;
                weight            += adjustedScore;
                if (weight >= threshold) return true;
            }
            return false;
        }
    }
}
