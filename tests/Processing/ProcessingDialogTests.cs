/*
 * Tests ProcessingDialogViewModel with a small PeakListRoutine part: picking a routine for an
 * experiment's tag, saving its parameters to a file or a template and loading them back into a new
 * routine, and listing beta routines once that setting is on. Each test instance points the static
 * SavedRoutines.Directory at its own temporary folder and deletes the folder on Dispose, so the
 * collection defined here runs these tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Processing;
using Proteomics.Processing.Steps;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Views;
using Xunit;

namespace SelvaTor.Tests.Processing
{
    /// <summary>
    /// SavedRoutines.Directory is shared by the whole process, so tests that set it run alone.
    /// </summary>
    [CollectionDefinition(nameof(SavedRoutinesCollection), DisableParallelization = true)]
    public class SavedRoutinesCollection
    {
    }

    [Collection(nameof(SavedRoutinesCollection))]
    public class ProcessingDialogTests : IDisposable
    {
        private static readonly Tag SpectraTag = new Tag("Spectra");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder name.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "processing-dialog-" + Guid.NewGuid().ToString("N"));

        public ProcessingDialogTests()
        {
            Directory.CreateDirectory(_directory);
            // Templates land in this empty folder, which lets the template test expect exactly one
            // saved routine.
            SavedRoutines.Directory = Path.Combine(_directory, "Routines");
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void RoutineChosenInTheDialogRunsWithTheParametersLoadedFromAFile()
        {
            // Compose adds an event aggregator and a region manager to the three parts; the using
            // block disposes the container.
            using (var container = ProcessingStepTests.Compose(typeof(PeakListRoutine), typeof(SavitzkyGolaySmoothing), typeof(BasicSpectralPeakDetection)))
            {
                var experiment = new SpectrumExperiment(SpectraTag)
                {
                    Spectrum = ProcessingStepTests.Profile(499.5, 501.5, (500.0, 1000), (500.5, 600), (501.0, 200))
                };
                var dialog = new ProcessingDialogViewModel(Project(experiment), new MefServiceLocatorAdapter(container));
                // The routine is the single child of the Spectra tag, the tag PeakListRoutine
                // declares.
                var routineViewModel = dialog.Tags.Single(tag => tag.Name == "Spectra").Children.Single();
                dialog.SelectedTreeItem = routineViewModel;
                Assert.True(dialog.CanProcess);

                var steps = routineViewModel.ProcessingRoutine.ProcessingSteps;
                var smoothing = steps[0].ProcessingSteps.OfType<SavitzkyGolaySmoothing>().Single();
                smoothing.DataSpacing = 0;
                smoothing.WindowSize = 4;
                // Selecting the smoother makes Execute run it; with no smoother selected the
                // routine skips smoothing.
                steps[0].SelectedProcessingStep = smoothing;
                ((ISpectralPeakDetection)steps[1].SelectedProcessingStep).PeakToBackgroundRatio = 300;
                var path = Path.Combine(_directory, "peaks.routine");
                dialog.SaveParametersToFile(path);
                dialog.ResetProcessingProperties();
                // Resetting clears the selected routine, so the load below has to rebuild it from
                // the file.
                Assert.Null(dialog.SelectedProcessingRoutineViewModel);
                dialog.LoadParametersFromFile(path);

                var routine = dialog.SelectedProcessingRoutineViewModel.ProcessingRoutine;
                Assert.NotSame(routineViewModel.ProcessingRoutine, routine);
                Assert.Equal(4, ((SavitzkyGolaySmoothing)routine.ProcessingSteps[0].SelectedProcessingStep).WindowSize);
                // PeakListRoutine.Execute does not use the worker, so the routine runs
                // synchronously on this thread.
                routine.Execute(new BackgroundWorker(), dialog.SelectedExperiment);

                // Over a baseline of 1, a ratio of 300 keeps the peaks of 1000 and 600 and drops 200.
                Assert.Equal(new[] { 500.0, 500.5 }, experiment.Peaks.Select(p => Math.Round(p.MZ, 2)));
            }
        }

        [Fact]
        public void TemplatesRestoreParametersAndRoutinesMustSuitTheExperiment()
        {
            using (var container = ProcessingStepTests.Compose(typeof(PeakListRoutine), typeof(BasicSpectralPeakDetection)))
            {
                var other = new SpectrumExperiment(new Tag("Chromatograms"));
                // The second experiment carries a Chromatograms tag, which no routine in the
                // container declares.
                var dialog = new ProcessingDialogViewModel(Project(new SpectrumExperiment(SpectraTag), other), new MefServiceLocatorAdapter(container));
                dialog.SelectedTreeItem = dialog.Tags.Single().Children.Single();
                ((ISpectralPeakDetection)dialog.SelectedProcessingRoutineViewModel.ProcessingRoutine.ProcessingSteps[1].SelectedProcessingStep).PeakToBackgroundRatio = 7;
                // The template is written under SavedRoutines.Directory, inside this test's
                // folder.
                dialog.SaveParametersToTemplate();
                dialog.ResetProcessingProperties();

                // Choosing the persisted routine makes it the selected routine, carrying its saved
                // ratio of 7.
                dialog.SelectedPersistedRoutine = Assert.Single(dialog.SavedRoutineTemplates);

                var routine = dialog.SelectedProcessingRoutineViewModel.ProcessingRoutine;
                Assert.Equal(7, ((ISpectralPeakDetection)routine.ProcessingSteps[1].SelectedProcessingStep).PeakToBackgroundRatio);
                Assert.True(dialog.CanProcess);

                dialog.SelectedExperiment = other;

                // The tag tree follows the selected experiment's tags, so switching to the
                // Chromatograms experiment empties it.
                Assert.Empty(dialog.Tags);
                Assert.False(dialog.CanProcess);
            }
        }

        /// <summary>
        /// Beta features switched on and saved on the settings page list the beta routines in the
        /// dialog, and are still on at the next start.
        /// </summary>
        [Fact]
        public void BetaFeaturesSwitchedOnInTheSettingsListBetaRoutinesAndAreKept()
        {
            var container = new CompositionContainer();
            // The container holds only this routine instance, added as a ready value rather than
            // from a catalog.
            container.ComposeExportedValue<IProcessingRoutine>(new MSGFPlusProteinIdentificationRoutine(new MSGFPlusPeptideIdentificationStep(new EventAggregator())));
            var page = new PerformanceSettings();
            try
            {
                page.BetaFeaturesEnabled = true;
                // Saving persists the setting beyond this page, as the fresh
                // GlobalPerformanceSettings below reads it back.
                page.OnSaveEvent();

                var dialog = new ProcessingDialogViewModel(Project(), new MefServiceLocatorAdapter(container));
                // The MS-GF+ routine is listed although the project has no experiments.
                Assert.Equal("MS-GF+ Protein Identification", dialog.Tags.SelectMany(tag => tag.Children).Single().Name);
                Assert.True(new GlobalPerformanceSettings().BetaFeaturesEnabled);
            }
            finally
            {
                // Beta features are switched off and saved again because the setting persists past
                // this test.
                page.BetaFeaturesEnabled = false;
                page.OnSaveEvent();
            }
        }

        private ProjectBase Project(params ExperimentBase[] experiments)
        {
            // The project file path lies in the test folder; experiments are added in the order
            // given.
            var project = new ProjectBase(Path.Combine(_directory, "test.stproj"));
            foreach (var experiment in experiments)
                project.Experiments.Add(experiment);
            return project;
        }

        /// <summary>
        /// Reports one tag, the one the experiment is built with, which is what routines are
        /// matched against; Open throws.
        /// </summary>
        private class ExperimentType : IExperimentType
        {
            public ExperimentType(Tag tag)
            {
                Tags = new List<Tag> { tag };
            }

            public string Name => "Spectrum";
            public IList<Tag> Tags { get; }
            public ExperimentBase Open(string path, ProjectBase project) => throw new NotSupportedException();
        }

        /// <summary>
        /// Holds the input spectrum and the peaks the routine writes back; Save does nothing.
        /// </summary>
        private class SpectrumExperiment : ExperimentBase
        {
            public SpectrumExperiment(Tag tag) : base("Spectrum", null, new ExperimentType(tag))
            {
            }

            public IXYData Spectrum { get; set; }
            public IList<MSPeak> Peaks { get; set; }

            public override void Save()
            {
            }
        }

        /// <summary>
        /// Smooths the experiment's spectrum (when a smoother is chosen) and picks its peaks.
        /// </summary>
        [Export(typeof(IProcessingRoutine))]
        [PartCreationPolicy(CreationPolicy.NonShared)]
        public class PeakListRoutine : ProcessingRoutineBase
        {
            private readonly IProcessingStepSelector _smoothers;
            private readonly IProcessingStepSelector _peakPickers;

            [ImportingConstructor]
            public PeakListRoutine([ImportMany] IEnumerable<ISmoothing> smoothers, [ImportMany] IEnumerable<ISpectralPeakDetection> peakPickers)
            {
                // The smoothers are registered first, so ProcessingSteps[0] is the smoothing
                // selector and [1] the peak picking selector, as the tests index them.
                _smoothers = new ProcessingStepSelector("Smoothing", smoothers, true);
                _peakPickers = new ProcessingStepSelector("Peak Picking", peakPickers);
                RegisterStep(_smoothers);
                RegisterStep(_peakPickers);
            }

            public override string TypeId => "peak-list";
            public override string Name => "Peak List";
            /// <summary>
            /// A new list is built on every read.
            /// </summary>
            public override IList<Tag> Tags => new List<Tag> { SpectraTag };

            public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
            {
                var experiment = (SpectrumExperiment)experimentBase;
                var data = experiment.Spectrum;
                // With no smoother selected, or a selection that is not ISmoothing, the raw
                // spectrum goes straight to peak picking.
                if (_smoothers.SelectedProcessingStep is ISmoothing smoothing)
                    data = smoothing.Execute(data);
                // If no peak picker is selected, this line throws.
                experiment.Peaks = ((ISpectralPeakDetection)_peakPickers.SelectedProcessingStep).Execute(data);
            }
        }
    }
}
