using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CLApp.Core.Domain;
using CLApp.Core.Processing;
using CLApp.Modules.Validation;
using CLApp.Processing;
using CLApp.Processing.Steps;
using Microsoft.Practices.Prism.PubSubEvents;
using MSGFPlus.Processing;
using ObriRia.Core.Domain;
using Proteowizard.SelvaTor.DataProvider;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using Xunit;

namespace SelvaTor.Tests.CL
{
    /// <summary>
    /// One run of AGFSDLPEVR (2+) labelled by a reagent binding S: an unlabelled species (XIC apex
    /// 11.0 min) and a single-label species a third as abundant (apex 11.3 min), one fragment
    /// spectrum of the first and two of the second, searched and quantified by the routine once.
    /// </summary>
    public class CLRunFixture : IDisposable
    {
        public const string Peptide = "AGFSDLPEVR";
        public const int LabelSite = 3;
        public const double ReagentMass = 72.0211293726;
        private const double Proton = 1.00727646688, Water = 18.0105646837;

        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            { 'G', 57.02146 }, { 'A', 71.03711 }, { 'S', 87.03203 }, { 'P', 97.05276 }, { 'V', 99.06841 },
            { 'L', 113.08406 }, { 'D', 115.02694 }, { 'E', 129.04259 }, { 'F', 147.06841 }, { 'R', 156.10111 }
        };

        public CLRunFixture()
        {
            Directory = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            SavedRoutines.Directory = Path.Combine(Directory, "Routines");
            Experiment = new Experiment("cl", null, null) { Directory = Path.Combine(Directory, "cl") };
            Experiment.CreateDirectoryStructure();
            File.WriteAllText(Path.Combine(Experiment.DataLocation, "db.fasta"), ">P1 test\nMKAGFSDLPEVRGHWTKLLNEAGQDR\n");
            Experiment.FASTAFilePath = "db.fasta";
            Experiment.ProteinStates.Add(new ProteinState("Apo"));
            Experiment.Reagents.Add(new Reagent("DEPC") { BindingSites = "S", Composition = "C3H4O2" });

            var path = Path.Combine(Experiment.DataLocation, "run1.mzML");
            WriteRun(path);
            Run = new Run("run1.mzML", path, Experiment.AllStateReagentPairs.Single(), Experiment, new PwizDataProvider());
            Routine = new CLDefaultProcessingRoutine(
                new MSGFPlusIdentificationStep { EnzymeID = EnzymeID.Trypsin, InstrumentID = InstrumentID.QExactive, JavaRuntimeStackSizeMB = 512 },
                new AdditionalParameters()) { EventAggregator = new EventAggregator() };

            Routine.Execute(null, Experiment);
            Result = Experiment.Results.Single();
        }

        public string Directory { get; }
        public Experiment Experiment { get; }
        public Run Run { get; }
        public CLDefaultProcessingRoutine Routine { get; }
        public Result Result { get; }

        public RunResult RunResult => Result.LabellingResults.Single().RunResults.Single();

        public static double FragmentIntensity(bool forward, int number) => (forward ? 100 : 300) + 10 * number;

        /// <summary>
        /// Singly charged b2..b9 and y1..y9, the ones holding the label site shifted by the reagent.
        /// </summary>
        private static IEnumerable<(double MZ, double Intensity)> Fragments(bool labelled)
        {
            for (var n = 2; n < Peptide.Length; n++)
                yield return (Peptide.Take(n).Sum(c => Residues[c]) + Proton + (labelled && n > LabelSite ? ReagentMass : 0), FragmentIntensity(true, n));
            for (var n = 1; n < Peptide.Length; n++)
                yield return (Peptide.Skip(Peptide.Length - n).Sum(c => Residues[c]) + Water + Proton + (labelled && Peptide.Length - n <= LabelSite ? ReagentMass : 0), FragmentIntensity(false, n));
        }

