/*
 * Backs the manual validation screen for one Result. The user picks a protein state/reagent pair,
 * then a run file, then a peptide (arriving as PeptideSelectedEvent), and the matching run result
 * is reprocessed and wrapped for display. Threshold commands write new Q, signal-to-noise or
 * percent interpolation values into the result data, flag run results for recalculation and re-run
 * the whole routine behind a progress dialog. Selection changes are broadcast through the event
 * aggregator so that other views and the undo/redo store stay in step. The owner calls Unsubscribe
 * when the view is discarded.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using CLApp.Core;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using CLApp.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using SelvaTor.UI.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace CLApp.Modules.Validation.Views
{
    public class ManualValidationViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private ProteinStateReagentPair _stateReagentPair;
        private string _selectedFileName;
        private RunResultValidationWrapper _selectedRunResult;
        private double _percentInterpolationThreshold;
        /// <summary>
        /// Starts at the default, but the constructor may overwrite it from the stored MS-GF+
        /// parameters.
        /// </summary>
        private double _qCutoff = Constants.DefaultQValueCutoff;
        private double _snThreshold = Constants.DefaultConditionedFragmentSignalToNoiseThreshold;

        public ObservableCollection<string> AvailableRuns { get; } = new ObservableCollection<string>();

        public ManualValidationViewModel(
            Result result,
            CLRoutineBase routine,
            IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // A null on the result means no threshold was stored, so the default is used.
            _percentInterpolationThreshold = result.PercentInterpolationThreshold ?? Constants.DefaultPercentInterpolcationThreshold;

            var step = result.ProcessingRoutine.ProcessingSteps.Where(item => item.Key == "MS-GF+ Configuration").Select(item => item.Value).FirstOrDefault();
            if (step != null)
            {
                var qValueCutoff = step.Parameters.Where(item => item.Key == "CutoffQValue").FirstOrDefault();
                if (qValueCutoff != null)
                {
                    // If the stored text cannot be parsed, TryParse sets _qCutoff to 0 rather than
                    // keeping the default.
                    double.TryParse(qValueCutoff.Value, out _qCutoff);
                }
            }

            Result = result;
            RoutineUsed = routine;
            // Result and _eventAggregator must already be assigned, because the setter reads
            // Result.Experiment.Runs and publishes an event; First throws if the experiment has no
            // pairs. SelectedRunResult is still null here, so the chained SelectedRun setter only
            // records the first file name.
            SelectedStateReagentPair = AllStateReagentPairs.First();

            ParametersUsed = new DelegateCommand(OnParametersUsed);
            RecalculateAll = new DelegateCommand(OnRecalculateAll);
            ApplyQCutoff = new DelegateCommand(OnApplyQCutoff);
            ApplySNThreshold = new DelegateCommand(OnApplySNThreshold);
            ApplyPercentInterpolationThreshold = new DelegateCommand(OnApplyPercentInterpolationThreshold);

            // Subscribed last, so a peptide selection cannot be handled before the commands and
            // the initial pair exist; Unsubscribe removes it.
            _eventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread);
        }

        public DelegateCommand ParametersUsed { get; set; }

        public DelegateCommand RecalculateAll { get; set; }

        public DelegateCommand ApplyQCutoff { get; set; }

        public DelegateCommand ApplySNThreshold { get; set; }

        public DelegateCommand ApplyPercentInterpolationThreshold { get; set; }

        /// <summary>
        /// Gets the result.
        /// </summary>
        public Result Result { get; }

        /// <summary>
        /// Gets the processing routine.
        /// </summary>
        public CLRoutineBase RoutineUsed { get; }

        /// <summary>
        /// Gets all available pairs.
        /// </summary>
        public IEnumerable<ProteinStateReagentPair> AllStateReagentPairs
        {
            get { return Result.Experiment.AllStateReagentPairs; }
        }

        /// <summary>
        /// The Q cut off value.
        /// </summary>
        public double QCutoff
        {
            get { return _qCutoff; }
            set
            {
                _qCutoff = value;
                NotifyPropertyChanged(() => QCutoff);
            }
        }

        /// <summary>
        /// The SN cut off value.
        /// </summary>
        public double SNThreshold
        {
            get { return _snThreshold; }
            set
            {
                _snThreshold = value;
                NotifyPropertyChanged(() => SNThreshold);
            }
        }

        /// <summary>
        /// The percent interpolation cut off value.
        /// </summary>
        public double PercentInterpolationThreshold
        {
            get { return _percentInterpolationThreshold; }
            set
            {
                _percentInterpolationThreshold = value;
                NotifyPropertyChanged(() => PercentInterpolationThreshold);
            }
        }

        /// <summary>
        /// Gets and sets the selected state and reagent.
        /// </summary>
        public ProteinStateReagentPair SelectedStateReagentPair
        {
            get { return _stateReagentPair; }
            set
            {
                // Because of this early return, assigning the current pair again does nothing,
                // which also ends the StateReagentPairSelectedEvent round trip through
                // ValidationModule.
                if (_stateReagentPair == value)
                {
                    return;
                }

                _stateReagentPair = value;

                AvailableRuns.Clear();
                // Runs are matched by protein state name and reagent name, not by the pair
                // reference.
                var allRuns = Result.Experiment.Runs.Where(run => run.StateReagentPair.ProteinState.Name == _stateReagentPair.ProteinState.Name && run.StateReagentPair.Reagent.Name == _stateReagentPair.Reagent.Name);
                foreach (var run in allRuns)
                {
                    AvailableRuns.Add(run.FileName);
                }

                // Selects the pair's first file, or null when it has none; this happens before the
                // pair's change notification and event go out.
                SelectedRun = AvailableRuns.FirstOrDefault();

                NotifyPropertyChanged(() => SelectedStateReagentPair);

                _eventAggregator.GetEvent<StateReagentPairSelectedEvent>().Publish(_stateReagentPair);
            }
        }

        public string SelectedRun
        {
            get { return _selectedFileName; }
            set
            {
                if (_selectedFileName == value)
                {
                    return;
                }

                _selectedFileName = value;

                // A file change searches for a new run result only while one is shown; it then
                // looks for the same peptide's run result in the new file. Otherwise only the name
                // is kept, and the next peptide selection uses it.
                if (_selectedFileName != null && SelectedRunResult != null && SelectedStateReagentPair != null)
                {
                    // But find the new matching run result!!!
                    var selected = Result.LabellingResults.Where(item => item.ProteinState == SelectedStateReagentPair.ProteinState.Name && item.ReagentName == SelectedStateReagentPair.Reagent.Name).SelectMany(item => item.RunResults).FirstOrDefault(
                        rr => rr.Run.StateReagentPair.Reagent.Name == SelectedStateReagentPair.Reagent.Name && rr.Run.FileName == _selectedFileName && rr.Peptide == SelectedRunResult.RunResult.Peptide);
                    if (selected != null)
                    {
                        // Reprocessing comes before wrapping so the new wrapper is built over
                        // recalculated data.
                        Reprocess(selected);
                        SelectedRunResult = new RunResultValidationWrapper(selected, _eventAggregator);
                    }
                    else
                    {
                        // The peptide has no run result in the chosen file, so the selection is
                        // cleared rather than left showing the previous file's data.
                        SelectedRunResult = null;
                    }
                }

                NotifyPropertyChanged(() => SelectedRun);
            }
        }

        public RunResultValidationWrapper SelectedRunResult
        {
            get { return _selectedRunResult; }
            set
            {
                // Moving the handler from the old wrapper to the new one means only the current
                // selection can trigger HandleExternalReprocessingEvent.
                if (_selectedRunResult != null)
                {
                    _selectedRunResult.ReprocessingEvent -= HandleExternalReprocessingEvent;
                }

                if (value != null)
                {
                    value.ReprocessingEvent += HandleExternalReprocessingEvent;
                }

                // There is no equality check, so every assignment, even of the same wrapper or of
                // null, clears undo/redo and publishes ObjectSelectionEvent again.
                _selectedRunResult = value;

                // Clear the undo redo container.
                _eventAggregator.GetEvent<ClearAllUndoRedoCommandsEvent>().Publish(null);

                _eventAggregator.GetEvent<ObjectSelectionEvent>().Publish(_selectedRunResult);
                NotifyPropertyChanged(() => SelectedRunResult);
            }
        }

        public void Unsubscribe()
        {
            // Only the PeptideSelectedEvent subscription is removed; ValidationModule calls this
            // when the project closes.
            _eventAggregator.GetEvent<PeptideSelectedEvent>().Unsubscribe(OnPeptideSelected);
        }

        private void OnParametersUsed()
        {
            var window = new ParametersUsedWindow(new ParametersUsedWindowViewModel(Result.Name, Result.StudioVersionAndTimeStamp, Result.ProcessingRoutine));
            window.Show();
        }

        private void OnRecalculateAll()
        {
            // Mark all as requiring recalculation - this is what would happen on re-route so don't clear cache.
            foreach (var item in Result.LabellingResults.SelectMany(item => item.RunResults))
            {
                item.RequiresReCalculations = true;
            }

            // The loop above only sets flags; the recalculation itself is done by ReExecuteAll
            // inside ReprocessAll.
            ReprocessAll();
        }

        private void OnApplyQCutoff()
        {
            foreach (var item in Result.LabellingResults.SelectMany(item => item.RunResults))
            {
                var requiresReCalculation = false;
                foreach (var state in item.States)
                {
                    foreach (var psm in state.Value.PSMs)
                    {
                        // The cutoff is inclusive: with a cutoff of 0.01, PSMs with Q 0.005 or
                        // 0.01 are used and one with Q 0.02 is left out.
                        psm.IsUsedInCalculation = psm.Q <= _qCutoff;
                        requiresReCalculation = true;
                    }
                }

                // A run result is flagged only if it has at least one PSM in some state; one with
                // none is set to false even if it was flagged before.
                item.RequiresReCalculations = requiresReCalculation;
            }

            // On re-route, we need to recalculate ones that have been modified.
            // Let each user control listen to the Q Cut off and then decide whether they needed to recalculate.
            // Otherwise re-route will never be completed since people will say that the Q value has changed.
            ReprocessAll();

            // Published after reprocessing, so listeners hear of the new cutoff once the data has
            // already been recalculated.
            _eventAggregator.GetEvent<PSMQValueCutoffChanged>().Publish(_qCutoff);
        }

        private void OnApplySNThreshold()
        {
            foreach (var item in Result.LabellingResults.SelectMany(item => item.RunResults))
            {
                // Every run result gets the same threshold from this screen.
                item.ConditionedFragmentSignalToNoiseTheshold = _snThreshold;

                // Mark them all for recalculations since they have to be done anyway.
                // On re-route, they will be recaculated.
                item.RequiresReCalculations = true;
            }

            ReprocessAll();
        }

        private void OnApplyPercentInterpolationThreshold()
        {
            // The percent interpolation threshold is stored once on the Result rather than on each
            // run result.
            Result.PercentInterpolationThreshold = PercentInterpolationThreshold;

            // Mark them all for recalculations since they have to be done anyway.
            // On re-route, they will be recaculated.
            foreach (var item in Result.LabellingResults.SelectMany(item => item.RunResults))
            {
                item.RequiresReCalculations = true;
            }

            ReprocessAll();
        }

        private void OnPeptideSelected(CLPeptide peptide)
        {
            // A pair and a file are needed to narrow the search; with either missing the selection
            // is ignored and the current run result stays.
            if (peptide == null || SelectedStateReagentPair == null || SelectedRun == null)
            {
                return;
            }

            // A run result matches only if it sits in a labelling result for the selected state
            // and reagent names, its peptide agrees on sequence, start, stop, modified sequence,
            // charge, protein name and elemental modifications, and its run file is the selected
            // one.
            var selected = Result.LabellingResults.Where(item => item.ProteinState == SelectedStateReagentPair.ProteinState.Name && item.ReagentName == SelectedStateReagentPair.Reagent.Name).SelectMany(item => item.RunResults).FirstOrDefault(
                r =>
                    r.Peptide.Sequence == peptide.Sequence &&
                    r.Peptide.AminoAcidStart == peptide.AminoAcidStart &&
                    r.Peptide.AminoAcidStop == peptide.AminoAcidStop &&
                    r.Peptide.SequenceWithModifications == peptide.SequenceWithModifications &&
                    r.Peptide.Charge == peptide.Charge &&
                    r.Peptide.Protein.Name == peptide.Protein.Name &&
                    r.Peptide.ElementalModifications == peptide.ElementalModifications &&
                    (SelectedRun == null || r.Run.FileName == SelectedRun));
            if (selected != null)
            {
                // Selecting the peptide already shown skips reprocessing and keeps the existing
                // wrapper, so undo/redo is not cleared.
                if (SelectedRunResult == null || !Equals(SelectedRunResult.RunResult, selected))
                {
                    Reprocess(selected);
                    SelectedRunResult = new RunResultValidationWrapper(selected, _eventAggregator);
                }
            }
            else
            {
                // The peptide has no run result in this file, so the detail view is emptied.
                SelectedRunResult = null;
            }
        }

        private void Reprocess(RunResult runResult)
        {
            if (runResult == null)
            {
                return;
            }

            _eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Reprocessing");

            var progressWindow = new ProgressDialog("Processing") { Owner = Application.Current.MainWindow };
            // The run result is passed as the worker argument and read back from
            // DoWorkEventArgs.Argument in DoReprocess; Ready is published once RunWorkerThread
            // returns.
            progressWindow.RunWorkerThread(runResult, DoReprocess);

            _eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");
        }

        private void DoReprocess(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            var runResult = e.Argument as RunResult;
            if (runResult == null)
            {
                return;
            }

            // Loads the parameters stored with the Result into the routine before re-executing, so
            // reprocessing uses the result's settings and not whatever the routine last held.
            RoutineUsed.SetParameters(Result.ProcessingRoutine);
            RoutineUsed.ReExecute(worker, Result, runResult);
        }

        private void ReprocessAll()
        {
            _eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Reprocessing everything");

            var progressWindow = new ProgressDialog("Processing") { Owner = Application.Current.MainWindow };
            // No argument is passed, since DoReprocessAll works over the whole Result.
            progressWindow.RunWorkerThread(null, DoReprocessAll);

            // Refreshes the shown wrapper, whose run result ReExecuteAll may have recalculated.
            SelectedRunResult?.UpdateVisuals();

            _eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");
        }

        private void DoReprocessAll(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            RoutineUsed.SetParameters(Result.ProcessingRoutine);
            RoutineUsed.ReExecuteAll(worker, Result);
        }

        private void HandleExternalReprocessingEvent(object sender, System.EventArgs e)
        {
            if (sender is RunResultValidationWrapper wrapper)
            {
                // Only this wrapper's run result is reprocessed; the wrapper itself stays selected
                // rather than being replaced.
                Reprocess(wrapper.RunResult);
            }
        }
    }
}
