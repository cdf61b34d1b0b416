/*
 * Derives an E-value cutoff at a target false discovery rate and passes q-value computation to
 * LinearFDR.
 */
using SelvaTor.Core.Utility;
using Proteomics.Core.Domain;
using System.Collections.Generic;
using System.Linq;

namespace Proteomics.Core.Utility
{
    public static class ScoreHelper
    {
        /// <summary>
        /// Walks PSMs by ascending E and keeps the last E at which decoys divided by the targets
        /// counted before it is within fdr; with no such point it returns the largest E, and NaN
        /// for empty input.
        /// </summary>
        public static double GetECutoff(IEnumerable<PeptideSpectrumMatch> psms, double fdr)
        {
            var cutoff = double.NaN;
            var numDecoys = 0;
            var numTargets = 0;
            var result = double.NaN;
            foreach (var psm in psms.OrderBy(psm => psm.E))
            {
                result = psm.E;
                if (numTargets > 0 && numDecoys / (double)numTargets <= fdr)
                {
                    cutoff = psm.E;
                }
                if (psm.IsDecoy)
                    ++numDecoys;
                else
                    ++numTargets;
            }

            return !double.IsNaN(cutoff) ? cutoff : result;
        }

        public static IEnumerable<(double Score, T)> GetQValues<T>(this IList<T> rrs, System.Func<T, bool> decoySelector, System.Func<T, double> scoreSelector)
        {
            return LinearFDR.GetQValues(rrs, decoySelector, scoreSelector, true);
        }

    }
}
