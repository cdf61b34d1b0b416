using System;
using System.Linq;
using CLApp.Core.Domain;

namespace CLApp.Core.Utility
{
    public static class LabellingHelper
    {
        /// <summary>
        /// Calculates peptide level labelling for given experimental result, i.e.
        /// Amount labeled / total amount
        /// </summary>
        /// <param name="runResult">Experimental result for which to calculate peptide labelling.</param>
        /// <returns>Total labelling for peptide in given experimental result.</returns>
        public static double GetPeptideLabelling(RunResult runResult)
        {
            // Null is rejected with ArgumentException rather than ArgumentNullException; callers
            // catching by type must expect this.
            if (runResult == null)
            {
                throw new ArgumentException("RunResult cannot be null.", nameof(runResult));
            }

            // Unlabelled Area = XICArea(State 0)
            double unlabelledArea = runResult.States
                .Where(kvp => kvp.Key == 0)
                .Sum(kvp => kvp.Value.XicArea);

            // Labelled Area = Σ i*XICArea(State i) for 1 <= i <= STPotential
            double labelledArea = runResult.States
                .Where(kvp => kvp.Key > 0)
                .Sum(kvp => kvp.Key * kvp.Value.XicArea);

            // A near-zero denominator returns NaN instead of dividing, so callers must handle NaN.
            if (Math.Abs(labelledArea + unlabelledArea) < 1e-8)
                return double.NaN;

            // Labelling = Labelled Area / (Labelled Area + Unlabelled Area)
            return labelledArea / (labelledArea + unlabelledArea);
        }

        /// <summary>
        /// Calculates average labelling per peptide residue for given experimental result, i.e.
        /// (forward.residue_ratio + backward.residue_ratio) / 2
        /// </summary>
        /// <param name="runResult">Experimental result for which to calculate per residue labelling.</param>
        /// <param name="realRatiosOnly">
        /// Whether or not to use only real ratios when calculating average, as opposed to conditioned (interpolated in absence of charge-specific ratios)
        /// </param>
        /// <returns>Per residue labelling for peptide in given experimental result.</returns>
        public static double[] GetAverageLabelling(RunResult runResult, bool realRatiosOnly = false)
        {
            if (runResult == null)
            {
                throw new ArgumentException("RunResult cannot be null.", nameof(runResult));
            }

            // Null only when both arrays are null; if just one is null, the non-real-ratio branch
            // will dereference it.
            if (runResult.ForwardResidueLabelling == null && runResult.BackwardResidueLabelling == null)
            {
                return null;
            }

            // Output length follows the peptide sequence, so the labelling arrays must be at least
            // that long.
            double[] averageResidueLabelling = new double[runResult.Peptide.Sequence.Length];

            for(int i = 0; i < runResult.Peptide.Sequence.Length; i++)
            {
                double total = 0;
                int numPotential = 0;

                double forwardLabelling = double.NaN;
                double backwardLabelling = double.NaN;
                if (realRatiosOnly)
                {
                    // In real-ratio mode a position counts only if both it and its neighbour are
                    // real ratios; otherwise the side stays NaN and is skipped.
                    if(runResult.ForwardIsRealRatios != null && runResult.ForwardIsRealRatios[i])
                    {
                        // Only use forward jumper ratio iff its backward counterpart (i-1) was also real or this is the first position
                        if(i == 0 || runResult.ForwardIsRealRatios[i - 1])
                        {
                            forwardLabelling = runResult.ForwardResidueLabelling[i];
                        }
                    }

                    // Only use backward jumper ratio iff its backward counterpart (i+1) was also real or this is the last position
                    if (runResult.BackwardIsRealRatios != null && runResult.BackwardIsRealRatios[i] && 
                        (i == runResult.Peptide.Sequence.Length - 1 || runResult.BackwardIsRealRatios[i + 1]))
                    {
                        backwardLabelling = runResult.BackwardResidueLabelling[i];
                    }
                }
                else
                {
                    forwardLabelling = runResult.ForwardResidueLabelling[i];
                    backwardLabelling = runResult.BackwardResidueLabelling[i];
                }

                if(!double.IsNaN(forwardLabelling))
                {
                    total += forwardLabelling;
                    numPotential++;
                }

                if (!double.IsNaN(backwardLabelling))
                {
                    total += backwardLabelling;
                    numPotential++;
                }

                // With neither side usable the residue is NaN rather than 0, keeping it apart from
                // a measured zero.
                if(numPotential == 0)
                {
                    averageResidueLabelling[i] = double.NaN;
                }
                else
                {
                    // Average label is Σ (ForwardResidueLabelling + BackwardResidueLabelling) / numThatExist
                    double averageLabelling = total / numPotential;
                    averageResidueLabelling[i] = averageLabelling;
                }
            }

            return averageResidueLabelling;
        }
    }
}
