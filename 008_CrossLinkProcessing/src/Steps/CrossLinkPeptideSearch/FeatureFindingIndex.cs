/*
 * Checks whether a peak has a partner feature. The peak's m/z is shifted by a neutral loss at
 * charge z, and the spectrum bins within tolerance of that m/z are searched for a peak of similar
 * intensity. If one is found, the positions one isotope spacing above and below must also show a
 * peak or an expected single-peak feature. Both indexes are supplied at construction and are only
 * read.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;
using System;
using System.Linq;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public class FeatureFindingIndex
    {
        public HashMassIndex<MSPeak> Spectrum { get; }

        public HashMassWithUniqueValuesIndex<byte> ExpectedSinglePeakFeatures { get; }

        public MSDataTools Tools { get; }
        public FeatureFindingIndex(HashMassIndex<MSPeak> spec, HashMassWithUniqueValuesIndex<byte> sp, MSDataTools tools)
        {
            Tools = tools;
            Spectrum = spec;
            ExpectedSinglePeakFeatures = sp;
        }

        /// <summary>
        /// Scans every bin from the low tolerance edge to the high one, inclusive, and returns at
        /// the first peak that passes the intensity check.
        /// </summary>
        public bool Any(MSPeak ctx, double mz, int z)
        {
            var tol = Tools.MassTolerance(mz,z);
            var minBin = Spectrum.GetBin(mz - tol);
            var maxBin = Spectrum.GetBin(mz + tol);

            for (int bin = minBin; bin <= maxBin; bin++)
            {
                if (Spectrum.Any(bin))
                    if (Spectrum.Data[bin].Any(pk => CheckIntensityContinuity(ctx, pk, z)))
                        return true;
            }

            return false;
        }

        public bool Any(MSPeak ctx, double mz, double mzt, int z)
        {
            var minBin = Spectrum.GetBin(mz - mzt);
            var maxBin = Spectrum.GetBin(mz + mzt);

            for (int bin = minBin; bin <= maxBin; bin++)
            {
                if (Spectrum.Any(bin))
                    if (Spectrum.Data[bin].Any(pk => CheckIntensityContinuity(ctx, pk, z)))
                        return true;
            }

            return false;
        }

        public bool CheckIntensityContinuity(MSPeak a, MSPeak b, int z)
        {
            // Relative intensity difference against the larger peak, allowed up to 2.5% per
            // charge. Intensities 100 and 96 give 0.04, which passes at z=2 (limit 0.05) but not
            // at z=1. Two zero intensities give NaN, which fails the comparison.
            var r = Math.Abs(a.Intensity - b.Intensity)/Math.Max(a.Intensity, b.Intensity);
            var k = z*0.025;
            return r <= k;
        }

        bool CheckForLossFeaturePeaks(MSPeak ctx, double mz, double mz2, double mz3, int z)
        {
            var tol2 = Tools.MassTolerance(mz2, z);
            var tol3 = Tools.MassTolerance(mz3, z);

            // Singly charged candidates below the expected-feature index's top mass can be
            // confirmed from that index without an intensity check; otherwise the spectrum is
            // searched.
            if (mz < ExpectedSinglePeakFeatures.MaxMass() + tol3 && z == 1)
            {
                if (ExpectedSinglePeakFeatures.GetRange(mz2 - tol2, mz2 + tol2).Any() ||
                    ExpectedSinglePeakFeatures.GetRange(mz3 - tol3, mz3 + tol3).Any())
                {
                    return true;
                }
            }

            return Any(ctx, mz2, tol2,z) || Any(ctx, mz3, tol3,z);
        }

        public bool HasComplementaryFeature(MSPeak pk, int z, double loss=0.0)
        {
            var cm = pk.Shift(z, loss);

            if (!Any(pk, cm, z))
                return false;

            var unitDist = IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z;

            var m2 = cm + unitDist;
            var m3 = cm - unitDist;

            return CheckForLossFeaturePeaks(pk, cm, m2, m3, z );
        }
    }
}
