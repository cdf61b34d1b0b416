/*
 * Wraps EMass for callers that want a plain array. Caret-prefixed isotope labels are swapped for
 * alternate symbols, and the distribution is computed with the configured digits and pruning
 * limit. Each resulting peak becomes one row of m/z and relative intensity.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelvaTor.Processing.Calculators
{
    public sealed class EMassMolecularWeightCalculator
    {

        private static readonly IDictionary<string, string> SpecialSymbolMap = new Dictionary<string, string>
        {
            { "^2H", "D" },
            { "^13C", "Xc" },
            { "^15N", "Xn" },
            { "^17O", "Xo" },
            { "^18O", "Xq" }
        };

        public int SignificantDigits { get; set; } = 6;
        public double PruningLimit { get; set; } = 1e-8;

        public double[,] CalculateIsotopicAbundanceForMolecularFormula(string molecularFormula, int charge)
        {
            if (molecularFormula.Contains('^'))
            {
                molecularFormula = SpecialSymbolMap.Keys
                    .Aggregate(molecularFormula, (current, key) => current.Replace(key, SpecialSymbolMap[key]));
            }

            var isotopeDistribution = EMass.Calculate(molecularFormula, charge, SignificantDigits, PruningLimit);
            // Row c holds peak c: column 0 its MZ and column 1 its Intensity on the 0–100 scale.
            var results = new double[isotopeDistribution.Count, 2];
            for (var c = 0; c < isotopeDistribution.Count; c++)
            {
                results[c, 0] = isotopeDistribution[c].MZ;
                results[c, 1] = isotopeDistribution[c].Intensity;
            }

            return results;
        }
    }
}
