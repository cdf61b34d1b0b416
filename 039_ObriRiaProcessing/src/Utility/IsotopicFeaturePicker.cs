/*
 * Matches predicted isotope patterns to the peaks of an indexed spectrum. PeakScan maps each
 * expected monoisotopic mass to the nearest peak within the selector's tolerance and groups the
 * expected entries under that peak. MatchIsotopicEnvelopes takes such a map and predicts a Poisson
 * isotope distribution for each deduplicated charge and mass. It then calls PickProfile to find
 * the other isotopes around the given peak. The result keeps each expected and observed profile
 * pair under its peak and entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System.Collections;
using Accord.Math;
using Accord.Statistics;

namespace ObriRia.Processing.Utility
{
	/// <summary>
	/// As a struct without an Equals override, two values with the same mass and charge compare
	/// equal, so as dictionary keys they share one entry.
	/// </summary>
	public struct ChargedMass : IMonoIsotopicMass
	{
		public double MonoIsotopicMass { get; set; }
		public int Charge { get; set; }
	}

    public class IsotopicFeaturePicker
    {
		/// <summary>
		/// Tolerance windows are multiplied by this factor when the neutral mass exceeds
		/// BigMassThreshold; for example, a one-sided window of 0.01 becomes 0.0166.
		/// </summary>
		public const double BiggerMassToleranceModififer = 1.66d;
		public const double BigMassThreshold = 6450d;

		public IsotopicProfile PickProfile(HashMassIndex<MSPeak> spectrum, MSDataTools tools, IsotopicProfile expected, MSPeak mip = null)
		{
			double toleranceMultiplier = 1d;
			double expNeutral = PeptideUtility.GetUnchargedMass(expected.MonoIsotopicMZ, expected.Charge);
			if (expNeutral > BigMassThreshold)
			{
				toleranceMultiplier = BiggerMassToleranceModififer;
			}

			// Seeded with the given monoisotopic peak, which may be null; when a peak is given,
			// that index is not searched again.
			Dictionary<int, MSPeak> map = new Dictionary<int, MSPeak> { { expected.MonoisotopicPeakIndex, mip } };
			for (int i = expected.FirstPeakIndex; i < expected.LastPeakIndex + 1; i++)
			{
				if (expected.HasIsotope(i))
				{
					if (mip != null && expected.MonoisotopicPeakIndex == i)
					{
						continue;
					}
					MSPeak expPeak = expected.GetIsotope(i);
					// The peak nearest the predicted m/z within the scaled window is taken.
					MSPeak obsPeak = spectrum
						.GetRange(
						((expPeak.MZ) - (tools.MassSelector.GetMZToleranceForMassOneSide(expPeak.MZ) * toleranceMultiplier)),
						((expPeak.MZ) + (tools.MassSelector.GetMZToleranceForMassOneSide(expPeak.MZ) * toleranceMultiplier)))
						.OrderBy(pk => Math.Abs(pk.MZ - expPeak.MZ))
						.FirstOrDefault();
					if (obsPeak == null)
					{
						// Stops at the first isotope with no peak, so only the isotopes before the
						// gap are kept.
						break;
					}
					map[i] = obsPeak;
				}
			}

			// When no monoisotopic peak was assigned, an empty profile at the expected m/z is
			// returned.
			if (!map.Any() || !map.ContainsKey(expected.MonoisotopicPeakIndex) || map[expected.MonoisotopicPeakIndex] == null)
			{
				return new IsotopicProfile(expected.MonoIsotopicMZ, expected.Charge, new List<MSPeak>());
			}
			// Otherwise the profile is anchored at the observed monoisotopic m/z.
			return new IsotopicProfile(map[expected.MonoisotopicPeakIndex].MZ, expected.Charge, map);
		}

		public Dictionary<MSPeak, List<IMonoIsotopicMass>> PeakScan(
			HashMassIndex<MSPeak> spectrum,
			List<IMonoIsotopicMass> expected,
			AccurateMassSelector mztSelector)
		{
			// Entries with equal mass share one lookup. Entries whose nearest peak is the same are
			// merged under it, and those with no peak in range are dropped.
			return expected
				.GroupBy(f => f.MonoIsotopicMass)
				.Select(g => new
				{
					peak = spectrum
					.GetRange(
					(g.Key - mztSelector.GetMZToleranceForMassOneSide(g.Key)),
					(g.Key + mztSelector.GetMZToleranceForMassOneSide(g.Key)))
						.OrderBy(pk => Math.Abs(pk.MZ - g.Key))
						.FirstOrDefault(),
					grp = g
				})
				.Where(t => t.peak != null)
				.GroupBy(t => t.peak)
				.ToDictionary(g => g.Key, g => g.SelectMany(t => t.grp.ToList()).ToList());
		}

        /// <summary>
        /// Lazy: each spectrum, keyed by a double, is scanned only when the sequence is enumerated,
        /// and scanned again on each new enumeration.
        /// </summary>
        public IEnumerable<(double, Dictionary<MSPeak, List<IMonoIsotopicMass>>)> PeakScan(List<IMonoIsotopicMass> expected, Dictionary<double, HashMassIndex<MSPeak>> spectra, AccurateMassSelector mztSelector)
        {
            foreach (var t in spectra)
            {
                yield return (t.Key, PeakScan(t.Value, expected, mztSelector));
            }
        }

        public Dictionary<MSPeak, Dictionary<IMonoIsotopicMass, (IsotopicProfile expected, IsotopicProfile observed)>> MatchIsotopicEnvelopes(
			Dictionary<MSPeak, List<IMonoIsotopicMass>> mipMap,
			HashMassIndex<MSPeak> spectrum,
			MSDataTools tools,
			double relativeIntensityThresholdFraction,
			int minIsotopes)
		{
			PoissonIsotopicDistributionPredictor predictor = new PoissonIsotopicDistributionPredictor();
			Dictionary<MSPeak, Dictionary<IMonoIsotopicMass, (IsotopicProfile expected, IsotopicProfile observed)>> profiles = new Dictionary<MSPeak, Dictionary<IMonoIsotopicMass, (IsotopicProfile expected, IsotopicProfile observed)>>();
			foreach (var kvp in mipMap)
			{
				MSPeak mip = kvp.Key;
				var expectedFeaures = kvp.Value;
				// Entries that share a charge and a mass rounded to four decimals form one group.
				// For example, at charge 2 the masses 500.12341 and 500.12344 both round to
				// 500.1234.
				foreach (var dedupFeature in expectedFeaures
					.GroupBy(f => string.Format("{0}_{1}",
											  f.Charge,
												(int)(Math.Round(f.MonoIsotopicMass, 4) / 1.0E-5))))
				{
					// The first entry's prediction and picked profile serve the whole group.
					IMonoIsotopicMass feature = dedupFeature.First();
					IsotopicProfile expectedProfile = predictor.GetIsotopicDistribution(feature.MonoIsotopicMass, feature.Charge, relativeIntensityThresholdFraction, minIsotopes);
					IsotopicProfile actualProfile = PickProfile(spectrum, tools, expectedProfile, mip);
					// A peak appears in the result only if at least one of its groups gave a
					// non-empty profile.
					if (actualProfile != null && !actualProfile.IsEmpty)
					{
						if (!profiles.ContainsKey(mip))
						{
							profiles[mip] = new Dictionary<IMonoIsotopicMass, (IsotopicProfile expected, IsotopicProfile observed)>();
						}
						foreach (IMonoIsotopicMass f in dedupFeature)
						{
							// Every entry of the group gets the same pair of profile objects.
							profiles[mip][f] = (expectedProfile, actualProfile);
						}
					}
				}
			}
			return profiles;
		}
    }
}
