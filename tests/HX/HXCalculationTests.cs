/*
 * Tests HX calculations on one fixed peptide. The double binomial fit must separate a mixed
 * isotope pattern, and the Student and Welch t-test calculators are checked on plain arrays and on
 * replicate deuterations. The deuterated profile finder must drop lone peaks at either end of the
 * predicted m/z list. Each test builds its own data, so no state is shared between them.
 */
using System;
using System.Linq;
using HXApp.Core.Domain;
using HXApp.Core.Utility;
using HXApp.Processing.Steps;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Processing.Steps;
using Xunit;

namespace SelvaTor.Tests.HX
{
    public class HXCalculationTests
    {
        /// <summary>
        /// Mass and isotopic profile are derived from the sequence, so they are set after it.
        /// </summary>
        private static Peptide MakePeptide()
        {
            var peptide = new Peptide { Id = 1, Sequence = "GAGSLLVKEAG", Charge = 2, RetentionTime = 10.0 };
            peptide.MonoIsotopicMass = peptide.GetMonoIsotopicMass();
            peptide.TheoreticalIsotopicProfile = peptide.GetIsotopicProfile();
            return peptide;
        }

        /// <summary>
        /// An EX1 profile: half the molecules took up 20 % and half 70 % of the exchangeable sites.
        /// </summary>
        [Fact]
        public void DoubleBinomialFitSeparatesTwoExchangePopulations()
        {
            var peptide = MakePeptide();
            var natural = peptide.TheoreticalIsotopicProfile.Peaks.Select(p => (p.MZ, p.Intensity)).ToList();
            var exchangers = DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(peptide.Sequence, false);
            // Sums equally weighted 20 % and 70 % deuterated patterns. Peaks with the same rounded
            // key merge into one peak with intensity-weighted m/z and summed intensity.
            var mixed = SyntheticHXData.DeuteratedPattern(natural, peptide.Charge, exchangers, 0.2).Concat(SyntheticHXData.DeuteratedPattern(natural, peptide.Charge, exchangers, 0.7))
                .GroupBy(p => Math.Round((p.Mz - peptide.MonoIsotopicMass) * peptide.Charge))
                .OrderBy(g => g.Key)
                .Select(g => new MSPeak(g.Sum(p => p.Mz * p.Intensity) / g.Sum(p => p.Intensity), g.Sum(p => p.Intensity)))
                .ToList();

            // The two populations may come back in either order, so Min and Max are checked. A
            // ratio near 0.5 matches the equal weights.
            var (low, high, ratio) = DeuteriumCalculationUtility.PerformDoubleBinomial(peptide, mixed, false);

            Assert.InRange(Math.Min(low, high), 0.15, 0.25);
            Assert.InRange(Math.Max(low, high), 0.65, 0.75);
            Assert.InRange(ratio, 0.4, 0.6);
        }

        /// <summary>
        /// x = 1..5 and y = 3..7: t = 2 with 8 degrees of freedom, two-sided p = 0.0805.
        /// </summary>
        [Fact]
        public void TTestCalculatorsGiveTheTwoSidedStudentTest()
        {
            var events = new EventAggregator();
            foreach (ITTestCalculator calculator in new ITTestCalculator[] { new TwoStateStudentsTTestCalculator(events), new TwoStateWelchsTTestCalculator(events) })
            {
                // Means are 3 and 5 and both variances are 2.5, so the standard error is
                // sqrt(2.5/5 + 2.5/5) = 1 and t = -2. Equal sizes and variances also make Welch's
                // degrees of freedom 8.
                var test = calculator.Calculate(new double[] { 1, 2, 3, 4, 5 }, new double[] { 3, 4, 5, 6, 7 });

                Assert.Equal(2.0, Math.Abs(test.T), 6);
                Assert.Equal(8.0, test.DF, 6);
                Assert.Equal(0.0805, test.P, 4);
                Assert.Equal(-2.0, test.Difference, 6);
            }
        }