        private static void WriteRun(string path)
        {
            var mz0 = (Peptide.Sum(c => Residues[c]) + Water + 2 * Proton) / 2;
            var mz1 = mz0 + ReagentMass / 2;
            var spectra = new List<(string, int, double, bool, double, int, double[], double[])>();
            for (var i = 0; i <= 20; i++)
            {
                var seconds = 600.0 + 6 * i;
                double Gauss(double apex) => Math.Exp(-Math.Pow(seconds / 60 - apex, 2) / (2 * 0.1 * 0.1));
                spectra.Add(("scan=" + (spectra.Count + 1), 1, seconds, true, 0, 0, new[] { mz0, mz1 }, new[] { 3e6 * Gauss(11.0) + 1, 1e6 * Gauss(11.3) + 1 }));
                foreach (var (ms2Seconds, labelled) in new[] { (661.0, false), (677.0, true), (679.0, true) }.Where(t => t.Item1 > seconds && t.Item1 < seconds + 6))
                {
                    var peaks = Fragments(labelled).Concat(Enumerable.Range(0, 30).Select(k => (150.5 + 27.37 * k, 1.0 + k % 3))).OrderBy(p => p.Item1).ToList();
                    spectra.Add(("scan=" + (spectra.Count + 1), 2, ms2Seconds, true, labelled ? mz1 : mz0, 2, peaks.Select(p => p.Item1).ToArray(), peaks.Select(p => p.Item2).ToArray()));
                }
            }

            MzMLWriter.Write(path, spectra.ToArray(), new (string, double[], double[])[0]);
        }

        public void Dispose()
        {
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }

    public class CLRoutineTests : IClassFixture<CLRunFixture>
    {
        private readonly CLRunFixture _run;

        public CLRoutineTests(CLRunFixture run)
        {
            _run = run;
        }

        /// <summary>
        /// The search finds the unlabelled and single-label PSMs; the XIC areas give a quarter
        /// labelled, all of it on the serine, the only residue the reagent binds.
        /// </summary>
        [Fact]
        public void Execute_GivesPeptideAndPerResidueLabellingFromTheRunsPSMs()
        {
            var labellingResult = _run.Result.LabellingResults.Single();
            var runResult = _run.RunResult;

            Assert.Equal(CLRunFixture.Peptide, labellingResult.Sequence);
            Assert.Equal(new[] { 1, 2, 0 }, runResult.States.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value.PSMs.Count));
            Assert.Equal(0.25, runResult.PeptideLabelling, 2);
            Assert.Equal(0.25, labellingResult.AverageLabelling, 2);
            var residues = runResult.AverageResidueLabelling;
            Assert.InRange(residues[CLRunFixture.LabelSite], 0.15, 0.25);
            Assert.All(residues.Where((value, i) => i != CLRunFixture.LabelSite), value => Assert.Equal(0, value, 6));
            Assert.DoesNotContain(AssessmentFlag.NoLabelledPSMs, runResult.AssessmentFlags);
            Assert.Equal(CLDefaultProcessingRoutine.StaticTypeId, _run.Result.ProcessingRoutine.TypeId);
        }

        /// <summary>
        /// Re-running everything after excluding the single-label PSMs drops the per-residue
        /// labelling; including them again restores it.
        /// </summary>
        [Fact]
        public void ReExecuteAll_RecalculatesTheFlaggedRunResults()
        {
            var runResult = _run.RunResult;
            var before = runResult.AverageResidueLabelling;

            foreach (var psm in runResult.States[1].PSMs)
                psm.IsUsedInCalculation = false;
            runResult.RequiresReCalculations = true;
            _run.Routine.ReExecuteAll(null, _run.Result);

            Assert.Null(runResult.ForwardResidueLabelling);
            Assert.Contains(AssessmentFlag.NoLabelledPSMs, runResult.AssessmentFlags);

            foreach (var psm in runResult.States[1].PSMs)
                psm.IsUsedInCalculation = true;
            runResult.RequiresReCalculations = true;
            _run.Routine.ReExecuteAll(null, _run.Result);

            Assert.Equal(before, runResult.AverageResidueLabelling);
        }

