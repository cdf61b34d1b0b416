/*
 * Runs the HX-MS routine once in a class fixture and shares the processed result among tests that
 * check it in several ways. The checks cover the fitted values, reopening from disk, re-execution
 * after edits, deconvolution, the recent-routines list and an export. The fixture constructor
 * builds the experiment, writes four MS1-only mzML runs through SyntheticHXData, executes the
 * routine and keeps the single result. Tests that change run results first load a separate copy
 * with Result.Open, so the fixture's Result keeps the first processing. The fixture's Routine is
 * shared too and reused for ReExecute. The deconvolution test sets its ServiceLocator and resets
 * it to null afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using HXApp.Core.Domain;
using HXApp.Modules.Project.ExportWizardViews;
using HXApp.Modules.Project.ExportWizardViews.ExportData;
using HXApp.Processing;
using HXApp.Processing.Steps;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.PubSubEvents;
using NPOI.XSSF.UserModel;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using Proteowizard.SelvaTor.DataProvider;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using Xunit;

namespace SelvaTor.Tests.HX
{
    /// <summary>
    /// Runs the HX-MS routine once over four mzML runs made here: two replicates of an "apo" state
    /// that took up deuterium with ratio 0.6 and two of a "holo" state at 0.3.
    /// </summary>
    public sealed class HXMSRoutineFixture : IDisposable
    {
        /// <summary>
        /// Labelling ratios used both to write the synthetic data and to compute the expected
        /// deuteration; the 0.3 gap between them drives the comparison test.
        /// </summary>
        public const double ApoRatio = 0.6;
        public const double HoloRatio = 0.3;

        public HXMSRoutineFixture()
        {
            // A unique folder per fixture instance, removed in Dispose.
            Directory = Path.Combine(Path.GetTempPath(), "hx-ms-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            // Saved routines are written under the fixture folder, so Dispose also removes them.
            SavedRoutines.Directory = Path.Combine(Directory, "Routines");

            var project = new ProjectBase(Path.Combine(Directory, "project" + ProjectBase.FileExtension));
            Experiment = new Experiment("experiment", project, null);
            Experiment.CreateDirectoryStructure();

            Peptide = new Peptide { Id = 1, Sequence = "GAGSLLVKEAG", Charge = 2, RetentionTime = 10.0 };
            Peptide.MonoIsotopicMass = Peptide.GetMonoIsotopicMass();
            Peptide.TheoreticalIsotopicProfile = Peptide.GetIsotopicProfile();
            Experiment.Peptides.PeptideCollection.Add(Peptide);
            // The number of labile backbone hydrogens is the binomial n for the synthetic
            // labelling. It also sets the expected size of the deconvoluted profile, Exchangers +
            // 1.
            Exchangers = HXApp.Core.Utility.DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(Peptide.Sequence, false);

            var labeling = new Labeling(1.0, 90.0);
            Experiment.Labeling.Add(labeling);
            // The natural isotope peaks as plain tuples, shared by every state's deuterated
            // pattern.
            var natural = Peptide.TheoreticalIsotopicProfile.Peaks.Select(p => (p.MZ, p.Intensity)).ToList();
            foreach (var (state, ratio) in new[] { (new ProteinState("apo"), ApoRatio), (new ProteinState("holo"), HoloRatio) })
            {
                Experiment.ProteinStates.Add(state);
                for (var replicate = 1; replicate <= 2; replicate++)
                {
                    var file = Path.Combine(Directory, state.Name + replicate + ".mzML");
                    // The single-pattern overload writes MS1 scans only, with no fragment scans.
                    SyntheticHXData.WriteMzML(file, SyntheticHXData.DeuteratedPattern(natural, Peptide.Charge, Exchangers, ratio));
                    // The Run is not stored; it reaches the routine only through the experiment
                    // passed to it.
                    new Run(Path.GetFileName(file), file, state, labeling, Experiment, new PwizDataProvider());
                }
            }

            var events = new EventAggregator();
            Routine = new PeptideHXMSRoutine(new AccurateMassSelector(), new DeuteratedProfileFinder(), new XicSettings(), new ResultSettings { ResultName = "hx-ms" },
                new DeuterationResultGenerator(events), new DeconvolutionDefaultPropertySelector(),
                new IXicExtractor[] { new BasicXicExtractor(events) }, new ISmoothing[0], new IChromatographicPeakDetection[0],
                new ISpectrumSelection[] { new BasicSpectrumSelection() }, new ISmoothing[0], new ISpectralPeakDetection[] { new BasicSpectralPeakDetection(events) },
                new ITTestCalculator[] { new TwoStateStudentsTTestCalculator(events) }) { EventAggregator = events };
            // Subscribed after the routine is built but before Execute, so every message from the
            // run lands in Output; Output already exists because property initializers run before
            // the constructor body.
            events.GetEvent<SelvaTor.Core.Events.OutputEvent>().Subscribe(text => Output.Add(text));
            events.GetEvent<SelvaTor.Core.Events.OutputDetailedEvent>().Subscribe(text => Output.Add(text));

            Routine.Execute(new BackgroundWorker(), Experiment);
            // With no result the fixture fails with the collected log, so every test in the class
            // reports why processing produced nothing.
            Result = Experiment.Results.SingleOrDefault()?.Result ?? throw new InvalidOperationException(string.Join(Environment.NewLine, Output));
        }

        public string Directory { get; }
        public Experiment Experiment { get; }
        public Peptide Peptide { get; }
        public int Exchangers { get; }
        public PeptideHXMSRoutine Routine { get; }
        public Result Result { get; }
        public List<string> Output { get; } = new List<string>();

        public void Dispose()
        {
            // Recursive delete of everything the fixture and the tests wrote, including exports
            // placed under it.
            System.IO.Directory.Delete(Directory, true);
        }
    }

    /// <summary>
    /// xUnit creates one HXMSRoutineFixture for all tests in this class, so the routine runs once.
    /// Tests that change state do so on reopened results or restore what they change.
    /// </summary>
    public class HXMSRoutineTests : IClassFixture<HXMSRoutineFixture>
    {
        private readonly HXMSRoutineFixture _fixture;

        public HXMSRoutineTests(HXMSRoutineFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void RoutineMeasuresTheDeuterationOfTheShiftedIsotopePattern()
        {
            var result = _fixture.Result;
            // Four run results: two states times two replicates.
            Assert.Equal(4, result.RunResults.Count);
            foreach (var runResult in result.RunResults)
            {
                var ratio = runResult.Run.ProteinState.Name == "apo" ? HXMSRoutineFixture.ApoRatio : HXMSRoutineFixture.HoloRatio;
                // Expected deuteration in mass units. For example, with 10 exchangers, apo expects
                // 10 × 0.6 × 1.0062775 ≈ 6.04.
                var expected = _fixture.Exchangers * ratio * SyntheticHXData.DeuteriumShift;
                Assert.True(Math.Abs(runResult.FittedDeuteration - expected) < 0.25, $"{runResult.Run.FileName}: fitted {runResult.FittedDeuteration}, expected {expected}; {string.Join(" | ", _fixture.Output)}");
                // The synthetic elution is centred at 10 min, so the detected window must start
                // within half a minute before it and stop within half a minute after it.
                Assert.InRange(runResult.StartRt, 9.5, 10.0);
                Assert.InRange(runResult.StopRt, 10.0, 10.5);
            }

            var apo = result.DeuterationResults.Single(dr => dr.ProteinState.Name == "apo");
            // NValue counts the replicates that entered the apo average: both of them.
            Assert.Equal(2, apo.NValue);

            var comparison = result.ComparisonResults.Single(cr => cr.ProteinState1.Name == "apo" && cr.ProteinState2.Name == "holo");
            // Expected apo minus holo difference: Exchangers × 0.3 × shift.
            var expectedDelta = _fixture.Exchangers * (HXMSRoutineFixture.ApoRatio - HXMSRoutineFixture.HoloRatio) * SyntheticHXData.DeuteriumShift;
            Assert.True(Math.Abs(comparison.DeltaDeuteration - expectedDelta) < 0.3, $"delta {comparison.DeltaDeuteration}, expected {expectedDelta}");
            // Two replicates per state with near-identical values still have to give a significant
            // two-state t-test.
            Assert.True(comparison.PValue < 0.01, $"p {comparison.PValue}");
        }

        [Fact]
        public void SavedResultOpensWithTheSameDeuteration()
        {
            // Result.Open reads the saved result from its Location and binds it to the given
            // experiment.
            var opened = Result.Open(_fixture.Experiment, _fixture.Result.Location);

            // Sequence equality is order-sensitive, so the reopened run results and comparisons
            // must also keep their order.
            Assert.Equal(_fixture.Result.RunResults.Select(rr => rr.FittedDeuteration), opened.RunResults.Select(rr => rr.FittedDeuteration));
            Assert.Equal(_fixture.Result.ComparisonResults.Select(cr => cr.PValue), opened.ComparisonResults.Select(cr => cr.PValue));
            // The reopened run result must refer to the experiment's existing Run instance, not a
            // copy.
            Assert.Same(_fixture.Experiment.Runs[0], opened.RunResults[0].Run);
        }

        [Fact]
        public void ReprocessingWithAnEmptiedElutionWindowFlagsTheRunResultUntilTheWindowIsFixed()
        {
            var result = Result.Open(_fixture.Experiment, _fixture.Result.Location);
            var runResult = result.RunResults[0];
            // The original window is kept so that it can be put back in the second half of the
            // test.
            var (start, stop) = (runResult.StartRt, runResult.StopRt);
            // The synthetic scans span 9 to 11 min, so a 1.0 to 1.5 min window contains no scans.
            runResult.StartRt = 1.0;
            runResult.StopRt = 1.5;
            // Without this flag ReExecute would not re-extract with the new window.
            runResult.RequiresMSExtraction = true;

            // Only this run result is reprocessed; the state's deuteration result still has to be
            // recalculated from all of its replicates.
            _fixture.Routine.ReExecute(new BackgroundWorker(), result, new List<RunResult> { runResult }, true);

            Assert.Contains(runResult.AssessmentFlags, flag => flag.Id == HXApp.Core.Processing.AssessmentFlag.TooFewPeaks.Id);
            Assert.False(runResult.IsUsedInCalculation);
            var deuterationResult = result.DeuterationResults.Single(dr => dr.ProteinState.Name == runResult.Run.ProteinState.Name);
            // With one replicate rejected, only one remains in its state's average.
            Assert.Equal(1, deuterationResult.NValue);

            (runResult.StartRt, runResult.StopRt) = (start, stop);
            // The flag is set again because the restored window also needs a fresh extraction.
            runResult.RequiresMSExtraction = true;
            _fixture.Routine.ReExecute(new BackgroundWorker(), result, new List<RunResult> { runResult }, true);

            Assert.True(runResult.IsUsedInCalculation);
            // After the fix the same DeuterationResult instance counts both replicates again.
            Assert.Equal(2, deuterationResult.NValue);
        }

        [Fact]
        public void ReprocessingASavedRunResultExtractsTheSpectrumAndXicItLeftOut()
        {
            var result = Result.Open(_fixture.Experiment, _fixture.Result.Location);
            var runResult = result.RunResults[0];
            // A reopened result carries no spectrum or XIC; this test checks that ReExecute fills
            // them in.
            Assert.Null(runResult.Spectrum);
            Assert.Null(runResult.XIC);

            _fixture.Routine.ReExecute(new BackgroundWorker(), result, new List<RunResult> { runResult }, true);

            // Synthetic intensities are 1.0 plus signal, so values above 1000 show that real peaks
            // were extracted, not just baseline.
            Assert.Contains(runResult.Spectrum.YValues, y => y > 1000);
            Assert.Contains(runResult.XIC.YValues, y => y > 1000);
            // Re-extraction must reproduce the deuteration of the first processing exactly.
            Assert.Equal(_fixture.Result.RunResults[0].FittedDeuteration, runResult.FittedDeuteration);
        }

        [Fact]
        public void DeconvolutionFitsTheDeuteronsOfTheDeconvolutedProfileAndTakesTheUsersEdit()
        {
            var result = Result.Open(_fixture.Experiment, _fixture.Result.Location);
            var runResult = result.RunResults[0];
            var expected = _fixture.Exchangers * HXMSRoutineFixture.ApoRatio * SyntheticHXData.DeuteriumShift;
            // The MEF catalog exports only HotchkoKaiserDeconvoluter, and an IEventAggregator
            // instance is registered in the container.
            using (var container = new CompositionContainer(new TypeCatalog(typeof(HotchkoKaiserDeconvoluter))))
            {
                container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
                // The shared routine gets a service locator for this call only; it is reset to
                // null below, after the ReExecute, so the other tests see the routine without one.
                _fixture.Routine.ServiceLocator = new MefServiceLocatorAdapter(container);
                runResult.DeconvolutionType = HXDeconvolutionType.RawKaiser;
                runResult.RequiresReCalculations = true;
                _fixture.Routine.ReExecute(new BackgroundWorker(), result, new List<RunResult> { runResult }, true);
                _fixture.Routine.ServiceLocator = null;
            }

            Assert.Equal("apo", runResult.Run.ProteinState.Name);
            // One peak per deuteron count from 0 to Exchangers.
            Assert.Equal(_fixture.Exchangers + 1, runResult.DeconvolutionIsotopicProfile.Count);
            // The deconvoluted fit must land within 0.1 of the apo expectation, tighter than the
            // 0.25 allowed for the raw fit.
            Assert.True(Math.Abs(runResult.DeconvolutionFittedDeuteration - expected) < 0.1, $"deconvoluted {runResult.DeconvolutionFittedDeuteration}, expected {expected}");

            // The user takes the peak of one deuteron less than all out of the deconvoluted profile, as the validation view does.
            var before = runResult.DeconvolutionMeasuredDeuteration;
            // Removes the peak at index Exchangers − 1 from the deconvoluted profile.
            runResult.DeconvolutionIsotopicProfileOperation = new HXApp.Core.Processing.IsotopicProfileOperation { Type = HXApp.Core.Processing.IsotopicProfileOperationType.Remove, PeakIndex = _fixture.Exchangers - 1 };
            // The test expects that, with SkipDeconvolution set, the recalculation keeps the
            // edited profile rather than rebuilding it; the asserts below check that the edited
            // peak is zero.
            runResult.SkipDeconvolution = true;
            runResult.RequiresReCalculations = true;
            _fixture.Routine.ReExecute(new BackgroundWorker(), result, new List<RunResult> { runResult }, true);

            Assert.Equal(0, runResult.DeconvolutionIsotopicProfile[_fixture.Exchangers - 1].Intensity);
            // Removing a high-deuteron peak must lower the measured deuteration by more than 0.01.
            Assert.True(runResult.DeconvolutionMeasuredDeuteration < before - 0.01, $"{runResult.DeconvolutionMeasuredDeuteration} after, {before} before");
        }

        [Fact]
        public void RunRoutineIsListedAmongTheRecentlyUsedWithItsParameters()
        {
            // An empty container is enough here; the dialog is expected to read the recent
            // routines from the project.
            using (var container = new CompositionContainer())
            {
                var dialog = new SelvaTor.Processing.Views.ProcessingDialogViewModel(_fixture.Experiment.Project, new MefServiceLocatorAdapter(container));

                // Exactly one recent routine: the fixture's single run of the HX-MS routine.
                var recent = Assert.Single(dialog.RecentRoutinesUsed).Routine;
                Assert.Equal(PeptideHXMSRoutine.StaticTypeId, recent.TypeId);
                // The routine's parameters are stored per step name; the result name given in the
                // fixture must appear under "Result Settings".
                Assert.Contains(recent.ProcessingSteps["Result Settings"].Parameters, parameter => parameter.Key == "ResultName" && parameter.Value == "hx-ms");
            }
        }

        [Fact]
        public void GothenburgExportWritesTheSummaryAndThePeptideKinetics()
        {
            // As the Tools menu's export starts it for the viewed result.
            var container = ExportContainer.ForResult(_fixture.Result);
            Assert.Same(_fixture.Experiment.Results.Single(), container.SelectedResult);
            // The export takes apo as the target state and holo as the control.
            Assert.Equal(new[] { "apo", "holo" }, new[] { container.TargetState.Name, container.ControlState.Name });
            // The export view model is looked up by its full type name in the assembly of
            // ExportDataViewModel and built with the container as its one argument.
            var export = (ExportDataViewModel)Activator.CreateInstance(typeof(ExportDataViewModel).Assembly.GetType("HXApp.Modules.Project.ExportWizardViews.ExportData.GothenburgExpotDataViewModel"), container);

            export.DoExport();

            // Files are written to a "gothenburg_guidelines" folder inside the container's export
            // location.
            var folder = Path.Combine(container.ExportLocation, "gothenburg_guidelines");
            using (var stream = File.OpenRead(Path.Combine(folder, "summary_no_protein.xlsx")))
            {
                var sheet = new XSSFWorkbook(stream).GetSheet("Summary");
                // Row index 5 (the sixth row) holds the peptide count, stored as text: "1" for the
                // one peptide.
                Assert.Equal("# of Peptides", sheet.GetRow(5).GetCell(0).StringCellValue);
                Assert.Equal("1", sheet.GetRow(5).GetCell(1).StringCellValue);
            }

            var csv = File.ReadAllLines(Path.Combine(folder, "peptides_kinetics_no_protein.csv"));
            // Three lines, the second of which (index 1) must hold the quoted peptide sequence.
            Assert.Equal(3, csv.Length);
            Assert.Contains("\"GAGSLLVKEAG\"", csv[1]);
        }
    }
}
