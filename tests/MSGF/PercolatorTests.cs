/*
 * Feeds Percolator one synthetic set of 50 target and 50 decoy matches, first as TSV input and
 * then as XML input. Each run is checked for which targets reach q-value 0.01 and for the peptide
 * and protein counts. Every engine call and input serialisation runs through InCommaCulture, so
 * numbers must be written and read invariantly under a comma-decimal culture. Matches is the
 * single data source, and its fixed seed makes both runs see identical scores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MSGFPlus.Processing;
using Percolator.Processing;
using SelvaTor.Core.Domain;
using Xunit;

namespace SelvaTor.Tests.MSGF
{
    public class PercolatorTests
    {
        /// <summary>
        /// Targets 0-29 score well, targets 30-49 score no better than the decoys; the engine runs under
        /// a comma-decimal culture, so numbers must cross to the program and back invariant.
        /// </summary>
        private static IEnumerable<(string Id, bool IsDecoy, double Score, string Sequence, string Protein)> Matches()
        {
            // A fixed seed keeps the scores, and so the expected confident set, the same on every
            // run.
            var random = new Random(7);
            for (var i = 0; i < 100; i++)
            {
                var decoy = i >= 50;
                // Targets 0 to 29 score in [50.5, 55.5), targets 30 to 49 in [20.5, 25.5), and
                // decoys 50 to 99 in [20.5, 30.5). Only the first 30 targets clear every decoy.
                var score = (i < 30 ? 50 : 20) + random.NextDouble() * (i < 50 ? 5 : 10) + 0.5;
                // Sequences repeat every ten indices and proteins every five, so only ten peptides
                // and five target proteins exist. For example, i = 13 yields "PEPTIDEAAAK" on P3,
                // and i = 63 yields the decoy XXX_P3.
                yield return ((decoy ? "dec_" : "trg_") + i, decoy, score, "PEPTIDE" + new string('A', i % 10) + "K", (decoy ? "XXX_P" : "P") + i % 5);
            }
        }

        [Fact]
        public void RescoringTSV_GivesConfidentTargetsLowQValues()
        {
            // The label carries the target or decoy split: +1 for targets, -1 for decoys. Both
            // features are given, but only the score differs between matches.
            var input = new PercolatorTSVInput
            {
                FeatureDescriptions = new List<FeatureDescriptionTSVInput> { new FeatureDescriptionTSVInput("RawScore", 1.0), new FeatureDescriptionTSVInput("Mass") },
                PeptideSpectrumMatches = Matches().Select((m, i) => new PeptideSpectrumMatchTSVInput
                {
                    SpecId = m.Id, Label = m.IsDecoy ? -1 : 1, ScanNumber = i, ExpMass = 1000.5, CalcMass = 1000.5,
                    Features = new List<FeatureInput> { new FeatureInput(m.Score), new FeatureInput(1000.5) },
                    PeptideSequence = "K." + m.Sequence + ".A", ProteinIds = new List<string> { m.Protein }
                }).ToList()
            };

            // DecoyTextTag matches the XXX_ prefix on decoy protein ids, which Fido inference uses
            // to tell decoy proteins apart.
            var output = InCommaCulture(() => new PercolatorEngine { PerformProteinInferenceUsingFido = true, DecoyTextTag = "XXX" }.Execute(input));

            // Ids are "trg_N" or "dec_N"; Substring(4) drops the four-character prefix and leaves
            // the index.
            var confident = output.PeptideSpectrumMatches.Where(p => p.QValue <= 0.01).Select(p => int.Parse(p.Id.Substring(4))).ToList();
            Assert.Equal(50, output.PeptideSpectrumMatches.Count);
            Assert.Equal(Enumerable.Range(0, 30), confident.OrderBy(i => i));
            // FlankC comes from the ".A" suffix written into the TSV peptide string.
            Assert.Equal("A", output.PeptideSpectrumMatches[0].FlankC);
            Assert.Equal(5, output.Proteins.Count);
        }

        [Fact]
        public void RescoringXML_ReadsPsmsPeptidesAndProteins()
        {
            var experiment = new ExperimentXMLInput
            {
                Enzyme = "no_enzyme",
                ProcessInfo = new ProcessInfoXMLInput { CommandLines = new List<string> { string.Empty } },
                FeatureDescriptions = new List<FeatureDescriptionXMLInput> { new FeatureDescriptionXMLInput("LogScore") },
                FragmentSpectrumScans = Matches().Select((m, i) => new FragmentSpectrumScanInput
                {
                    ScanNumber = i,
                    PeptideSpectrumMatches = new List<PeptideSpectrumMatchXMLInput>
                    {
                        new PeptideSpectrumMatchXMLInput
                        {
                            // Decoys are marked by IsDecoy and point to "random_seq_" proteins,
                            // while targets keep their P0 to P4 ids.
                            Id = m.Id, ChargeState = 2, ExperimentalMass = 1000.5, CalculatedMass = 1000.5, IsDecoy = m.IsDecoy, ObservedTime = 1.5,
                            PeptideInput = new PeptideXMLInput { Sequence = m.Sequence },
                            Occurences = new List<OccurenceXMLInput> { new OccurenceXMLInput { FlankN = "K", FlankC = "A", ProteinId = m.IsDecoy ? "random_seq_" + i % 5 : m.Protein } },
                            Features = new List<FeatureXMLInput> { new FeatureXMLInput(m.Score) }
                        }
                    }
                }).ToList()
            };

            var output = InCommaCulture(() => new PercolatorEngine { PerformProteinInferenceUsingFido = true, FidoGridSearchDeph = 2 }
                .Execute(new PercolatorXMLInput { Experiments = new List<ExperimentXMLInput> { experiment } }));

            var confident = output.PeptideSpectrumMatches.Where(p => p.QValue <= 0.01).ToList();
            Assert.Equal(Enumerable.Range(0, 30), confident.Select(p => int.Parse(p.Id.Substring(4))).OrderBy(i => i));
            Assert.Equal(1000.5, confident[0].ExperimentalMass);
            // PSMSQLevel must equal the number of matches at q-value 0.01 or below.
            Assert.Equal(confident.Count, output.ProcessInfo.PSMSQLevel);
            // Ten peptides, one per distinct sequence from Matches.
            Assert.Equal(10, output.Peptides.Count);
            Assert.Equal(5, output.Proteins.Count);
        }

        /// <summary>
        /// The MS-GF+ arguments and the rescoring input carry invariant numbers whatever the
        /// machine's culture.
        /// </summary>
        [Fact]
        public void ProgramInputs_WriteNumbersInvariant()
        {
            // Under de-DE a culture-sensitive format would print 20,5; the assertion requires
            // "20.5ppm" at the start of the arguments.
            var args = InCommaCulture(() => new MSGFPlusParameters { PrecursorMassTolerance = new MassTolerance { Value = 20.5, Option = MassToleranceOption.PPM } }.ToArgsString());
            // ToXML(0) yields lines: the first holds the match attributes and the third the first
            // feature element.
            var xml = InCommaCulture(() => new PeptideSpectrumMatchXMLInput { Id = "1", ExperimentalMass = 1000.5, Features = new List<FeatureXMLInput> { new FeatureXMLInput(0.25) } }.ToXML(0).ToList());

            Assert.StartsWith("-t 20.5ppm ", args);
            Assert.Contains("experimentalMass=\"1000.5\"", xml[0]);
            Assert.Contains("<feature>0.25</feature>", xml[2]);
        }

        /// <summary>
        /// Runs action under de-DE and returns its value, restoring the previous culture in finally
        /// even if action throws.
        /// </summary>
        private static T InCommaCulture<T>(Func<T> action)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                return action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
