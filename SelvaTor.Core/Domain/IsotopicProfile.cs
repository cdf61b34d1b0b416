using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// The isotope peaks of one charged species. The list position is the isotope number (0 is the
    /// monoisotopic peak); a missing isotope is a zero-intensity peak at its expected m/z.
    /// Json.NET writes it as an object of its data members, not as a bare list of peaks, so it
    /// reads back.
    /// </summary>
    [DataContract(IsReference = true)]
    [JsonObject(MemberSerialization.OptIn)]
    public class IsotopicProfile : IEnumerable<MSPeak>
    {
        /// <summary>
        /// Average mass distance between neighbouring isotopes of peptides (C13-C12 weighted by the
        /// other heavy isotopes of averagine).
        /// </summary>
        public const double GlobalAverageUnitDistanceBetweenIsotopes = 1.00235;

        /// <summary>
        /// Expected heavy isotope count per dalton of averagine; the highest isotope is the mode of
        /// the Poisson distribution with this mean.
        /// </summary>
        private const double HeavyIsotopesPerDalton = 0.000594;

        public IsotopicProfile()
        {
            Peaks = new List<MSPeak>();
        }

        public IsotopicProfile(double monoIsotopicMZ, int charge) : this()
        {
            MonoIsotopicMZ = monoIsotopicMZ;
            Charge = charge;
        }

        /// <summary>
        /// A null among the peaks (an isotope left out) becomes a zero-intensity peak, so the
        /// isotope numbers of the others are kept.
        /// </summary>
        public IsotopicProfile(double monoIsotopicMZ, int charge, IEnumerable<MSPeak> peaks) : this(monoIsotopicMZ, charge)
        {
            if (peaks != null)
                Peaks.AddRange(peaks.Select((p, i) => p ?? new MSPeak(ExpectedMZ(i), 0)));
        }

        /// <summary>
        /// Peaks keyed by isotope number; negative keys are left out and gaps are filled.
        /// </summary>
        public IsotopicProfile(double monoIsotopicMZ, int charge, IDictionary<int, MSPeak> peaks) : this(monoIsotopicMZ, charge)
        {
            if (peaks == null) return;
            foreach (var kvp in peaks.Where(kvp => kvp.Key >= 0).OrderBy(kvp => kvp.Key))
                this[kvp.Key] = kvp.Value;
        }

        [DataMember(Order = 0)]
        public double MonoIsotopicMZ { get; set; }

        [DataMember(Order = 1)]
        public int Charge { get; set; }

        [DataMember(Order = 2)]
        public List<MSPeak> Peaks { get; set; }

        public int Count => Peaks.Count;

        public bool IsEmpty => Peaks.Count == 0 || Peaks.All(p => p == null || p.Intensity <= 0);

        public int MonoisotopicPeakIndex => 0;

        public MSPeak this[int index]
        {
            // Past the last peak an isotope is empty: the validation view reads the slot it may insert into.
            get { return index < Peaks.Count ? Peaks[index] : new MSPeak(ExpectedMZ(index), 0); }
            set
            {
                while (Peaks.Count <= index)
                    Peaks.Add(new MSPeak(ExpectedMZ(Peaks.Count), 0));
                Peaks[index] = value;
            }
        }

        public double MonoIsotopicMass => Charge == 0 ? MonoIsotopicMZ : (MonoIsotopicMZ - Element.ProtonMass) * Math.Abs(Charge);

        public int HighestPeakIndex
        {
            get
            {
                var index = -1;
                for (var i = 0; i < Peaks.Count; i++)
                    if (Peaks[i] != null && (index < 0 || Peaks[i].Intensity > Peaks[index].Intensity))
                        index = i;
                return index;
            }
        }

        public MSPeak HighestPeak => HighestPeakIndex < 0 ? null : Peaks[HighestPeakIndex];

        public int FirstPeakIndex => Peaks.FindIndex(p => p != null && p.Intensity > 0);

        public int LastPeakIndex => Peaks.FindLastIndex(p => p != null && p.Intensity > 0);

        public MSPeak FirstPeak => FirstPeakIndex < 0 ? null : Peaks[FirstPeakIndex];

        public MSPeak LastPeak => LastPeakIndex < 0 ? null : Peaks[LastPeakIndex];

        /// <summary>
        /// The peak of isotope 0 (null for an empty profile).
        /// </summary>
        public MSPeak MonoisotopicPeak => Peaks.Count == 0 ? null : Peaks[0];

        public double SumOfIsotopicPeakIntensities => Peaks.Where(p => p != null).Sum(p => p.Intensity);

        /// <summary>
        /// Intensity-weighted mean m/z of the peaks.
        /// </summary>
        public double AverageMass
        {
            get
            {
                var sum = SumOfIsotopicPeakIntensities;
                return sum <= 0 ? 0 : Peaks.Where(p => p != null).Sum(p => p.MZ * p.Intensity) / sum;
            }
        }

        /// <summary>
        /// Intensity-weighted mean isotope number times the isotope distance, added to the
        /// monoisotopic m/z.
        /// </summary>
        public double WeightedAverageMass
        {
            get
            {
                var sum = SumOfIsotopicPeakIntensities;
                if (sum <= 0) return MonoIsotopicMZ;
                var index = Peaks.Select((p, i) => (p == null ? 0 : p.Intensity) * i).Sum() / sum;
                return MonoIsotopicMZ + index * GlobalAverageUnitDistanceBetweenIsotopes / Math.Max(1, Math.Abs(Charge));
            }
        }

        public bool HasIsotope(int index)
        {
            return index >= 0 && index < Peaks.Count && Peaks[index] != null && Peaks[index].Intensity > 0;
        }

        public MSPeak GetIsotope(int index)
        {
            return HasIsotope(index) ? Peaks[index] : null;
        }

        public void AddPeak(MSPeak peak)
        {
            Peaks.Add(peak);
        }

        /// <summary>
        /// Leaves a zero-intensity peak in the slot, so later isotope numbers keep their place.
        /// </summary>
        public void RemovePeak(int index)
        {
            Peaks[index] = new MSPeak(Peaks[index]?.MZ ?? ExpectedMZ(index), 0);
        }

        /// <summary>
        /// The first <paramref name="count"/> isotopes (fewer if the profile is shorter).
        /// </summary>
        public IEnumerable<MSPeak> GetIsotopes(int count)
        {
            return Peaks.Take(count);
        }

        /// <summary>
        /// Peaks whose intensity is at least <paramref name="percent"/> % of the highest peak.
        /// </summary>
        public IEnumerable<MSPeak> GetIsotopesAbovePercentIntensityCutoff(double percent)
        {
            var highest = HighestPeak;
            if (highest == null) return Enumerable.Empty<MSPeak>();
            var cutoff = highest.Intensity * percent / 100d;
            return Peaks.Where(p => p != null && p.Intensity >= cutoff).ToList();
        }

        /// <summary>
        /// The most intense peaks that together hold at least <paramref name="percent"/> % of the
        /// profile's intensity, in isotope order.
        /// </summary>
        public IEnumerable<MSPeak> GetIsotopesWithinTotalPercentIntensityCutoff(double percent)
        {
            var total = SumOfIsotopicPeakIntensities;
            var chosen = new HashSet<MSPeak>();
            double sum = 0;
            foreach (var peak in Peaks.Where(p => p != null && p.Intensity > 0).OrderByDescending(p => p.Intensity))
            {
                if (sum >= total * percent / 100d) break;
                chosen.Add(peak);
                sum += peak.Intensity;
            }

            return Peaks.Where(chosen.Contains).ToList();
        }

        /// <summary>
        /// All peaks up to the highest one, then the following peaks while they stay at or above
        /// <paramref name="percent"/> % of the highest.
        /// </summary>
        public IEnumerable<MSPeak> GetIsotopesPastMaximumUpToPercentIntensityCutoff(double percent)
        {
            var result = new List<MSPeak>();
            var highestIndex = HighestPeakIndex;
            if (highestIndex < 0) return result;
            var cutoff = Peaks[highestIndex].Intensity * percent / 100d;
            for (var i = 0; i < Peaks.Count; i++)
            {
                if (i > highestIndex && (Peaks[i] == null || Peaks[i].Intensity < cutoff))
                    break;
                result.Add(Peaks[i]);
            }

            return result;
        }

        /// <summary>
        /// Removes the peaks after the highest one from the first that falls below
        /// <paramref name="percent"/> % of the highest.
        /// </summary>
        public void TrimEndToPercentIntensityCutoff(double percent)
        {
            var kept = GetIsotopesPastMaximumUpToPercentIntensityCutoff(percent).Count();
            if (kept > 0 && kept < Peaks.Count)
                Peaks.RemoveRange(kept, Peaks.Count - kept);
        }

        /// <summary>
        /// Map from isotope offset to peak: <paramref name="negativeIsotopes"/> zero peaks below the
        /// monoisotope (keys -n..-1), then at most <paramref name="maxRealIsotopes"/> isotopes whose
        /// intensity is at least <paramref name="relativeIntensityThreshold"/> % of the highest.
        /// </summary>
        public IDictionary<int, MSPeak> ToPaddedPeakMap(int negativeIsotopes, int maxRealIsotopes, int relativeIntensityThreshold)
        {
            var map = new SortedDictionary<int, MSPeak>();
            for (var i = -negativeIsotopes; i < 0; i++)
                map[i] = new MSPeak(ExpectedMZ(i), 0);
            var highest = HighestPeak;
            var cutoff = highest == null ? 0 : highest.Intensity * relativeIntensityThreshold / 100d;
            for (var i = 0; i < Peaks.Count && map.Count - negativeIsotopes < maxRealIsotopes; i++)
            {
                if (Peaks[i] != null && Peaks[i].Intensity >= cutoff)
                    map[i] = Peaks[i];
            }

            return map;
        }

        private double ExpectedMZ(int isotope)
        {
            return MonoIsotopicMZ + isotope * GlobalAverageUnitDistanceBetweenIsotopes / Math.Max(1, Math.Abs(Charge));
        }

        /// <summary>
        /// Index of the most abundant isotope expected for a peptide-like (averagine) molecule of
        /// this uncharged mass.
        /// </summary>
        public static int ApproximateIndexOfHighestIsotope(double unchargedMass)
        {
            return Math.Max(0, (int)Math.Floor(unchargedMass * HeavyIsotopesPerDalton));
        }

        /// <summary>
        /// As <see cref="ApproximateIndexOfHighestIsotope(double)"/>; <paramref name="value"/> is an
        /// uncharged mass when <paramref name="valueIsMass"/> is set, otherwise an m/z at charge
        /// <paramref name="z"/>.
        /// </summary>
        public static int ApproximateIndexOfHighestIsotope(double value, int z, bool valueIsMass)
        {
            var mass = valueIsMass ? value : (value - Element.ProtonMass) * Math.Abs(z == 0 ? 1 : z);
            return ApproximateIndexOfHighestIsotope(mass);
        }

        public IEnumerator<MSPeak> GetEnumerator()
        {
            return Peaks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
