using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.EntrapmentAndTruth;
using CrossLink.Processing.Steps.Scoring;
using ObriRia.Core.Domain;
using Xunit;

namespace SelvaTor.Tests.CrossLink
{
    public class CrossLinkFdrTests
    {
        private static readonly Protein TargetA = new Protein { Id = 1, Name = "A", Sequence = "LVNEVTEFAKTR" };
        private static readonly Protein TargetB = new Protein { Id = 2, Name = "B", Sequence = "SLHTLFGDKLR" };
        private static readonly Protein DecoyB = new Protein { Id = -2, Name = "DECOY_B", Sequence = "QKLDGFLTHLK", IsDecoy = true };

        private static RunResult Match(Protein beta, double score)
        {
            var alpha = new Peptide { Protein = TargetA, Sequence = TargetA.Sequence, AminoAcidStart = 1, AminoAcidStop = 12 };
            var b = new Peptide { Protein = beta, Sequence = beta.Sequence, AminoAcidStart = 1, AminoAcidStop = 11 };
            var xl = new CrossLinkPeptide(alpha, b, CrossLinkSearchFixture.Dss(), CrossLinkSearchFixture.Dss().BoundMasses[0], 3, CrossLinkType.CrossLinked);
            return new RunResult(null, xl) { Score = score, DecisionStatus = RunResultDecisionStatus.Accepted };
        }

        /// <summary>
        /// Target-decoy matches estimate the error: targets above every decoy keep q 0 and stay
        /// accepted, a target under most decoys gets a high q and is rejected at 5 % FDR.
        /// </summary>
        [Fact]
        public void CrimpFDR_GivesQValuesFromDecoysAndRejectsAboveTheRate()
        {
            var targets = new[] { 30.0, 28, 26, 24, 22, 20, 18, 16, 14, 2 }.Select(s => Match(TargetB, s)).ToList();
            var decoys = new[] { 12.0, 10, 8, 6, 4, 3 }.Select(s => Match(DecoyB, s)).ToList();
            var all = targets.Concat(decoys).ToList();
            var fdr = new CrimpFDR { FalseDiscoveryRate = 0.05 };

            fdr.AddQValues(new BackgroundWorker(), all);
            fdr.Reduce(new BackgroundWorker(), all);

            Assert.All(targets.Take(9), rr => Assert.Equal(0, rr.Q, 6));
            Assert.All(targets.Take(9), rr => Assert.True(rr.IsValid));
            Assert.True(targets.Last().Q >= 0.05);
            Assert.False(targets.Last().IsValid);
        }

        /// <summary>
        /// Local q-values run with the default parallel options when none are given: the top
        /// target, above every decoy, gets q 0 and the first decoy one per three targets.
        /// </summary>
        [Fact]
        public void CrimpFDR_LocalQValuesWithoutParallelOptions()
        {
            var q = new CrimpFDR().LocalQValues(new BackgroundWorker(), new[] { 9.0, 8, 7, 3, 2 }, s => s, s => s < 5);

            Assert.Equal(0, q[0], 6);
            Assert.Equal(1.0 / 3, q[3], 6);
        }

        /// <summary>
        /// Without decoy scores the alpha and beta scores are left as they are, not divided by the
        /// root of a zero decoy mean.
        /// </summary>
        [Fact]
        public void DimericScoreCorrection_WithoutDecoys_LeavesTheScores()
        {
            var scores = new List<double[]> { new[] { 12.0, 9 }, new[] { 7.0, 4 } };

            scores.CorrectForCategorySpecificDimericError(s => 1, s => false, s => false, s => s[0], s => s[1], (s, v) => s[0] = v, (s, v) => s[1] = v);

            Assert.Equal(new[] { 12.0, 9 }, scores[0]);
            Assert.Equal(new[] { 7.0, 4 }, scores[1]);
        }

        /// <summary>
        /// Loaded with the linker and digestion, linkable peptides of two FREE rows make no true
        /// cross-link, while two of one group do.
        /// </summary>
        [Fact]
        public void GroundTruth_FreeRowsMakeNoTruePair()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "Sequence,Group\nLVNEVTEKPFAR,FREE\nSLHTLFGDKPLR,FREE\nWYEDKPHR,G1\nAGGKPQNPYEAGR,G1\n");
            var gt = new PeptideSequenceGroundTruthChecker { GroundTruthPath = path };
            gt.Load(CrossLinkSearchFixture.Dss(), new NaiveTrypsinDigestion());
            File.Delete(path);
            var cas9 = new Protein { Id = 1, Name = "Cas9", Sequence = "LVNEVTEKPFARSLHTLFGDKPLRWYEDKPHRAGGKPQNPYEAGR" };
            CrossLinkPeptide Pair(string a, string b) => new CrossLinkPeptide(
                new Peptide { Protein = cas9, Sequence = a, AminoAcidStart = cas9.Sequence.IndexOf(a) + 1, AminoAcidStop = cas9.Sequence.IndexOf(a) + a.Length },
                new Peptide { Protein = cas9, Sequence = b, AminoAcidStart = cas9.Sequence.IndexOf(b) + 1, AminoAcidStop = cas9.Sequence.IndexOf(b) + b.Length },
                CrossLinkSearchFixture.Dss(), CrossLinkSearchFixture.Dss().BoundMasses[0], 3, CrossLinkType.CrossLinked);

            Assert.False(gt.IsTrue(Pair("LVNEVTEKPFAR", "SLHTLFGDKPLR")));
            Assert.True(gt.IsTrue(Pair("WYEDKPHR", "AGGKPQNPYEAGR")));
        }
    }
}
