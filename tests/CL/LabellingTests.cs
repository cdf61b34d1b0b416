using System;
using CLApp.Core.Domain;
using CLApp.Core.Utility;
using CLApp.Processing.Utility;
using ObriRia.Core.Domain;
using Xunit;

namespace SelvaTor.Tests.CL
{
    public class LabellingTests
    {
        private static readonly Reagent Serine = new Reagent("DEPC") { BindingSites = "S", Composition = "C3H4O2" };

        private static RunResult NewRunResult(string sequence)
        {
            var experiment = new Experiment("e", null, null);
            var run = new Run("r.mzML", "r.mzML", new ProteinStateReagentPair(new ProteinState("Apo"), Serine), experiment, null);
            return new RunResult(run, new CLPeptide { Sequence = sequence, Charge = 2, Protein = new Protein("P", sequence) });
        }

        /// <summary>
        /// Peptide labelling counts each label of a state: (30 + 2 * 5) / (40 + 60).
        /// </summary>
        [Fact]
        public void PeptideLabelling_WeighsTheXicAreasByTheirNumberOfLabels()
        {
            var runResult = NewRunResult("SAGFK");
            runResult.States[0].XicArea = 60;
            runResult.States[1].XicArea = 30;
            runResult.States[2].XicArea = 5;

            Assert.Equal(0.4, LabellingHelper.GetPeptideLabelling(runResult), 10);
        }

        /// <summary>
        /// The average of forward and backward residue labelling; with real ratios only, a side
        /// counts where its own and its neighbour's ratio (towards the start of its series) are
        /// real.
        /// </summary>
        [Fact]
        public void AverageLabelling_WithRealRatiosOnly_UsesRealNeighbouringRatios()
        {
            var runResult = NewRunResult("SAG");
            runResult.ForwardResidueLabelling = new[] { 0.2, 0.4, 0.6 };
            runResult.ForwardIsRealRatios = new[] { true, false, true };
            runResult.BackwardResidueLabelling = new[] { 0.4, 0.2, 0.0 };
            runResult.BackwardIsRealRatios = new[] { true, true, false };

            Assert.Equal(new[] { 0.3, 0.3, 0.3 }, LabellingHelper.GetAverageLabelling(runResult), new ToleranceComparer());
            Assert.Equal(new[] { 0.3, double.NaN, double.NaN }, LabellingHelper.GetAverageLabelling(runResult, true), new ToleranceComparer());
        }

        /// <summary>
        /// A ratio below an earlier one is interpolated like a missing one; the differences of the
        /// ratios spread the peptide labelling over the residues.
        /// </summary>
        [Fact]
        public void JumperRatios_AreMadeNonDecreasingAndTurnedIntoResidueLabelling()
        {
            var interpolated = FragmentLabellingHelper.InterpolateMissingJumperRatios(new[] { 0.2, double.NaN, 0.1, 0.6, 1.0 });

            Assert.Equal(new[] { 0.2, 0.2 + 0.4 / 3, 0.2 + 0.8 / 3, 0.6, 1.0 }, interpolated.Item1, new ToleranceComparer());
            Assert.Equal(new[] { false, true, true, false, false }, interpolated.Item2);
            Assert.Equal(new[] { 0.1, 0.2, 0.2 }, FragmentLabellingHelper.CalculateJumperLabelling(new[] { 0.25, 0.75, 1.25 }, 0.4), new ToleranceComparer());
        }

        /// <summary>
        /// Labelling of residues the reagent cannot bind moves to the bindable residue before
        /// them, also when that is the first residue; before any bindable residue it is dropped.
        /// </summary>
        [Fact]
        public void SpecialRules_MoveLabellingToThePrecedingBindableResidue()
        {
            Assert.Equal(new[] { 1.0, 0, 0, 0 }, FragmentLabellingHelper.ApplySpecialLabellingRules(new[] { 0.1, 0.2, 0.3, 0.4 }, "SAGF", Serine), new ToleranceComparer());
            Assert.Equal(new[] { 0, 0.5, 0 }, FragmentLabellingHelper.ApplySpecialLabellingRules(new[] { 0.1, 0.2, 0.3 }, "ASG", Serine), new ToleranceComparer());
        }

        /// <summary>
        /// With no known values on either side the gap spans the whole peptide, the last residue
        /// included, and the labelling is spread over all its bindable residues.
        /// </summary>
        [Fact]
        public void FilledInLabelling_WithoutBackwardValues_ReachesTheLastResidue()
        {
            var filled = FragmentLabellingHelper.ApplyFilledInLabelling(Serine, "SAS", 0.6,
                new[] { double.NaN, double.NaN, double.NaN }, new[] { double.NaN, double.NaN, double.NaN });

            Assert.Equal(new[] { 0.3, 0, 0.3 }, filled.Item1, new ToleranceComparer());
            Assert.Equal(new[] { 0.3, 0, 0.3 }, filled.Item2, new ToleranceComparer());
        }

        /// <summary>
        /// A header naming the attribute (alphanumerics and dashes, first letter lower case), then
        /// one tab-led line per residue with its chain and value rounded to 5 places.
        /// </summary>
        [Fact]
        public void ChimeraExport_WritesAResidueAttributeFile()
        {
            var text = ChimeraHelper.GetChimeraExportText("P1_DEPC Apo", new[] { Tuple.Create(42, "A", 0.1234567), Tuple.Create(7, "", 0.5) });

            Assert.Equal(string.Join(Environment.NewLine, "attribute: p1DEPCApo", "match mode: 1-to-1", "recipient: residues",
                "\t:42.A\t" + 0.12346, "\t:7\t" + 0.5, "", ""), text);
        }

        private class ToleranceComparer : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => double.IsNaN(x) ? double.IsNaN(y) : Math.Abs(x - y) < 1e-9;

            public int GetHashCode(double obj) => 0;
        }
    }
}
