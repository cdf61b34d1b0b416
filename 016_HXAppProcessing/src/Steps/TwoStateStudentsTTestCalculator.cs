/*
 * Compares deuteration between protein states with two-sample Student's t-tests from
 * Meta.Numerics. Execute creates one comparison for every ordered pair of protein states
 * (including a state paired with itself), every labeling and every peptide, fills each through
 * Calculate, then builds the result's fast query structures. UpdateSinglePeptide recomputes only
 * the existing entries for one peptide that touch a given state and labeling. Calculate(Result,
 * ...) runs a classic pass, a rescued pass for MS2 experiments only, and a final pass; each pass
 * pools valid fits from DeuterationResultsMap by state and labeling name. The array overload runs
 * the same test on its own and returns a TTestResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using HXApp.Core.Domain;
using Meta.Numerics;
using Meta.Numerics.Statistics;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Processing;
using MathNet.Numerics;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using SelvaTor.Core.Utility;
using Sample = Meta.Numerics.Statistics.Sample;

namespace HXApp.Processing.Steps
{
    public interface ITTestCalculator : IProcessingStep
    {
        void Execute(Experiment experiment, Result result);

        void UpdateSinglePeptide(Experiment experiment, Result result, Peptide peptide, ProteinState proteinState, Labeling labeling);

        void Calculate(Result result, TwoStateDeuterationComparisonResult twoStateResult);

        TTestResult Calculate(double[] x, double[] y);
    }

    [Export]
    [Export(typeof(ITTestCalculator))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class TwoStateStudentsTTestCalculator : ProcessingStepBase, ITTestCalculator 
    {
        private readonly OutputEvent _output;
        [ImportingConstructor]
        public TwoStateStudentsTTestCalculator(IEventAggregator eventAggregator)
        {
            _output = eventAggregator.GetEvent<OutputEvent>();
            Name = "Two State Student's T-test Calculator";
        }

        /// <summary>
        /// Rebuilds ComparisonResults from scratch. Because the pairs come from a cross join, both
        /// (A, B) and (B, A) are produced, plus (A, A). With 3 states, 2 labelings and 10 peptides
        /// this gives 9 × 2 × 10 = 180 comparisons, each computed before it is added.
        /// </summary>
        public void Execute(Experiment experiment, Result result)
        {
            // do a pairwise comparison of all protein states
            var allProteinStatePairs = from x in experiment.ProteinStates
                from y in experiment.ProteinStates
                select new Tuple<ProteinState, ProteinState>(x, y);


            // Assigning a fresh list discards comparisons from any earlier run, so every entry
            // below is newly created.
            result.ComparisonResults = new List<TwoStateDeuterationComparisonResult>();

            foreach (var pair in allProteinStatePairs)
            {
                foreach (var labeling in experiment.Labeling)
                {
                    foreach (var peptide in experiment.Peptides.PeptideCollection)
                    {
                        // Every statistic starts as NaN or zero, so any pass that Calculate skips
                        // or leaves early still shows as not computed. Examples are the rescued
                        // pass on non-MS2 data, or all passes when no deuteration results exist.
                        var twoStateResult = new TwoStateDeuterationComparisonResult(peptide, pair.Item1, pair.Item2, labeling)
                        {
                            TTestValue = double.NaN,
                            DegreesOfFreedom = 0,
                            PValue = double.NaN,
                            DeltaDeuteration = double.NaN,
                            DeltaCorrectedPercentDeuteration = double.NaN,
                            N1 = 0.0,
                            N2 = 0.0,

                            // the rescued ones
                            TTestValueRescued = double.NaN,
                            DegreesOfFreedomRescued = 0,
                            PValueRescued = double.NaN,
                            DeltaRescuedDeuteration = double.NaN,
                            DeltaCorrectedPercentRescuedDeuteration = double.NaN,
                            N1Rescued = 0.0,
                            N2Rescued = 0.0,

                            // the final ones
                            TTestValueFinal = double.NaN,
                            DegreesOfFreedomFinal = 0,
                            PValueFinal = double.NaN,
                            DeltaFinalDeuteration = double.NaN,
                            DeltaCorrectedPercentFinalDeuteration = double.NaN,
                            N1Final = 0.0,
                            N2Final = 0.0
                        };
                        this.Calculate(result, twoStateResult);
                        result.ComparisonResults.Add(twoStateResult);
                    }
                }
            }

            // Runs once, after all comparisons are in the list.
            result.BuildFastQueryDataStructures();
        }

        /// <summary>
        /// Recomputes, in place, the existing comparisons for one peptide whose first or second
        /// state has the given state's name and whose labeling has the given name; matching is by
        /// Name, not by reference. With states A, B and C and an update for B, the entries (A,B),
        /// (B,A), (B,B), (B,C) and (C,B) are recalculated, and nothing is added or removed.
        /// </summary>
        public void UpdateSinglePeptide(Experiment experiment, Result result, Peptide peptide, ProteinState proteinState, Labeling labeling)
        {
            // each peptide has a number of comparison results, one for each protein state
            // we need to find all the ones relevant in the current protein state and take care of updating them
            var relevantEntries = result.ComparisonResultsMap[peptide.Id].Where(item =>
                (item.ProteinState1.Name == proteinState.Name || item.ProteinState2.Name == proteinState.Name) && item.Labeling.Name == labeling.Name);
            // The Where query is lazy and is evaluated here; Calculate changes only statistic
            // fields, never the names the filter reads.
            foreach (var twoStateResult in relevantEntries)
            {
                this.Calculate(result, twoStateResult);
            }
        }

        #region Starter
        /// <summary>
        /// Calculate the T-test, mean of differences, and p value for two arrays of values (<paramref name="x"/>, <paramref name="y"/>).
        /// The calculated T value and p value are returned as a TTestResult.
        /// </summary>
        /// <param name="x">An array of values to compare with <paramref name="y"/>.</param>
        /// <param name="y">An array of values to compare with <paramref name="x"/>.</param>
        /// <returns></returns>
        public TTestResult Calculate(double[] x, double[] y)
        {
            // Only nonconvergence is caught, under both casings of the exception name from the two
            // imported numerics libraries, and it becomes a null result. Any other exception from
            // the test propagates to the caller.
            try
            {
                var sample1 = new Sample(x);
                var sample2 = new Sample(y);
                var r = Sample.StudentTTest(sample1, sample2);
                // The two-sided p is twice the tail area beyond the statistic on its own side. For
                // example, a statistic of -2.1 with left tail 0.03 gives 0.06, and a statistic of
                // 1.5 with right tail 0.08 gives 0.16.
                double probability;
                // essentially, we just want the bigger p-value, but Meta only lets us access
                // both left and right probabilities, so we just need to be careful to face the right direction
                if (r.Statistic < 0)
                    probability = 2 * r.LeftProbability;
                else
                    probability = 2 * r.RightProbability;

                // Only magnitudes are stored, so the direction of the difference must be read from
                // the two means. Degrees of freedom are n1 + n2 - 2, so 4 and 5 values give 7.
                return new TTestResult(x.Average(), y.Average(), x.StdDev(), y.StdDev(), Math.Abs(r.Statistic), Math.Abs(probability), x.Length + y.Length - 2,
                    x.Length, y.Length);
            }
            catch (NonconvergenceException)
            {
                return null;
            }
            catch (NonConvergenceException)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// When the result holds no deuteration results at all, the comparison is left untouched
        /// and keeps its NaN/zero defaults from Execute or values from an earlier calculation.
        /// Otherwise the three passes run; each reads only DeuterationResultsMap and writes its own
        /// set of fields, so their order does not change the values.
        /// </summary>
        public void Calculate(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            if (result.DeuterationResultsMap.Count == 0) return;
            this.CalculateClassic(result, twoStateResult);

            // Non-MS2 experiments skip the rescued pass, and the rescued fields keep whatever they
            // held.
            if (result.Experiment.IsMS2)
                this.CalculateRescued(result, twoStateResult);

            this.CalculateFinal(result, twoStateResult);
        }

        /// <summary>
        /// Pools every valid result for the peptide under each state and labeling, matched by name.
        /// Counts and the raw delta use FittedDeuteration, while the corrected delta and the t-test
        /// use CorrectedPercentFittedDeuteration.
        /// </summary>
        private void CalculateClassic(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            // These queries are lazy, and each is enumerated twice below, once per value being
            // pooled.
            var deuterationResults1 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState1.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var deuterationResults2 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(
                    item => item.ProteinState.Name == twoStateResult.ProteinState2.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var sample1 = new Sample(deuterationResults1.SelectMany(item => item.ValidResults).Select(item => item.FittedDeuteration));
            var sample2 = new Sample(deuterationResults2.SelectMany(item => item.ValidResults).Select(item => item.FittedDeuteration));
            // Counts are written before any check, so they are set even when the test is skipped.
            twoStateResult.N1 = sample1.Count;
            twoStateResult.N2 = sample2.Count;

            // The difference is state 1 minus state 2: means of 5.2 and 4.0 give 1.2, the reversed
            // pair gives -1.2, and a state compared with itself gives 0. It is NaN when either
            // side has no values.
            twoStateResult.DeltaDeuteration = (sample1.Any() && sample2.Any()) ? sample1.Average() - sample2.Average() : double.NaN;

            var sampleCorrected1 = new Sample(deuterationResults1.SelectMany(item => item.ValidResults).Select(item => item.CorrectedPercentFittedDeuteration));
            var sampleCorrected2 = new Sample(deuterationResults2.SelectMany(item => item.ValidResults).Select(item => item.CorrectedPercentFittedDeuteration));
            twoStateResult.DeltaCorrectedPercentDeuteration = (sampleCorrected1.Any() && sampleCorrected2.Any())
                ? sampleCorrected1.Average() - sampleCorrected2.Average()
                : double.NaN;

            // The t-test needs at least two points on each side; with fewer, the t, df and p
            // fields are reset to NaN/0 while the deltas above are still set.
            if (!(sampleCorrected1.Count > 1 && sampleCorrected2.Count > 1))
            {
                twoStateResult.TTestValue = double.NaN;
                twoStateResult.DegreesOfFreedom = 0;
                twoStateResult.PValue = double.NaN;
                return;
            }
            // If the test fails to converge, t, degrees of freedom and p keep their earlier values
            // (NaN/0 on a fresh comparison), while the counts and deltas above are already
            // updated.
            try
            {
                var r = Sample.StudentTTest(sampleCorrected1, sampleCorrected2);
                double probability;
                // essentially, we just want the bigger p-value, but Meta only lets us access
                // both left and right probabilities, so we just need to be careful to face the right direction
                if (r.Statistic < 0)
                    probability = 2 * r.LeftProbability;
                else
                    probability = 2 * r.RightProbability;

                // Magnitude only; the direction is carried by the sign of
                // DeltaCorrectedPercentDeuteration.
                twoStateResult.TTestValue = Math.Abs(r.Statistic);
                // Pooled degrees of freedom: 3 and 4 corrected values give 3 + 4 - 2 = 5.
                twoStateResult.DegreesOfFreedom = sampleCorrected1.Count + sampleCorrected2.Count - 2;
                twoStateResult.PValue = Math.Abs(probability);
            }
            catch (NonconvergenceException)
            {
                return;
            }
        }

        /// <summary>
        /// Mirrors the classic pass over ValidRescuedResults and the rescued deuteration values,
        /// writing only the Rescued fields.
        /// </summary>
        private void CalculateRescued(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            // Repeats the caller's MS2 check, so the method does nothing for other experiments
            // however it is reached.
            if (!result.Experiment.IsMS2) return;
            var deuterationResults1 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState1.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var deuterationResults2 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(
                    item => item.ProteinState.Name == twoStateResult.ProteinState2.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var sample1 = new Sample(deuterationResults1.SelectMany(item => item.ValidRescuedResults).Select(item => item.RescuedFittedDeuteration));
            var sample2 = new Sample(deuterationResults2.SelectMany(item => item.ValidRescuedResults).Select(item => item.RescuedFittedDeuteration));
            twoStateResult.N1Rescued = sample1.Count;
            twoStateResult.N2Rescued = sample2.Count;

            twoStateResult.DeltaRescuedDeuteration = (sample1.Any() && sample2.Any()) ? sample1.Average() - sample2.Average() : double.NaN;

            var sampleCorrected1 = new Sample(deuterationResults1.SelectMany(item => item.ValidRescuedResults).Select(item => item.CorrectedPercentRescuedFittedDeuteration));
            var sampleCorrected2 = new Sample(deuterationResults2.SelectMany(item => item.ValidRescuedResults).Select(item => item.CorrectedPercentRescuedFittedDeuteration));
            twoStateResult.DeltaCorrectedPercentRescuedDeuteration = (sampleCorrected1.Any() && sampleCorrected2.Any())
                ? sampleCorrected1.Average() - sampleCorrected2.Average()
                : double.NaN;

            // The same two-per-side minimum as the classic pass, applied to the rescued corrected
            // values.
            if (!(sampleCorrected1.Count > 1 && sampleCorrected2.Count > 1))
            {
                twoStateResult.TTestValueRescued = double.NaN;
                twoStateResult.DegreesOfFreedomRescued = 0;
                twoStateResult.PValueRescued = double.NaN;
                return;
            }
            // Only NonconvergenceException is caught here; when it is thrown, the rescued t,
            // degrees of freedom and p keep their previous values.
            try
            {
                var r = Sample.StudentTTest(sampleCorrected1, sampleCorrected2);
                double probability;
                // essentially, we just want the bigger p-value, but Meta only lets us access
                // both left and right probabilities, so we just need to be careful to face the right direction
                if (r.Statistic < 0)
                    probability = 2 * r.LeftProbability;
                else
                    probability = 2 * r.RightProbability;

                twoStateResult.TTestValueRescued = Math.Abs(r.Statistic);
                twoStateResult.DegreesOfFreedomRescued = sampleCorrected1.Count + sampleCorrected2.Count - 2;
                twoStateResult.PValueRescued = Math.Abs(probability);
            }
            catch (NonconvergenceException)
            {
                return;
            }
        }

        /// <summary>
        /// Runs for every experiment type and mirrors the classic pass over ValidFinalResults and
        /// the final deuteration values, writing only the Final fields.
        /// </summary>
        private void CalculateFinal(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            var deuterationResults1 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState1.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var deuterationResults2 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(
                    item => item.ProteinState.Name == twoStateResult.ProteinState2.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var sample1 = new Sample(deuterationResults1.SelectMany(item => item.ValidFinalResults).Select(item => item.FinalFittedDeuteration));
            var sample2 = new Sample(deuterationResults2.SelectMany(item => item.ValidFinalResults).Select(item => item.FinalFittedDeuteration));
            twoStateResult.N1Final = sample1.Count;
            twoStateResult.N2Final = sample2.Count;

            twoStateResult.DeltaFinalDeuteration = (sample1.Any() && sample2.Any()) ? sample1.Average() - sample2.Average() : double.NaN;

            var sampleCorrected1 = new Sample(deuterationResults1.SelectMany(item => item.ValidFinalResults).Select(item => item.CorrectedPercentFinalFittedDeuteration));
            var sampleCorrected2 = new Sample(deuterationResults2.SelectMany(item => item.ValidFinalResults).Select(item => item.CorrectedPercentFinalFittedDeuteration));
            twoStateResult.DeltaCorrectedPercentFinalDeuteration = (sampleCorrected1.Any() && sampleCorrected2.Any())
                ? sampleCorrected1.Average() - sampleCorrected2.Average()
                : double.NaN;

            // With one or zero final corrected values on either side, the final t, degrees of
            // freedom and p are reset, while the final deltas stay as computed.
            if (!(sampleCorrected1.Count > 1 && sampleCorrected2.Count > 1))
            {
                twoStateResult.TTestValueFinal = double.NaN;
                twoStateResult.DegreesOfFreedomFinal = 0;
                twoStateResult.PValueFinal = double.NaN;
                return;
            }
            try
            {
                var r = Sample.StudentTTest(sampleCorrected1, sampleCorrected2);
                double probability;
                // essentially, we just want the bigger p-value, but Meta only lets us access
                // both left and right probabilities, so we just need to be careful to face the right direction
                if (r.Statistic < 0)
                    probability = 2 * r.LeftProbability;
                else
                    probability = 2 * r.RightProbability;

                twoStateResult.TTestValueFinal = Math.Abs(r.Statistic);
                twoStateResult.DegreesOfFreedomFinal = sampleCorrected1.Count + sampleCorrected2.Count - 2;
                twoStateResult.PValueFinal = Math.Abs(probability);
            }
            catch (NonconvergenceException)
            {
                return;
            }
        }

    }
}
