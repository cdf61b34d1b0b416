/*
 * Derives the count parameters for an OMSSA-like score of cross-link spectrum matches. Learn must
 * run first: it turns per-retention-time candidate lists into weighted database counts, stores the
 * expected counts and fixes one m/z tolerance. GetSpectrumParameters then reads per-spectrum
 * values such as those counts, the m/z span and the peak total. GetSpecificParameters reads
 * per-candidate values: expected counts, matched fragment counts split by alpha and beta, and the
 * major-peak settings from GetDataDependentOMSSAParameters. Both lookups key on the same retention
 * time, so an RT absent from Learn's inputs fails.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Domain.OMSSA;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing.Steps;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps.Scoring.OMSSA
{
    public class DefaultMonoisotopicOMSSAParameterizer : IOMSSALikeParameterizer<RunResult>
    {
        public AccurateMassSelector MassSelector { get; protected set; }
        public bool IsReady { get; protected set; }
        /// <summary>
        /// Per retention time, the (total, alpha, beta) counts built by Learn; null until Learn
        /// runs.
        /// </summary>
        protected IDictionary<double, (int, int, int)> DatabaseCounts { get; set; }
        protected IDictionary<double, Dictionary<RunResult, (int, int, int)>> ExpectedCounts { get; set; }
        protected double MZTolerance { get; set; }

        /// <summary>
        /// Predicates a fragment must all pass to be counted; an empty list accepts every fragment.
        /// </summary>
        public List<Func<CrossLinkFragment, bool>> FragmentIndicators { get; set; }

        public DefaultMonoisotopicOMSSAParameterizer(AccurateMassSelector mztSelector)
        {
            MassSelector = mztSelector;
            FragmentIndicators = new List<Func<CrossLinkFragment, bool>>();
        }

        public virtual DefaultMonoisotopicOMSSAParameterizer Learn(
            IDictionary<double, List<RunResult>> csmGraph,
            IDictionary<double, Dictionary<RunResult, (int, int, int)>> expectedGraph)
        {
            // Each candidate weighs 1 if it has no beta peptide and 2 otherwise, and Item1 adds
            // the candidate count to that sum. Example: two linear candidates and one cross-linked
            // candidate give a sum of 4, so the tuple is (7, 4, 4).
            DatabaseCounts = csmGraph.ToDictionary(
                kvp => kvp.Key,
                kvp => (kvp.Value.Count + kvp.Value.Sum(x => x.LinkedPeptide.BetaPeptide == null ? 1 : 2),
                kvp.Value.Sum(x => x.LinkedPeptide.BetaPeptide == null ? 1 : 2),
                kvp.Value.Sum(x => x.LinkedPeptide.BetaPeptide == null ? 1 : 2)));
            ExpectedCounts = expectedGraph;
            // One tolerance, taken at mass 1000, serves every spectrum in GetSpectrumParameters.
            MZTolerance = MassSelector.GetMZToleranceForMassOneSide(1000);
            IsReady = true;
            return this;
        }

        public virtual OMSSALikeSpectrumParameters GetSpectrumParameters(
            RunResult item,
            double RT,
            HashMassIndex<SelvaTor.Core.Domain.MSPeak> spectrum)
        {
            var dbCounts = DatabaseCounts[RT];
            return new OMSSALikeSpectrumParameters()
            {
                MZRange = Math.Abs(spectrum.MaxMass() - spectrum.MinMass()),
                MZToleranceConstant = MZTolerance,
                N = dbCounts.Item1,
                Na = dbCounts.Item2,
                Nb = dbCounts.Item3,
                V = spectrum.Flatten().Count()
            };
        }
        public virtual OMSSALikeSpecificParameters GetSpecificParameters(
            RunResult item,
            double RT,
            HashMassIndex<SelvaTor.Core.Domain.MSPeak> spectrum)
        {
            
            // Filtering applies only when at least one indicator exists; a null or empty list
            // keeps the fragment list as stored.
            var acceptedFragments = (FragmentIndicators?.Any()).GetValueOrDefault()
                ? item.RTFragmentMap[RT].Where(f => FragmentIndicators.All(x => x(f))).ToList()
                : item.RTFragmentMap[RT];

            if (!item.RTFragmentMap.ContainsKey(RT))
            {
                throw new Exception("wat.");
            }

            var expected = ExpectedCounts[RT][item];

            var dbParameters = GetDataDependentOMSSAParameters(spectrum, acceptedFragments);

            return new OMSSALikeSpecificParameters()
            {
                H = expected.Item1,
                Ha = expected.Item2,
                Hb = expected.Item3,
                Y = acceptedFragments.Distinct().Count(),
                Ya = acceptedFragments.Where(f => f.IsAlphaFragment || (f.AlphaFragment != null && (!f.AlphaFragment.IsParentIon || f.IsCleavedLink))).Distinct().Count(),
                Yb = acceptedFragments.Where(f => f.IsBetaFragment || (f.BetaFragment != null && (!f.BetaFragment.IsParentIon || f.IsCleavedLink))).Distinct().Count(),
                MajorPeakFilter = dbParameters.Item1,
                n = dbParameters.Item2,
                l = dbParameters.Item3,
            };
        }

        public virtual (bool, int, int) GetDataDependentOMSSAParameters(
            HashMassIndex<SelvaTor.Core.Domain.MSPeak> spectrumPeaks,
            List<CrossLinkFragment> acceptedFragments)
        {
            var n = 10;
            var l = 3;
            var useThresholdDependentCounting = false;
            // The ten most intense peaks, and below them the three most intense of those.
            var majorPeaks = spectrumPeaks.Flatten()
                .OrderByDescending(p => p.Intensity)
                .Take(10)
                .ToList();
            var top3Peaks = majorPeaks
                .OrderByDescending(p => p.Intensity)
                .Take(3)
                .ToList();
            // For each accepted fragment, the highest-m/z peak within the one-sided tolerance
            // around its monoisotopic mass stands for it. Fragments with no peak drop out, and a
            // peak shared by several fragments counts once.
            var estimatedPeaksInSpectrum = acceptedFragments
                .Where(f => FragmentIndicators.All(i => i(f)))
                .Select(f => spectrumPeaks.GetRange(
                    f.MonoIsotopicMass - MassSelector.GetMZToleranceForMassOneSide(f.MonoIsotopicMass),
                    f.MonoIsotopicMass + MassSelector.GetMZToleranceForMassOneSide(f.MonoIsotopicMass)
                    ).OrderByDescending(p => p.MZ).FirstOrDefault())
                .Where(pk => pk != null)
                .DistinctBy(pk => pk.MZ)
                .ToList();

            var majorPeakscount = estimatedPeaksInSpectrum.Intersect(top3Peaks).Count();

            var anyPeakscount = estimatedPeaksInSpectrum.DistinctBy(item => item.MZ).Intersect(majorPeaks).Count();
            // A hit among the top three peaks narrows the settings to n=3, l=1, while a hit only
            // among the top ten keeps n=10, l=3. Either way the flag turns on; with no hit the
            // defaults stay and the flag stays false.
            if (majorPeakscount >= 1)
            {
                n = 3;
                l = 1;
                useThresholdDependentCounting = true;

            }
            else if (anyPeakscount >= 1)
            {
                n = 10;
                l = 3;
                useThresholdDependentCounting = true;
            }

            return (useThresholdDependentCounting, n, l);
        }
    }
}
