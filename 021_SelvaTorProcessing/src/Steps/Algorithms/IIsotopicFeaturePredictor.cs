/*
 * Declares a contract for predicting an isotopic profile from m/z and charge.
 */
using SelvaTor.Core.Domain;

namespace SelvaTor.Processing.Steps.Algorithms
{
    public interface IIsotopicFeaturePredictor
    {
        IsotopicProfile GetIsotopicDistribution(double mz, int charge, double intensityCutoff, int minPeaks = 2);
    }
}
