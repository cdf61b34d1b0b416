/*
 * Derives per-spectrum, OMSSA-style scoring parameters for a cross-linked candidate by matching
 * the theoretical isotopic envelope of each fragment to observed peaks. GetSpecificParameters
 * takes the expected counts, filters the fragments, calls MatchPeaks for all, alpha and beta
 * fragments, and sums the best fragment score per matched peak. Its matched peaks go to
 * GetDataDependentOMSSAParameters, which picks n and l from where those peaks rank by intensity.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Domain.OMSSA;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing.Steps;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace CrossLink.Processing.Steps.Scoring.OMSSA
{
    /// <summary>
    /// Strongly opinionated stats generator, likely only relevant for the DSS/SMB PMI data.
    /// Requires MS2 features to be classified by relative intensity
    /// </summary>
    public class IsotopicEnvelopeOMSSAParameterizer : DefaultMonoisotopicOMSSAParameterizer
    {
        /// <summary>
        /// Percent cutoff passed to GetIsotopesAbovePercentIntensityCutoff, so only isotopes above
        /// it are searched for in the spectrum.
        /// </summary>
        public double IntensityThreshold { get; }

        public IsotopicEnvelopeOMSSAParameterizer(AccurateMassSelector mztSelector, double relativeIntensityThreshold) : base(mztSelector) =>
            IntensityThreshold = relativeIntensityThreshold;

        public override OMSSALikeSpecificParameters GetSpecificParameters(RunResult item, double RT, HashMassIndex<MSPeak> spectrum)
        {
            var (h, ha, hb) = ExpectedCounts[RT][item];

            // A fragment is kept only if every indicator accepts it; with no indicators the RT's
            // fragment list is used unchanged.
            var steriodGenicFragments = FragmentIndicators is null || !FragmentIndicators.Any()
                ? item.RTFragmentMap[RT]
                : item.RTFragmentMap[RT].Where(f => FragmentIndicators.All(x => x(f))).ToList();

            var potentialIsotopicMatches = MatchPeaks(spectrum, steriodGenicFragments);
            var (countable, totalExpected, hyperscoreIonCount) = GetDataDependentOMSSAParameters(spectrum, potentialIsotopicMatches.Keys.ToList());
            // Each matched peak contributes only its highest-scoring fragment, so a peak shared by
            // two fragments counts once; the summed scores are truncated to int.
            var y = (int)potentialIsotopicMatches.Sum(kvp => kvp.Value.OrderByDescending(x => x.Score).FirstOrDefault()?.Score ?? 0);

            // Besides plain alpha fragments, this keeps fragments carrying an alpha part unless
            // that part is the parent ion on an uncleaved link.
            var alphaFragments = steriodGenicFragments.Where(f => f.IsAlphaFragment || f.AlphaFragment is object && (!f.AlphaFragment.IsParentIon || f.IsCleavedLink)).ToList();
            var betaFragments = steriodGenicFragments.Where(f => f.IsBetaFragment || f.BetaFragment is object && (!f.BetaFragment.IsParentIon || f.IsCleavedLink)).ToList();

            var alphaMatches = MatchPeaks(spectrum, alphaFragments);
            // With no beta fragments, the alpha matches stand in, so yb would equal ya.
            var betaMatches = betaFragments.Any() ? MatchPeaks(spectrum, betaFragments) : alphaMatches;

            var ya = (int)alphaMatches.Sum(kvp => kvp.Value.OrderByDescending(x => x.Score).FirstOrDefault()?.Score ?? 0);
            // Without a beta peptide, Yb mirrors Ya.
            var yb = item.LinkedPeptide.BetaPeptide is null
                ? ya
                : (int)betaMatches.Sum(kvp => kvp.Value.OrderByDescending(x => x.Score).FirstOrDefault()?.Score ?? 0);

            var parameters = new OMSSALikeSpecificParameters
            {
                H = h,
                Ha = ha,
                Hb = hb,
                Y = y,
                Ya = ya,
                Yb = yb,
                MajorPeakFilter = countable,
                n = totalExpected,
                l = hyperscoreIonCount
            };

            return parameters;
        }

        /// <summary>
        /// Defaults n = 10 and l = 3 with countable false apply when no accepted peak reaches the
        /// ten most intense peaks.
        /// </summary>
        public virtual (bool countable, int n, int l) GetDataDependentOMSSAParameters(HashMassIndex<MSPeak> spectrumPeaks, List<MSPeak> acceptedFeatures)
        {
            int n = 10;
            int l = 3;
            bool countable = false;

            var potentialTopPeaks = spectrumPeaks.Flatten()
                .OrderByDescending(p => p.Intensity)
                .Take(10)
                .ToList();

            // The top three are taken from the top ten, so they are the three most intense peaks
            // overall.
            var precursorTopPeaks = potentialTopPeaks
                .OrderByDescending(p => p.Intensity)
                .Take(3)
                .ToList();

            // Matched peaks are deduplicated by m/z, then compared to the top peaks with MSPeak's
            // own equality.
            var precursorEncounteredPriorFeatureCount = acceptedFeatures
                .DistinctBy(pk => pk.MZ)
                .Intersect(precursorTopPeaks)
                .Count();

            var totalTopPeakPriorFeatureCount = acceptedFeatures
                .DistinctBy(pk => pk.MZ)
                .Intersect(potentialTopPeaks)
                .Count();

            // Example: a match at the 2nd most intense peak gives (true, 3, 1); one only at the
            // 7th gives (true, 10, 3).
            if (precursorEncounteredPriorFeatureCount >= 1)
            {
                // SMB / DSS Lysozyme Fix for the vast majority of peptides
                n = 3;
                l = 1;
                countable = true;
            }
            else if (totalTopPeakPriorFeatureCount >= 1)
            {
                // Regular Monoisotopic 10-peak verification
                n = 10;
                l = 3;
                countable = true;
            }

            return (countable, n, l);
        }

        public Dictionary<MSPeak, List<CrossLinkFragment>> MatchPeaks(HashMassIndex<MSPeak> spectrumPeaks, List<CrossLinkFragment> acceptedFragments)
        {
            // For each isotope, the peak closest in m/z within the one-sided tolerance either side
            // is taken, e.g. for 500.0 a peak at 500.004 beats one at 499.995. A fragment lists a
            // peak once, and grouping maps each peak to every fragment that hit it.
            var matches = acceptedFragments
                .Where(f => FragmentIndicators.All(i => i(f)))
                .SelectMany(f => f.TheoreticalIsotopicProfile
                    .GetIsotopesAbovePercentIntensityCutoff(IntensityThreshold)
                    .Select(tp => spectrumPeaks.GetRange(tp.MZ - MassSelector.GetMZToleranceForMassOneSide(tp.MZ), tp.MZ + MassSelector.GetMZToleranceForMassOneSide(tp.MZ))
                        .OrderBy(p => Abs(p.MZ - tp.MZ))
                        .FirstOrDefault())
                    .Where(pk => !(pk is null))
                    .DistinctBy(pk => pk.MZ)
                    .Select(p => (f, p)))
                .Where(t => !(t.p is null))
                .GroupBy(t => t.p)
                .ToDictionary(g => g.Key, g => g.Select(t => t.f).ToList());

            return matches;
        }
    }
}