        /// <summary>
        /// The routine saved with the result gives the steps their settings back, the Java stack
        /// size included, as the validation commands do before re-running.
        /// </summary>
        [Fact]
        public void SavedRoutine_GivesTheStepsTheirSettingsBack()
        {
            var step = new MSGFPlusIdentificationStep();
            new CLDefaultProcessingRoutine(step, new AdditionalParameters()).SetParameters(_run.Result.ProcessingRoutine);

            Assert.Equal(512, step.JavaRuntimeStackSizeMB);
            Assert.Equal(EnzymeID.Trypsin, step.EnzymeID);
        }

        /// <summary>
        /// A single-label PSM whose Q equals the cutoff counts as valid, as it is used in
        /// calculations.
        /// </summary>
        [Fact]
        public void PeptideValidation_CountsThePSMsAtTheCutoff()
        {
            var labellingResult = _run.Result.LabellingResults.Single();

            Assert.Equal(2, new PeptideValidationWrapper(labellingResult, labellingResult.Peptide.PSMs.Max(psm => psm.Q)).ValidSingleLabelPSMs);
        }

        /// <summary>
        /// A saved result opens again linked to the experiment's run, with its labelling and all
        /// data flagged for extraction; an unreadable result file beside it is left out.
        /// </summary>
        [Fact]
        public void SavedResult_OpensAgain_AndUnreadableFilesAreLeftOut()
        {
            _run.Result.Save();
            File.WriteAllText(Path.Combine(_run.Experiment.ResultsLocation, "broken.clresult"), "not a result");

            var opened = Result.OpenDirectory(_run.Experiment);

            var runResult = Assert.Single(opened).LabellingResults.Single().RunResults.Single();
            Assert.Same(_run.Run, runResult.Run);
            Assert.Equal(_run.RunResult.ForwardResidueLabelling, runResult.ForwardResidueLabelling);
            Assert.Equal(3, runResult.States.Values.Sum(state => state.PSMs.Count));
            Assert.True(runResult.RequiresDataExtraction && runResult.RequiresReCalculations);
        }

        /// <summary>
        /// One line per PSM under a header naming each ion, position and label count; a
        /// single-label PSM has its labelled b4 intensity in the b4 one-label column.
        /// </summary>
        [Fact]
        public void PSMInfoExport_HasALinePerPSMWithTheFragmentIntensities()
        {
            var csv = new RunResultValidationWrapper(_run.RunResult, new EventAggregator()).GetPSMInfoCsv().ToString();

            var lines = csv.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(',').Select(cell => cell.Trim('"')).ToList()).ToList();
            Assert.Equal(4, lines.Count);
            Assert.All(lines, line => Assert.Equal(lines[0].Count, line.Count));
            var b4 = lines[0].IndexOf(IonType.B + "4_1");
            var labelled = lines.Skip(1).Where(line => line[8] == "1").ToList();
            Assert.Equal(2, labelled.Count);
            Assert.All(labelled, line => Assert.Equal(CLRunFixture.FragmentIntensity(true, 4), double.Parse(line[b4].Trim('[', ']'))));
        }

        /// <summary>
        /// Forward then backward jumper ratios, each a label and one value per residue; the full
        /// peptide holds all of the label (1 at the end of the forward row, the start of the
        /// backward one).
        /// </summary>
        [Fact]
        public void ReplicateRatiosExport_GivesTheForwardAndBackwardJumperRatios()
        {
            var csv = new RunResultValidationWrapper(_run.RunResult, new EventAggregator()).GetReplicateRatiosCsv().ToString();

            var lines = csv.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(2, lines.Length);
            var forward = lines[0].Split(',');
            var backward = lines[1].Split(',');
            Assert.Equal(new[] { "a/b/c", "x/y/z" }, new[] { forward[0], backward[0] });
            Assert.Equal(CLRunFixture.Peptide.Length + 1, forward.Length);
            Assert.Equal(1.0.ToString(), forward.Last());
            Assert.Equal(1.0.ToString(), backward[1]);
        }
    }
}
