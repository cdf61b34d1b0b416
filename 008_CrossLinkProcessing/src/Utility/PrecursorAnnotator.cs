/*
 * Finds observed isotope envelopes in MS spectra for an uncharged mass across a range of charges.
 * GetSpectrumPeaks turns the spectrum at a retention time into a filtered peak list and caches it.
 * MatchEnvelopes predicts a theoretical isotope distribution for each charge, matches it against
 * the peaks through PickProfile, and yields one scored feature per matched charge. The peak cache
 * is per instance and draws only from the Run given at construction.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps.Algorithms;
using ObriRia.Core.Utility;
using ObriRia.Processing.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Utility
{
    public class PrecursorAnnotator
    {
        public IRun Run { get; }

        public PrecursorDataTools Tools { get; }

        public IIsotopicFeaturePredictor Profiler { get; }

        public Double RelativeIntensityCutoff { get; set; }

        public PrecursorAnnotator(IRun run, PrecursorDataTools tools, IIsotopicFeaturePredictor profiler, double relativeIntensityCutoff)
        {
            Tools = tools;
            Run = run;
            Profiler = profiler;
            RelativeIntensityCutoff = relativeIntensityCutoff;
            // Values above 1 are read as percentages, so 5 becomes 0.05.
            if (RelativeIntensityCutoff > 1)
                RelativeIntensityCutoff /= 100;
        }

        /// <summary>
        /// Keyed by the exact retention time value, so only an identical rt hits the cache.
        /// </summary>
        private ConcurrentDictionary<double, IList<MSPeak>> _peakCache = new ConcurrentDictionary<double, IList<MSPeak>>();

        /// <summary>
        /// Iterator: nothing runs until the result is enumerated, and each enumeration rebuilds the
        /// validator and the mass index.
        /// </summary>
        public IEnumerable<ISpectralFeature> MatchEnvelopes(double unchargedMass, IList<MSPeak> specPeaks, int minZ, int maxZ)
        {

            var validator = new PrecursorProfileValidator
            {
                ShouldCheckCharge = true,
                ShouldCheckIncomingOverlaps = true,
                ShouldCheckSpectralComplexity = true,
                ShouldCheckForeignCharges = true,
                ShouldCheckMonoisotopicExists = true,
                ShouldCheckSelectedPeakIsInsideProfile = true,
                MinForeignCharge = minZ,
                MaxForeignCharge = maxZ,
            };

            var spectrum = new HashMassIndex<MSPeak>(specPeaks.Select(x => (x.MZ, x)), 0.0001);

            for (var chargeState = minZ; chargeState <= maxZ; chargeState++)
            {
                var target = PeptideUtility.GetChargedMass(unchargedMass, chargeState);

                var theoreticalResult = Profiler.GetIsotopicDistribution(target, chargeState, RelativeIntensityCutoff, 2);
                var foundResult = PickProfile(theoreticalResult, spectrum, Tools);

                // Charges where PickProfile found no monoisotopic match produce no feature.
                if (foundResult == null || foundResult.IsEmpty)
                {
                    continue;
                }

                // Score fields start at fixed values, and only FitScore is overwritten below.
                // OERatio is observed over expected isotope count, so 3 of 4 gives 0.75.
                var features = new SpectralFeature
                {
                    Expected = theoreticalResult.Peaks.ToList(),
                    Observed = foundResult.Peaks.ToList(),
                    MonoIsotopicMass = foundResult[0].MZ,
                    Charge = chargeState,
                    FitScore = 1.0,
                    Score = 1.0,
                    OriginComplexity = 1,
                    IsotopeOffset = 0,
                    Intensity = foundResult[0].Intensity,
                    OERatio = (double)foundResult.Count / theoreticalResult.Count,
                    ScaledIntensity = foundResult[0].Intensity
                };

                features.FitScore = validator.ScoreValidatedProfile(theoreticalResult, specPeaks, target, Tools.MassSelector.GetMZToleranceForMassOneSide(target));

                yield return features;
            }
        }

        public IList<MSPeak> GetSpectrumPeaks(double rt, string msLevel = "1")
        {
            if (_peakCache.TryGetValue(rt, out var peaks))
            {
                return peaks;
            }

            var spectrum = Run.Source.GetSpectrum(rt, new DataExtractionSettings { MSLevel = msLevel, PrecursorMassTolerance = double.MaxValue });

            // Profile-mode spectra are smoothed before peak picking when a smoother is configured.
            if (!spectrum.IsCentroid && Tools.Smoother != null)
            {
                var smoothenedPeaks = Tools.Smoother.Execute(spectrum);
                spectrum = new MassSpectrum(smoothenedPeaks.XValues, smoothenedPeaks.YValues, spectrum);
            }

            peaks = Tools.PeakPicker.Execute(spectrum).ToList();

            if (!peaks.Any())
            {
                return peaks;
            }

            // Peaks with intensity at or below 1 are dropped.
            peaks = peaks.Where(fp => fp.Intensity > 1).ToList();

            // Empty results, before or after filtering, are returned uncached, so a later call for
            // that rt fetches and picks the spectrum again.
            if(peaks.Count == 0)
            {
                return peaks;
            }

            // A concurrent call for the same rt may already have stored its own list; this call
            // replaces it.
            _peakCache.AddOrUpdate(rt, peaks, (key, oldList) => peaks);

            return peaks;
        }

        /// <summary>
        /// Matches each expected isotope, from the first to the last index, to the closest observed
        /// peak within the one-sided m/z tolerance; a supplied mip is taken as the monoisotopic
        /// peak without any search.
        /// </summary>
        public IsotopicProfile PickProfile(IsotopicProfile expected, HashMassIndex<MSPeak> spectrum, MSDataTools tools, MSPeak mip = null)
        {
            var peaks = new Dictionary<int, MSPeak>();

            if (mip != null)
            {
                int dummy = expected.MonoisotopicPeakIndex;
                peaks[dummy] = mip;
            }

            for (int i = expected.FirstPeakIndex; i < expected.LastPeakIndex + 1; ++i)
            {
                if (!expected.HasIsotope(i))
                {
                    continue;
                }

                if (mip != null && expected.MonoisotopicPeakIndex == i)
                {
                    continue;
                }

                var peak = expected.GetIsotope(i);

                // The index range query is 1.33 times wider than the tolerance; the Where then
                // enforces the exact tolerance before the nearest peak is picked.
                var candidate = spectrum
                    .GetRange(peak.MZ - 1.33 * tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ), peak.MZ + 1.33 * tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ))
                    .Where(pk => Math.Abs(peak.MZ - pk.MZ) < tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ))
                    .OrderBy(pk => Math.Abs(pk.MZ - peak.MZ))
                    .FirstOrDefault();

                // Matching stops at the first isotope with no peak, so only a run of consecutive
                // isotopes is kept.
                if (candidate == null) break;

                peaks[i] = candidate;
            }

            // Without a matched monoisotopic peak, the result is an empty profile at the expected
            // m/z, as when an isotope before the monoisotope is missing and no mip is given.
            if (!peaks.Any() || !peaks.ContainsKey(expected.MonoisotopicPeakIndex))
            {
                return new IsotopicProfile(expected.MonoIsotopicMZ, expected.Charge, new List<MSPeak>());
            }

            // Otherwise the profile is anchored at the observed monoisotopic m/z.
            return new IsotopicProfile(peaks[expected.MonoisotopicPeakIndex].MZ, expected.Charge, peaks);
        }
    }
}
