/*
 * Tests the HX peptide list, manual validation and DIA panel view models on hand-built results,
 * without running any processing. AddRunResult pairs each new run result with its own deuteration
 * result. Aggregator makes an event aggregator whose subscriptions fire during Publish. Each test
 * publishes result and peptide selection events and then checks what the view models list, select
 * or filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Processing;
using HXApp.Modules.Results.Views;
using HXApp.Modules.Validation.Views;
using HXApp.Processing;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using Xunit;
using ValidationRunResultViewModel = HXApp.Modules.Validation.RunResultViewModel;

namespace SelvaTor.Tests.HXViews
{
    /// <summary>
    /// The parts of the HX results (014) and manual validation (015) view models whose types stay
    /// clear of WPF (the plot view models hold System.Windows.Media colours and do not load here).
    /// </summary>
    public class HXViewsTests
    {
        /// <summary>
        /// Shared static states and labelings; tests compare them by reference in selection
        /// payloads and filters.
        /// </summary>
        private static readonly ProteinState Apo = new ProteinState("apo");
        private static readonly ProteinState Holo = new ProteinState("holo");
        private static readonly Labeling OneMinute = new Labeling(1, 90);
        private static readonly Labeling TenMinutes = new Labeling(10, 90);

        /// <summary>
        /// The Run gets a null data provider, so nothing is read from disk. Each call adds its own
        /// DeuterationResult, even when another run result has the same state and labeling.
        /// </summary>
        private static RunResult AddRunResult(Result result, Experiment experiment, Peptide peptide, string file, ProteinState state, Labeling labeling)
        {
            var runResult = new RunResult(peptide, new Run(file, file, state, labeling, experiment, null)) { StartRt = 4, StopRt = 5 };
            result.RunResults.Add(runResult);
            result.DeuterationResults.Add(new DeuterationResult(peptide, state, labeling, new List<RunResult> { runResult }));
            return runResult;
        }

        /// <summary>
        /// An aggregator made outside the test runner's synchronization context delivers UI-thread
        /// subscriptions at once.
        /// </summary>
        private static EventAggregator Aggregator()
        {
            var previous = SynchronizationContext.Current;
            // The context is cleared only while the aggregator is created and is restored in
            // finally, even if construction throws.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return new EventAggregator();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void PeptideListHidesPeptidesFlaggedWithTheChosenImpacts()
        {
            var experiment = new Experiment();
            var result = new Result();
            var kept = new Peptide { Id = 1, Sequence = "LVNEVTEFAK" };
            var flagged = new Peptide { Id = 2, Sequence = "SLHTLFGDK" };
            AddRunResult(result, experiment, kept, "a.mzML", Apo, OneMinute);
            // TooFewPeaks on the second peptide is what the default impact filter hides.
            AddRunResult(result, experiment, flagged, "a.mzML", Apo, OneMinute).AssessmentFlags.Add(AssessmentFlag.TooFewPeaks);
            var aggregator = Aggregator();
            var viewModel = new PeptidesViewModel(aggregator);

            aggregator.GetEvent<ViewResultEvent>().Publish(result);

            // By default only the unflagged peptide is listed.
            Assert.Equal(new[] { 1 }, viewModel.Peptides.Select(p => p.Id));
            // Choosing "Minor" lists the flagged peptide too, with its decision off.
            viewModel.SelectedAssessmentFlagTypeValues = "Minor";
            Assert.Equal(new[] { 1, 2 }, viewModel.Peptides.Select(p => p.Id));
            Assert.False(viewModel.Peptides.Single(p => p.Id == 2).Decision);
        }

        [Fact]
        public void ManualValidationEditReachesThePeptideList()
        {
            var experiment = new Experiment();
            var result = new Result();
            var peptide = new Peptide { Id = 1, Sequence = "LVNEVTEFAK" };
            var runResult = AddRunResult(result, experiment, peptide, "a.mzML", Apo, OneMinute);
            var aggregator = Aggregator();
            var peptides = new PeptidesViewModel(aggregator);
            aggregator.GetEvent<ViewResultEvent>().Publish(result);
            // The row is kept so that the test can check that the list updates this same object
            // rather than replacing it.
            var row = peptides.Peptides.Single();
            Assert.True(row.Decision);

            runResult.AssessmentFlags.Add(AssessmentFlag.TooFewPeaks);
            // The validation view model is given the same aggregator, and UpdateBindings is what
            // carries the new flag to the peptide list row.
            new ValidationRunResultViewModel(aggregator, runResult, false).UpdateBindings();

            Assert.False(row.Decision);
            // The test expects TooFewPeaks alone to give a Critical total impact.
            Assert.Equal((int)AssessmentFlagImpact.Critical, row.TotalFlagImpact);
        }

        /// <summary>
        /// A routine that does nothing. It gives the result a persisted routine and the validation
        /// view model a candidate list to match against.
        /// </summary>
        private sealed class TestRoutine : HXRoutineBase
        {
            public override string TypeId => "hx-views-test";
            public override string Name => "HX views test";
            public override void Execute(BackgroundWorker worker, ExperimentBase experiment) { }
        }

        [Fact]
        public void ValidationShowsThePeptidesRunsOfTheChosenStateAndLabeling()
        {
            var experiment = new Experiment { Name = "exp" };
            experiment.ProteinStates.AddRange(new[] { Apo, Holo });
            experiment.Labeling.AddRange(new[] { OneMinute, TenMinutes });
            var routine = new TestRoutine();
            var result = new Result("result", experiment) { ProcessingRoutine = new PersistedProcessingRoutine(routine) };
            var peptide = new Peptide { Id = 1, Sequence = "LVNEVTEFAK" };
            // Two apo 1-minute runs added out of name order ("b" before "a"), plus one run that
            // differs only in state and one that differs only in labeling.
            foreach (var (file, state, labeling) in new[] { ("b", Apo, OneMinute), ("a", Apo, OneMinute), ("c", Holo, OneMinute), ("d", Apo, TenMinutes) })
            {
                var runResult = AddRunResult(result, experiment, peptide, file, state, labeling);
                // Spectrum and XIC are set by hand because these run results are never processed.
                runResult.Spectrum = new MassSpectrum();
                runResult.XIC = new IonChromatogram();
            }
            var aggregator = Aggregator();
            object selected = null;
            // Delivered on the publishing thread with the subscriber kept alive and no filter, so
            // selected is set during Publish.
            aggregator.GetEvent<ObjectSelectionEvent>().Subscribe(item => selected = item, ThreadOption.PublisherThread, true, null);
            var viewModel = new ManualValidationViewModel(aggregator, new IProcessingRoutine[] { routine });

            aggregator.GetEvent<ViewResultEvent>().Publish(result);
            aggregator.GetEvent<PeptideSelectedEvent>().Publish(new PeptidePayload(peptide) { ProteinState = Apo, Labeling = OneMinute });

            Assert.Same(routine, viewModel.RoutineUsed);
            // Only apo 1-minute runs are listed, sorted by file name even though "b" was added
            // first.
            Assert.Equal(new[] { "a", "b" }, viewModel.PeptideRunResults.Select(vm => vm.FileName));
            // The selection event carries the very view model that becomes selected.
            Assert.Same(viewModel.SelectedPeptideRunResult, selected);
            Assert.Equal("a", viewModel.SelectedPeptideRunResult.FileName);
            // The test expects "b" and "c", both at one minute, as adjacent replicates, and not
            // the ten-minute run "d"; ordering makes the comparison independent of list order.
            Assert.Equal(new[] { "b", "c" }, viewModel.SelectedPeptideRunResult.AdjacentReplicates.Select(vm => vm.FileName).OrderBy(f => f));
        }

        /// <summary>
        /// The same peptide picked in another labeling shows that labeling's runs, and a peptide
        /// with no runs shows none.
        /// </summary>
        [Fact]
        public void DIAPanelFollowsEachPeptideSelection()
        {
            // This experiment is built with a project and its peptide is added to its collection,
            // unlike the tests that use a bare Experiment.
            var experiment = new Experiment("exp", new ProjectBase("project" + ProjectBase.FileExtension), null);
            experiment.ProteinStates.Add(Apo);
            experiment.Labeling.AddRange(new[] { OneMinute, TenMinutes });
            var result = new Result("result", experiment);
            var peptide = new Peptide { Id = 1, Sequence = "LVNEVTEFAK" };
            experiment.Peptides.PeptideCollection.Add(peptide);
            AddRunResult(result, experiment, peptide, "a", Apo, OneMinute);
            AddRunResult(result, experiment, peptide, "d", Apo, TenMinutes);
            var aggregator = Aggregator();
            var viewModel = new DIAResultsViewModel(aggregator);
            // The result is given to the DIA panel directly through SetResult instead of a
            // ViewResultEvent.
            viewModel.SetResult(result);

            aggregator.GetEvent<PeptideSelectedEvent>().Publish(new PeptidePayload(peptide) { ProteinState = Apo, Labeling = OneMinute });
            aggregator.GetEvent<PeptideSelectedEvent>().Publish(new PeptidePayload(peptide) { ProteinState = Apo, Labeling = TenMinutes });
            // The second selection replaces the runs of the first rather than adding to them.
            Assert.Equal(new[] { "d" }, viewModel.ParentRunResults.Select(rr => rr.Run.FileName));

            // A peptide with no run results in the result leaves the panel empty.
            aggregator.GetEvent<PeptideSelectedEvent>().Publish(new PeptidePayload(new Peptide { Id = 2, Sequence = "SLHTLFGDK" }) { ProteinState = Apo, Labeling = TenMinutes });
            Assert.Empty(viewModel.ParentRunResults);
        }

        [Fact]
        public void EditsPropagateToTheChosenScope()
        {
            var experiment = new Experiment();
            var result = new Result();
            var peptide = new Peptide { Id = 1, Sequence = "LVNEVTEFAK" };
            // Three run results, each differing from the selected run's apo 1-minute setting in
            // file, labeling or state, wrapped in validation view models with no aggregator.
            var others = new[]
            {
                AddRunResult(result, experiment, peptide, "b.mzML", Apo, OneMinute),
                AddRunResult(result, experiment, peptide, "c.mzML", Apo, TenMinutes),
                AddRunResult(result, experiment, peptide, "d.mzML", Holo, OneMinute),
            }.Select(rr => new ValidationRunResultViewModel(null, rr, false)).ToList();
            // The selected run is "a.mzML", which is in none of the wrapped run results, so the
            // Run scope matches nothing.
            var selectedRun = new Run("a.mzML", "a.mzML", Apo, OneMinute, experiment, null);

            string[] Files(ApplyChangesOption option) => ManualValidationViewModel
                .FilterRunResults(others, Apo, OneMinute, selectedRun, option).Select(vm => vm.FileName).ToArray();

            // Same state, any labeling: b and c.
            Assert.Equal(new[] { "b.mzML", "c.mzML" }, Files(ApplyChangesOption.ProteinState));
            // Same labeling, any state: b and d.
            Assert.Equal(new[] { "b.mzML", "d.mzML" }, Files(ApplyChangesOption.Labeling));
            // Same state and labeling: b only.
            Assert.Equal(new[] { "b.mzML" }, Files(ApplyChangesOption.ProteinStateAndLabeling));
            Assert.Empty(Files(ApplyChangesOption.Run));
            // AllRuns ignores state, labeling and run.
            Assert.Equal(3, Files(ApplyChangesOption.AllRuns).Length);
            // A value outside the handled options throws rather than returning an empty list.
            Assert.Throws<NotSupportedException>(() => Files((ApplyChangesOption)7));
        }
    }
}
