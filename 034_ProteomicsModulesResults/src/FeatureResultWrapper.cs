/*
 * Exposes a FeatureResult's fields as flat read-only properties for display. Each property
 * tolerates a null result or a null isotopic profile: doubles fall back to NaN, the charge to 0,
 * and the run name to null.
 */
using SelvaTor.Core;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Results
{
    public class FeatureResultWrapper : ViewModelBase
    {
        public FeatureResultWrapper(FeatureResult featureResult)
        {
            FeatureResult = featureResult;
        }

        public FeatureResult FeatureResult { get; }

        public string Run => FeatureResult?.FileName;

        /// <summary>
        /// Returns the isotopic profile's monoisotopic m/z rather than a neutral mass.
        /// </summary>
        public double MonoIsotopicMass => FeatureResult?.IsotopicProfile?.MonoIsotopicMZ ?? double.NaN;

        public int Charge => FeatureResult?.IsotopicProfile?.Charge ?? default;

        public double RT => FeatureResult?.RT ?? double.NaN;

        public double ChiSquared => FeatureResult?.ChiSquared ?? double.NaN;

        public double PValue => FeatureResult?.PValue ?? double.NaN;

        public double TotalIntensity => FeatureResult?.TotalIntensity ?? double.NaN;

        public double PeakDensity => FeatureResult?.PeakDensity ?? double.NaN;

        public double SpectralComplexity => FeatureResult?.SpectralComplexity ?? double.NaN;
    }
}
