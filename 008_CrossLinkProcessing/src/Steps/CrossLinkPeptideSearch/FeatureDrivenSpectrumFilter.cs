using System;
using System.Collections.Generic;
using System.Linq;
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    /// <summary>
    /// Denoises an MS2 spectrum by keeping the peaks that belong to an isotopic profile (a peak
    /// one isotope spacing away at some charge up to the precursor's) or to a known feature. Lone
    /// peaks are kept only below <see cref="LonePeakMZLimit"/>, since at high m/z a real fragment
    /// shows its isotopes.
    /// </summary>
    public class FeatureDrivenSpectrumFilter
    {
        private const double IsotopeSpacing = 1.00335483;

        public FeatureDrivenSpectrumFilter(MSDataTools tools, double lonePeakMZLimit)
        {
            Tools = tools;
            LonePeakMZLimit = lonePeakMZLimit;
        }

        public FeatureDrivenSpectrumFilter(Experiment experiment, IList<FragmentationMethod> fragmentationMethods, MSDataTools tools, double lonePeakMZLimit)
            : this(tools, lonePeakMZLimit)
        {
            Experiment = experiment;
            FragmentationMethods = fragmentationMethods;
        }

        public MSDataTools Tools { get; }

        public Experiment Experiment { get; }

        public IList<FragmentationMethod> FragmentationMethods { get; }

        public double LonePeakMZLimit { get; }

        public HashMassIndex<MSPeak> Denoise(HashMassIndex<MSPeak> spectrum, int maxZ, Dictionary<MSPeak, HashSet<FragmentFeature>> knownFeatures)
        {
            var kept = new List<MSPeak>();
            foreach (var peak in spectrum.Flatten())
            {
                if (peak.MZ < LonePeakMZLimit || (knownFeatures?.ContainsKey(peak) ?? false) || HasIsotopeNeighbour(spectrum, peak, Math.Max(1, maxZ)))
                {
                    kept.Add(peak);
                }
            }
            return new HashMassIndex<MSPeak>(kept.Select(p => (p.MZ, p)), spectrum.BinSize);
        }

        private bool HasIsotopeNeighbour(HashMassIndex<MSPeak> spectrum, MSPeak peak, int maxZ)
        {
            double tolerance = Tools.MassSelector.GetMZToleranceForMassOneSide(peak.MZ);
            for (int z = 1; z <= maxZ; z++)
            {
                foreach (var mz in new[] { peak.MZ + IsotopeSpacing / z, peak.MZ - IsotopeSpacing / z })
                {
                    if (spectrum.GetRange(mz - tolerance, mz + tolerance).Any())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The isotopic-feature check of the annotator, with its fit and error thresholds.
    /// </summary>
    public class IsotopicFeatureFilterer<T>
    {
        public IsotopicFeatureFilterer(MSDataTools tools, double fitThreshold, double errorThreshold)
        {
            Tools = tools;
            FitThreshold = fitThreshold;
            ErrorThreshold = errorThreshold;
        }

        public MSDataTools Tools { get; }

        public double FitThreshold { get; }

        public double ErrorThreshold { get; }
    }
}
