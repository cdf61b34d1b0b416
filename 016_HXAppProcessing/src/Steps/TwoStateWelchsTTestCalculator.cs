/*
 * For every ordered pair of protein states, every labeling and every peptide, compares the two
 * states' fitted deuteration with a Welch's t-test and stores counts, mean differences, t, degrees
 * of freedom and p on a comparison record. Execute builds a fresh list of records prefilled with
 * NaN/0, fills each through Calculate, then calls BuildFastQueryDataStructures on the result.
 * UpdateSinglePeptide recomputes records already reachable through ComparisonResultsMap, so it
 * relies on an earlier Execute. Calculate fills up to three independent groups of fields: classic
 * from ValidResults, rescued from ValidRescuedResults for MS2 experiments only, and final from
 * ValidFinalResults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using HXApp.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// NonShared creation policy makes MEF build a separate instance for each import rather than
    /// sharing one.
    /// </summary>
    [Export]
    [Export(typeof(ITTestCalculator))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class TwoStateWelchsTTestCalculator : ProcessingStepBase, ITTestCalculator
    {
        private readonly OutputEvent _output;

        [ImportingConstructor]
        public TwoStateWelchsTTestCalculator(IEventAggregator eventAggregator)
        {
            _output = eventAggregator.GetEvent<OutputEvent>();
            Name = "Two State Welch's T-test Calculator";
        }

        public void Execute(Experiment experiment, Result result)
        {

            // The cross product includes self-pairs and both orders, so states A, B and C give
            // nine combinations: (A,A), (A,B), (B,A) and so on, each producing its own records.
            var proteinStateCombinations = experiment.ProteinStates.SelectMany(x => experiment.ProteinStates, (state1, state2) => new Tuple<ProteinState, ProteinState>(state1, state2));

            // Assigning a new list discards comparisons from any earlier run rather than appending
            // to them.
            result.ComparisonResults = new List<TwoStateDeuterationComparisonResult>();
            foreach (var combination in proteinStateCombinations)
            {
                foreach (var labeling in experiment.Labeling)
                {
                    foreach (var peptide in experiment.Peptides.PeptideCollection)
                    {
                        // The NaN/0 defaults are what remain when a group is never computed, such
                        // as the rescued fields of a non-MS2 experiment or every field when there
                        // are no deuteration results.
                        var twoStateDeuterationComparisonResult = new TwoStateDeuterationComparisonResult(peptide, combination.Item1, combination.Item2, labeling)
                        {
                            TTestValue = double.NaN,
                            DegreesOfFreedom = 0,
                            PValue = double.NaN,
                            DeltaDeuteration = double.NaN,
                            DeltaCorrectedPercentDeuteration = double.NaN,
                            N1 = 0,
                            N2 = 0,
                            TTestValueRescued = double.NaN,
                            DegreesOfFreedomRescued = 0,
                            PValueRescued = double.NaN,
                            DeltaRescuedDeuteration = double.NaN,
                            DeltaCorrectedPercentRescuedDeuteration = double.NaN,
                            N1Rescued = 0,
                            N2Rescued = 0,
                            TTestValueFinal = double.NaN,
                            DegreesOfFreedomFinal = 0,
                            PValueFinal = double.NaN,
                            DeltaFinalDeuteration = double.NaN,
                            DeltaCorrectedPercentFinalDeuteration = double.NaN,
                            N1Final = 0,
                            N2Final = 0
                        };

                        // Each record is filled before it is added, so the list only ever holds
                        // computed records.
                        Calculate(result, twoStateDeuterationComparisonResult);

                        result.ComparisonResults.Add(twoStateDeuterationComparisonResult);
                    }
                }
            }

            // Runs once, after every record has been added to ComparisonResults.
            result.BuildFastQueryDataStructures();
        }

        public void UpdateSinglePeptide(Experiment experiment, Result result, Peptide peptide, ProteinState proteinState, Labeling labeling)
        {
            // A record matches when the given state sits on either side, with states and labeling
            // compared by Name. Changing state A therefore recomputes (A,B), (B,A) and (A,A) for
            // that peptide and labeling.
            foreach (var comparisonResult in result.ComparisonResultsMap[peptide.Id].Where(item => (item.ProteinState1.Name == proteinState.Name || item.ProteinState2.Name == proteinState.Name) && item.Labeling.Name == labeling.Name))
            {
                Calculate(result, comparisonResult);
            }
        }

        public void Calculate(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            // An empty map leaves the record at its current values. A non-empty map without this
            // peptide's Id still reaches the indexer in the helpers below.
            if (result.DeuterationResultsMap.Count == 0)
                return;

            CalculateClassic(result, twoStateResult);

            // Rescued values are computed only for MS2 experiments. Otherwise the rescued fields
            // keep whatever they held before.
            if (result.Experiment.IsMS2)
            {
                CalculateRescued(result, twoStateResult);
            }

            CalculateFinal(result, twoStateResult);
        }

        /// <summary>
        /// Runs the same Welch's test used by the helpers, on arrays supplied directly by the
        /// caller.
        /// </summary>
        public TTestResult Calculate(double[] x, double[] y)
        {
            return MathUtility.TTestWelchs(x, y);
        }

        private void CalculateClassic(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            // dr1 and dr2 are deferred LINQ queries, so each SelectMany below re-runs the filter
            // over the peptide's deuteration results. Both filter on the record's labeling and
            // differ only in the protein state.
            var dr1 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState1.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var dr2 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState2.Name && item.Labeling.Name == twoStateResult.Labeling.Name);

            // The absolute fitted deuteration values give the counts and the plain mean
            // difference. For example, state 1 values 4.0 and 5.0 (mean 4.5) and state 2 value 3.0
            // give N1 = 2, N2 = 1 and a delta of 1.5. The delta is NaN if either side is empty.
            var v1d = dr1.SelectMany(item => item.ValidResults).Select(item => item.FittedDeuteration).ToArray();
            var v2d = dr2.SelectMany(item => item.ValidResults).Select(item => item.FittedDeuteration).ToArray();
            twoStateResult.N1 = v1d.Length;
            twoStateResult.N2 = v2d.Length;
            twoStateResult.DeltaDeuteration = v1d.Any() && v2d.Any() ? v1d.Average() - v2d.Average() : double.NaN;

            // The t-test runs on the corrected percent values rather than the absolute ones. Both
            // arrays come from the same ValidResults, so their lengths equal N1 and N2.
            var v1 = dr1.SelectMany(item => item.ValidResults).Select(item => item.CorrectedPercentFittedDeuteration).ToArray();
            var v2 = dr2.SelectMany(item => item.ValidResults).Select(item => item.CorrectedPercentFittedDeuteration).ToArray();
            twoStateResult.DeltaCorrectedPercentDeuteration = v1.Any() && v2.Any() ? v1.Average() - v2.Average() : double.NaN;
            // Welch's test needs at least two values per side to estimate a variance; with fewer,
            // the t, degrees-of-freedom and p fields are reset to NaN/0 while the counts
            // and deltas above are still updated.
            if (v1.Length <= 1 || v2.Length <= 1)
            {
                twoStateResult.TTestValue = double.NaN;
                twoStateResult.DegreesOfFreedom = 0;
                twoStateResult.PValue = double.NaN;
                return;
            }
            var tResult = MathUtility.TTestWelchs(v1, v2);
            twoStateResult.TTestValue = tResult.T;
            // The cast truncates a fractional Welch degrees of freedom, so 7.8 is stored as 7. T
            // and P are stored exactly as MathUtility returns them.
            twoStateResult.DegreesOfFreedom = (int)tResult.DF;
            twoStateResult.PValue = tResult.P;
        }

        private void CalculateRescued(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            // A direct call on a non-MS2 experiment therefore changes nothing.
            if (!result.Experiment.IsMS2) return;

            var dr1 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState1.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var dr2 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState2.Name && item.Labeling.Name == twoStateResult.Labeling.Name);

            // This mirrors the classic calculation, using ValidRescuedResults and the rescued
            // deuteration properties. The delta is NaN when either state has no rescued values.
            var v1d = dr1.SelectMany(item => item.ValidRescuedResults).Select(item => item.RescuedFittedDeuteration).ToArray();
            var v2d = dr2.SelectMany(item => item.ValidRescuedResults).Select(item => item.RescuedFittedDeuteration).ToArray();
            twoStateResult.N1Rescued = v1d.Length;
            twoStateResult.N2Rescued = v2d.Length;
            twoStateResult.DeltaRescuedDeuteration = v1d.Any() && v2d.Any() ? v1d.Average() - v2d.Average() : double.NaN;

            var v1 = dr1.SelectMany(item => item.ValidRescuedResults).Select(item => item.CorrectedPercentRescuedFittedDeuteration).ToArray();
            var v2 = dr2.SelectMany(item => item.ValidRescuedResults).Select(item => item.CorrectedPercentRescuedFittedDeuteration).ToArray();
            twoStateResult.DeltaCorrectedPercentRescuedDeuteration = v1.Any() && v2.Any() ? v1.Average() - v2.Average() : double.NaN;
            // At least two rescued values per state are needed. Otherwise only the rescued t,
            // degrees of freedom and p are reset, while N1Rescued, N2Rescued and the deltas keep
            // the values just computed.
            if (v1.Length <= 1 || v2.Length <= 1)
            {
                twoStateResult.TTestValueRescued = double.NaN;
                twoStateResult.DegreesOfFreedomRescued = 0;
                twoStateResult.PValueRescued = double.NaN;
                return;
            }
            var tResult = MathUtility.TTestWelchs(v1, v2);
            twoStateResult.TTestValueRescued = tResult.T;
            twoStateResult.DegreesOfFreedomRescued = (int)tResult.DF;
            twoStateResult.PValueRescued = tResult.P;
        }

        /// <summary>
        /// The final group is computed for every experiment, whether or not it is MS2.
        /// </summary>
        private void CalculateFinal(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            var dr1 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState1.Name && item.Labeling.Name == twoStateResult.Labeling.Name);
            var dr2 = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.ProteinState.Name == twoStateResult.ProteinState2.Name && item.Labeling.Name == twoStateResult.Labeling.Name);

            // The final fields come from ValidFinalResults and are filled the same way as the
            // classic and rescued groups.
            var v1d = dr1.SelectMany(item => item.ValidFinalResults).Select(item => item.FinalFittedDeuteration).ToArray();
            var v2d = dr2.SelectMany(item => item.ValidFinalResults).Select(item => item.FinalFittedDeuteration).ToArray();
            twoStateResult.N1Final = v1d.Length;
            twoStateResult.N2Final = v2d.Length;
            twoStateResult.DeltaFinalDeuteration = v1d.Any() && v2d.Any() ? v1d.Average() - v2d.Average() : double.NaN;

            var v1 = dr1.SelectMany(item => item.ValidFinalResults).Select(item => item.CorrectedPercentFinalFittedDeuteration).ToArray();
            var v2 = dr2.SelectMany(item => item.ValidFinalResults).Select(item => item.CorrectedPercentFinalFittedDeuteration).ToArray();
            twoStateResult.DeltaCorrectedPercentFinalDeuteration = v1.Any() && v2.Any() ? v1.Average() - v2.Average() : double.NaN;
            // The rescued rule applies here too: fewer than two final values on either side resets
            // only the final t, degrees of freedom and p.
            if (v1.Length <= 1 || v2.Length <= 1)
            {
                twoStateResult.TTestValueFinal = double.NaN;
                twoStateResult.DegreesOfFreedomFinal = 0;
                twoStateResult.PValueFinal = double.NaN;
                return;
            }
            var tResult = MathUtility.TTestWelchs(v1, v2);
            twoStateResult.TTestValueFinal = tResult.T;
            twoStateResult.DegreesOfFreedomFinal = (int)tResult.DF;
            twoStateResult.PValueFinal = tResult.P;
        }
    }
}
