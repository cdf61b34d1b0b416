/*
 * Classifies a centroid peak by which charge states its isotope neighbours support, and packs the
 * results into two per-charge bitmasks held in PeakData. EvaluatePeak builds both masks from the
 * peaks one isotope spacing to each side of the peak. IsChargeValid later tests a single charge
 * against both masks.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ObriRia.Processing.Utility;
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;

namespace CrossLink.Processing.Utility
{
    public static class PeakDataUtility
    {
        public static PeakData EvaluatePeak(MSPeak peak, IList<MSPeak> peaks, int minCharge, int maxCharge, AccurateMassSelector massTolerance, bool strict = false)
        {
            List<int> wzs = new List<int>(9);
            List<int> excluded = new List<int>(9);
            // Charges above 8 are never tested, so every bit fits in a byte; the highest charge is
            // tested first, which the strict mode relies on.
            for (int cz = Math.Min(8, maxCharge); cz >= minCharge; --cz)
            {
                bool isCandidate = true;
                double chargedIsotopeDistance = IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / cz;
                // Only offsets -1 and +1 are examined, since offset 0 is the peak itself.
                for (int i = -1; i <= 1; ++i)
                {
                    if (i == 0)
                        continue;

                    double mz = peak.MZ + i * chargedIsotopeDistance;
                    double tol = massTolerance.GetMZToleranceForMassOneSide(mz);
                    IEnumerable<MSPeak> range = peaks.GetRange(new MSPeak(mz - tol), new MSPeak(mz + tol), _peakMZComparer);
                    if (!range.Any())
                    {
                        // A missing left neighbour marks the charge in excluded; a missing right
                        // neighbour rules the charge out unless the charge is 1.
                        if (i == -1)
                            excluded.Add(cz);

                        if (i <= 0)
                            continue;

                        if (cz > 1)
                        {
                            isCandidate = false;
                            break;
                        }
                    }
                    else if (i == -1 && range.OrderByDescending(p => p.Intensity).First().Intensity < 0.3 * peak.Intensity)
                    {
                        excluded.Add(cz);
                    }
                }
                if (isCandidate)
                {
                    wzs.Add(cz);
                }
            }

            int WZs = 0;
            // Strict keeps only the highest supported charge. Bit z-1 encodes charge z, so charges
            // 2 and 3 give 0b110 = 6.
            foreach (var item in wzs.Take(strict ? 1 : wzs.Count))
            {
                WZs |= 1 << (item - 1);
            }

            int foreign = 0;
            foreach (var item in excluded)
            {
                foreign |= 1 << (item - 1);
            }

            // The excluded mask becomes the CombinedIsMono byte.
            return new PeakData((float)peak.MZ, (byte)WZs, (byte)foreign);
        }

        private static readonly IComparer<MSPeak> _peakMZComparer = Comparer<MSPeak>.Create((a, b) => a.MZ.CompareTo(b.MZ));

        public static bool IsChargeValid(PeakData peakData, int z)
        {
            int MASK = 1 << (z - 1);
            // Charge z passes only when its bit is set in both masks.
            return (peakData.CombinedIsMono & MASK) == MASK && (peakData.CombinedZs & MASK) == MASK;
        }

    }

    public readonly struct PeakData
    {
        public PeakData(float mz, byte combinedZs, byte combinedIsMono)
        {
            MZ = mz;
            CombinedZs = combinedZs;
            CombinedIsMono = combinedIsMono;
        }

        public float MZ { get; }

        public byte CombinedZs { get; }

        public byte CombinedIsMono { get; }

        /// <summary>
        /// Compares all three fields as one tuple; GetHashCode uses the same tuple, so equal values
        /// hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PeakData)
            {
                var b = (PeakData)obj;
                return (MZ, CombinedZs, CombinedIsMono).Equals((b.MZ, b.CombinedZs, b.CombinedIsMono));
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return (MZ, CombinedZs, CombinedIsMono).GetHashCode();
        }
    }
}