        /// <summary>
        /// Two replicates a side give a t-test; once one replicate is left out, one value remains
        /// on that side and no t, degrees of freedom or p can be told.
        /// </summary>
        [Fact]
        public void TTestCalculatorsClearTheTestWhenOneSideKeepsASingleValue()
        {
            var peptide = MakePeptide();
            var labeling = new Labeling(1.0, 90.0);
            var result = new Result("result", new Experiment { Name = "exp" });
            foreach (var state in new[] { new ProteinState("apo"), new ProteinState("holo") })
            {
                // Apo replicates are 2.0 and 2.5 and holo replicates 4.0 and 4.5, each in a run of
                // its own state.
                var replicates = new[] { 2.0, 2.5 }.Select(d => new RunResult(peptide, new Run("a.mzML", "a.mzML", state, labeling, new Experiment(), null)) { IsUsedInCalculation = true, FittedDeuteration = state.Name == "apo" ? d : d + 2 }).ToList();
                result.RunResults.AddRange(replicates);
                result.DeuterationResults.Add(new DeuterationResult(peptide, state, labeling, replicates));
            }
            var events = new EventAggregator();
            foreach (ITTestCalculator calculator in new ITTestCalculator[] { new TwoStateStudentsTTestCalculator(events), new TwoStateWelchsTTestCalculator(events) })
            {
                // Restored at the start of each pass because the previous calculator's pass left
                // it excluded.
                result.RunResults[0].IsUsedInCalculation = true;
                var comparison = new TwoStateDeuterationComparisonResult(peptide, result.DeuterationResults[0].ProteinState, result.DeuterationResults[1].ProteinState, labeling);
                calculator.Calculate(result, comparison);
                Assert.False(double.IsNaN(comparison.PValue));

                // Excluding the first apo replicate leaves one value on that side.
                result.RunResults[0].IsUsedInCalculation = false;
                calculator.Calculate(result, comparison);

                Assert.Equal(1, comparison.N1);
                Assert.True(double.IsNaN(comparison.TTestValue) && double.IsNaN(comparison.PValue) && comparison.DegreesOfFreedom == 0);
            }
        }

        /// <summary>
        /// A lone observed peak at the first or the last predicted m/z has a neighbour outside the
        /// prediction; it is dropped like any lone peak.
        /// </summary>
        [Fact]
        public void ProfileFinderDropsLonePeaksAtTheEdgesOfThePrediction()
        {
            var peptide = MakePeptide();
            var run = new Run("a.mzML", "a.mzML", new ProteinState("apo"), new Labeling(1.0, 90.0), new Experiment(), null);
            var runResult = new RunResult(peptide, run);
            var predicted = DeuteriumCalculationUtility.GetPredictedDeuteratedMasses(peptide, false, 90.0);
            var last = predicted.Count - 1;
            // With MSAC and RANSAC off, only the lone-peak rule shapes the output.
            var finder = new DeuteratedProfileFinder { ApplyMSAC = false, ApplyRANSAC = false };

            // The peak at predicted[0] has no neighbour at predicted[1], while positions 3 and 4
            // are neighbours of each other.
            var first = finder.Execute(runResult, new[] { new MSPeak(predicted[0], 50, 0, 0, 0), new MSPeak(predicted[3], 100, 0, 0, 0), new MSPeak(predicted[4], 80, 0, 0, 0) }, new AccurateMassSelector());
            var end = finder.Execute(runResult, new[] { new MSPeak(predicted[last - 4], 60, 0, 0, 0), new MSPeak(predicted[last - 3], 80, 0, 0, 0), new MSPeak(predicted[last], 100, 0, 0, 0) }, new AccurateMassSelector());

            // The output is indexed by predicted position. The lone first peak reads 0 and the
            // pair keeps 100 and 80.
            Assert.Equal(new double[] { 0, 100, 80 }, new[] { first[0].Intensity, first[3].Intensity, first[4].Intensity });
            // At the other end, the lone last peak becomes 0 while the pair at last - 4 and last -
            // 3 stays.
            Assert.Equal(new double[] { 60, 80, 0 }, new[] { end[last - 4].Intensity, end[last - 3].Intensity, end[last].Intensity });
        }
    }
}
