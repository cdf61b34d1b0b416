/*
 * Drives the manual validation screen for one processed Result. A ViewResultEvent builds a view
 * model for every run result, grouped by peptide, with replicates linked by labeling name, and it
 * picks the routine whose TypeId matches the result. PeptideSelectedEvent payloads and the protein
 * state and labeling selectors narrow these to PeptideRunResults and choose one of them as the
 * selected run result. When that selection is made, its spectrum, XIC or fragment spectrum is
 * loaded on demand. An edit to a run result is copied to sibling run results of the same peptide
 * as the propagation settings allow, and the whole set is re-executed on a progress dialog.
 * OnViewResult must run first, because selection and reprocessing both use the routine and run
 * results it sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using HXApp.Core;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Processing;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.UI.Controls;
using ObriRia.Core.Domain;

namespace HXApp.Modules.Validation.Views
{
    [Export]
    public class ManualValidationViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Every exported processing routine; OnViewResult picks the HXRoutineBase whose TypeId
        /// matches the result's stored routine.
        /// </summary>
        private readonly IEnumerable<IProcessingRoutine> _availableRoutines;
        /// <summary>
        /// Holds the propagation options that OnReprocess(object, EventArgs) reads; it is saved
        /// after the settings dialog closes.
        /// </summary>
        private readonly SettingsViewModel _settingsViewModel;

        /// <summary>
        /// Every run result view model of the current Result, across all peptides, states and
        /// labelings; it is the source for both PeptideRunResults and change propagation.
        /// </summary>
        private IList<RunResultViewModel> _runResults;
        /// <summary>
        /// The subset of _runResults for the selected peptide, protein state and labeling, ordered
        /// by file name.
        /// </summary>
        private IList<RunResultViewModel> _peptideRunResults;
        private RunResultViewModel _selectedPeptideRunResult;
        private HXRoutineBase _selectedRoutine;
        private Result _selectedResult;
        private Peptide _selectedPeptide;
        private Run _selectedRun;
        private IList<ProteinState> _proteinStates;
        private ProteinState _selectedProteinState;
        private IList<Labeling> _labelings;
        private Labeling _selectedLabeling;
        /// <summary>
        /// Names of results whose parameters window is currently open, so a second window for the
        /// same name is not opened.
        /// </summary>
        private readonly ISet<string> _openResultParameters;

        /// <summary>
        /// MEF supplies the event aggregator and all IProcessingRoutine exports through this
        /// constructor.
        /// </summary>
        [ImportingConstructor]
        public ManualValidationViewModel(
            IEventAggregator eventAggregator,
            [ImportMany] IEnumerable<IProcessingRoutine> availableRoutines)
        {
            _eventAggregator = eventAggregator;
            _availableRoutines = availableRoutines;

            // Both handlers run on the UI thread because they change bound properties.
            _eventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread);
            // The filter drops a ViewResultEvent whose result is the one already shown, so
            // republishing it does not rebuild every view model.
            _eventAggregator.GetEvent<ViewResultEvent>().Subscribe(this.OnViewResult, ThreadOption.UIThread, false, FilterResult);
            _openResultParameters = new HashSet<string>();

            _settingsViewModel = new SettingsViewModel();

            this.ParametersUsed = new DelegateCommand(this.OnParametersUsed);
            this.OpenSettings = new DelegateCommand(this.OnOpenSettings);
        }

        public DelegateCommand ParametersUsed { get; set; }
        public DelegateCommand OpenSettings { get; set; }

        #region Result, Run, Labeling, and ProteinState Properties

        /// <summary>
        /// Notifies bindings on assignment; OnViewResult writes the backing field directly instead.
        /// </summary>
        public Result SelectedResult
        {
            get
            {
                return this._selectedResult;
            }

            private set
            {
                this._selectedResult = value;
                this.NotifyPropertyChanged(() => this.SelectedResult);
            }
        }

        /// <summary>
        /// Besides notifying, assigning a peptide refilters PeptideRunResults and reselects the run
        /// result.
        /// </summary>
        public Peptide SelectedPeptide
        {
            get
            {
                return this._selectedPeptide;
            }

            private set
            {
                this._selectedPeptide = value;
                this.NotifyPropertyChanged(() => this.SelectedPeptide);
                UpdatePeptideRunResults();
            }
        }

        public Run SelectedRun
        {
            get
            {
                return this._selectedRun;
            }

            private set
            {
                this._selectedRun = value;
                this.NotifyPropertyChanged(() => this.SelectedRun);
            }
        }

        public IList<ProteinState> ProteinStates
        {
            get
            {
                return this._proteinStates;
            }

            set
            {
                this._proteinStates = value;
                this.NotifyPropertyChanged(() => this.ProteinStates);
            }
        }

        /// <summary>
        /// A null assignment is ignored, so a binding that clears the selector keeps the last
        /// state; a non-null value refilters the peptide run results.
        /// </summary>
        public ProteinState SelectedProteinState
        {
            get
            {
                return _selectedProteinState;
            }

            set
            {
                if (value == null)
                {
                    return;
                }

                _selectedProteinState = value;
                this.NotifyPropertyChanged(() => this.SelectedProteinState);
                UpdatePeptideRunResults();
            }
        }

        public IList<Labeling> Labelings
        {
            get
            {
                return this._labelings;
            }

            set
            {
                this._labelings = value;
                this.NotifyPropertyChanged(() => this.Labelings);
            }
        }

        /// <summary>
        /// Same rule as SelectedProteinState: null is ignored, and a new labeling refilters the
        /// peptide run results.
        /// </summary>
        public Labeling SelectedLabeling
        {
            get
            {
                return _selectedLabeling;
            }

            set
            {
                if (value == null)
                {
                    return;
                }

                _selectedLabeling = value;
                this.NotifyPropertyChanged(() => this.SelectedLabeling);
                UpdatePeptideRunResults();
            }
        }

        public HXRoutineBase RoutineUsed
        {
            get
            {
                return this._selectedRoutine;
            }

            private set
            {
                this._selectedRoutine = value;
                this.NotifyPropertyChanged(() => this.RoutineUsed);
            }
        }

        /// <summary>
        /// Created empty on first read, so readers never see null before a result is loaded.
        /// </summary>
        public IList<RunResultViewModel> RunResults
        {
            get { return _runResults ?? (_runResults = new List<RunResultViewModel>()); }
            set
            {
                _runResults = value;
                this.NotifyPropertyChanged(() => this.RunResults);
            }
        }

        public IList<RunResultViewModel> PeptideRunResults
        {
            get { return this._peptideRunResults ?? (this._peptideRunResults = new List<RunResultViewModel>()); }
            set
            {
                this._peptideRunResults = value;
                this.NotifyPropertyChanged(() => this.PeptideRunResults);
            }
        }

        /// <summary>
        /// Selecting a run result loads its missing data and publishes an ObjectSelectionEvent with
        /// it.
        /// </summary>
        public RunResultViewModel SelectedPeptideRunResult
        {
            get
            {
                return this._selectedPeptideRunResult;
            }
            set
            {
                // The early return stops UpdatePeptideRunResults from republishing the selection
                // when it assigns the item that is already selected.
                if (this._selectedPeptideRunResult == value)
                {
                    return;
                }

                this._selectedPeptideRunResult = value;

                // if the spectrum, xic, or fragment spectrum (if PeptideBasedHXDIA) has not been loaded yet, request the
                // routine to reprocess itself.
                if (this._selectedPeptideRunResult != null)
                {
                    // The lock is taken on the view model itself, so this check and reprocess pair
                    // is serialized with any other code that locks the same object.
                    lock (this._selectedPeptideRunResult)
                    {
                        // Relies on _selectedRoutine having been set by OnViewResult; the fragment
                        // spectrum is required only when the routine is the peptide DIA routine.
                        if (this._selectedPeptideRunResult.RunResult.Spectrum == null ||
                            this._selectedPeptideRunResult.RunResult.XIC == null ||
                            (this._selectedRoutine.TypeId == PeptideHXDIARoutine.StaticTypeId &&
                             this._selectedPeptideRunResult.RunResult.CachedFragmentSpectrum == null))
                        {
                            // Re-executes just this one item on the progress dialog, then raises
                            // its update event so the view redraws with the loaded data.
                            this.OnReprocess(new[] { this._selectedPeptideRunResult });
                            this._selectedPeptideRunResult?.RaiseUpdateDisplayEvent();
                        }

                        // The backing fields are written without notification; going through the
                        // SelectedPeptide setter would call UpdatePeptideRunResults again from
                        // inside this setter.
                        _selectedRun = _selectedPeptideRunResult?.RunResult?.Run;
                        _selectedPeptide = _selectedPeptideRunResult?.RunResult?.Peptide;
                    }
                }

                // This is published even for null, so listeners also learn that the selection was
                // cleared.
                this._eventAggregator.GetEvent<ObjectSelectionEvent>().Publish(this._selectedPeptideRunResult);
                this.NotifyPropertyChanged(() => this.SelectedPeptideRunResult);
            }
        }

        #endregion

        #region Peptide/Run Selection

        /// <summary>
        /// This is called when the selected peptide changes.  The idea is that we want to load the full spectra
        /// and XICs if not already loaded.
        /// </summary>
        private void OnPeptideSelected(PeptidePayload payload)
        {
            // A null payload empties the list; setting the selection to null then publishes a null
            // ObjectSelectionEvent.
            if (payload == null)
            {
                _selectedPeptide = null;
                PeptideRunResults = new List<RunResultViewModel>();
                SelectedPeptideRunResult = null;
                return;
            }

            // A null Run, ProteinState or Labeling in the payload keeps the previous value, so a
            // payload that carries only a peptide keeps the current filters.
            _selectedPeptide = payload.Peptide;

            if (payload.Run != null)
            {
                _selectedRun = payload.Run;
            }

            if (payload.ProteinState != null)
            {
                _selectedProteinState = payload.ProteinState;
            }

            if (payload.Labeling != null)
            {
                _selectedLabeling = payload.Labeling;
            }

            // The fields above were written directly to avoid three separate refilters; bindings
            // are notified here and the list is filtered once.
            NotifyPropertyChanged(() => SelectedRun);
            NotifyPropertyChanged(() => SelectedLabeling);
            NotifyPropertyChanged(() => SelectedProteinState);

            UpdatePeptideRunResults();

            // An empty property name is the INotifyPropertyChanged convention for refreshing every
            // binding.
            NotifyPropertyChanged(string.Empty);
        }

        #endregion

        #region Results Viewing

        /// <summary>
        /// Builds every view model for the result and restores the previous labeling and protein
        /// state by name where the new experiment has them.
        /// </summary>
        private void OnViewResult(Result result)
        {
            this._selectedResult = result;
            // The SetParameters call that follows dereferences the routine, so the result's
            // routine type needs a matching exported HXRoutineBase.
            this._selectedRoutine = _availableRoutines
                .Where(item => item is HXRoutineBase)
                .Cast<HXRoutineBase>()
                .FirstOrDefault(item => item.TypeId == this.SelectedResult.ProcessingRoutine.TypeId);

            // Loads the parameters stored with the result into the routine, so re-execution uses
            // the same settings as the original processing.
            this._selectedRoutine.SetParameters(this._selectedResult.ProcessingRoutine);

            ProteinStates = result.Experiment.ProteinStates.ToList();
            // Labelings are sorted by time, and equal times by percent; for example (10, 50%), (1,
            // 90%), (1, 10%) becomes (1, 10%), (1, 90%), (10, 50%).
            Labelings = result.Experiment.Labeling.OrderBy(item => item.LabelingTime).ThenBy(item => item.LabelingPercent).ToList();

            // If a labeling with the previously selected name exists, that instance is kept;
            // otherwise the first is chosen, or null when the experiment has no labelings.
            Labeling currentLabeling = Labelings.FirstOrDefault(l => l?.Name == _selectedLabeling?.Name);
            _selectedLabeling = currentLabeling ?? Labelings.FirstOrDefault();
            ProteinState currentState = ProteinStates.FirstOrDefault(s => s?.Name == _selectedProteinState?.Name);
            _selectedProteinState = currentState ?? ProteinStates.FirstOrDefault();

            // Groups the run result view models by peptide Id so that replicates can be linked
            // within each peptide.
            var peptideRunResultMap = new Dictionary<int, List<RunResultViewModel>>();
            foreach (RunResult item in result.RunResults)
            {
                if (!peptideRunResultMap.TryGetValue(item.Peptide.Id, out List<RunResultViewModel> list))
                {
                    list = new List<RunResultViewModel>();
                    peptideRunResultMap.Add(item.Peptide.Id, list);
                }

                // Each view model calls OnReprocess(object, EventArgs) when its own settings
                // change, which starts propagation.
                list.Add(new RunResultViewModel(_eventAggregator, item, result.SupportsRescuedDeuteration)
                {
                    ReprocessingEvent = this.OnReprocess
                });
            }

            foreach (KeyValuePair<int, List<RunResultViewModel>> runResultsPerPeptide in peptideRunResultMap)
            {
                // Within a peptide, replicates are grouped only by labeling name, across protein
                // states; with three runs labeled A and two labeled B, each A item gets two
                // neighbours and each B item gets one.
                var repliateMap = runResultsPerPeptide.Value.GroupBy(item => item.RunResult.Run.Labeling.Name, item => item);
                foreach (var replicates in repliateMap)
                {
                    foreach (RunResultViewModel viewModel in replicates)
                    {
                        viewModel.AdjacentReplicates = replicates.Where(item => item != viewModel).ToList();
                    }
                }
            }

            // Backing fields are set without notification; the empty-name notification below
            // refreshes them. The peptide list is cleared so items from the previous result are
            // not shown before the refilter.
            this._runResults = peptideRunResultMap.SelectMany(kvp => kvp.Value).ToList();
            this._peptideRunResults = new List<RunResultViewModel>();

            NotifyPropertyChanged(() => SelectedLabeling);
            NotifyPropertyChanged(() => SelectedProteinState);
            NotifyPropertyChanged(string.Empty);

            // Rebuilds PeptideRunResults against the new run results and chooses the selected
            // item.
            UpdatePeptideRunResults();
        }

        /// <summary>
        /// Rebuilds the peptide run results and keeps the same run file selected where possible.
        /// </summary>
        private void UpdatePeptideRunResults()
        {
            // only update peptide results if they exist.
            if (SelectedProteinState != null && SelectedLabeling != null)
            {
                // When no peptide is selected, the Id comparison is with null, so the list comes
                // out empty.
                PeptideRunResults = RunResults?
                    .Where(item =>
                    {
                        return item.RunResult.Peptide.Id == SelectedPeptide?.Id &&
                            item.RunResult.Run.Labeling.Name == SelectedLabeling.Name &&
                            item.RunResult.Run.ProteinState.Name == SelectedProteinState.Name;
                    })
                    .OrderBy(item => item.FileName)
                    .ToList();
            }

            // With no SelectedRun the first item matches; otherwise the item with the same file
            // name matches. For files f1, f2 and SelectedRun f2, the f2 item is chosen.
            RunResultViewModel matchingRun = PeptideRunResults?.FirstOrDefault(item => SelectedRun == null || item.FileName == SelectedRun.FileName );
            // If SelectedRun's file is not in the list, the first item is selected instead; if the
            // list is empty, the selection becomes null.
            if (matchingRun == null || SelectedPeptideRunResult != matchingRun)
            {
                SelectedPeptideRunResult = matchingRun ?? PeptideRunResults?.FirstOrDefault();
            }
        }

        #endregion

        #region Reprocessing

        /// <summary>
        /// Returns false for the result already displayed, which makes the ViewResultEvent
        /// subscription skip it.
        /// </summary>
        private bool FilterResult(Result result)
        {
            return SelectedResult != result;
        }

        #region Parameters Used

        /// <summary>
        /// Opens a non-modal parameters window for the current result, at most one per result name.
        /// </summary>
        private void OnParametersUsed()
        {
            if (SelectedResult == null || this._openResultParameters.Contains(this.SelectedResult.Name))
            {
                return;
            }

            var window = new ParametersUsedWindow(new ParametersUsedWindowViewModel(SelectedResult.Name, SelectedResult.StudioVersionAndTimeStamp, SelectedResult.ProcessingRoutine));
            window.Closed += OnParametersUsedWindowClosed;
            this._openResultParameters.Add(this.SelectedResult.Name);
            window.Show();
        }

        /// <summary>
        /// Reads the result name back from the window's view model to release its slot in
        /// _openResultParameters.
        /// </summary>
        private void OnParametersUsedWindowClosed(object sender, EventArgs e)
        {
            var window = (ParametersUsedWindow)sender;
            ParametersUsedWindowViewModel viewModel = (ParametersUsedWindowViewModel)window.DataContext;
            this._openResultParameters.Remove(viewModel.Name);
        }

        #endregion

        /// <summary>
        /// ShowDialog blocks until the window closes, and the settings are saved afterwards however
        /// it was closed.
        /// </summary>
        private void OnOpenSettings()
        {
            var window = new SettingsWindow(this._settingsViewModel);
            window.ShowDialog();
            this._settingsViewModel.Save();
        }

        /// <summary>
        /// Propagates the changes of a run result to the related run results and reprocesses them.
        /// </summary>
        private void OnReprocess(object sender, EventArgs e)
        {
            // Only a RunResultViewModel raises this; any other sender is ignored.
            RunResultViewModel selectedRunResultViewModel = sender as RunResultViewModel;
            if (selectedRunResultViewModel == null)
            {
                return;
            }

            // Candidates are every other run result of the same peptide, in any state, labeling or
            // run; each block below narrows them by its own propagation setting.
            var runResults = _runResults.Where(item => item.RunResult.Peptide.Id == selectedRunResultViewModel.RunResult.Peptide.Id)
                .Except(new[] { selectedRunResultViewModel })
                .ToList();

            // The sender is always reprocessed, and the set keeps an item that several blocks
            // match from being processed twice.
            var requireReprocessingSet = new HashSet<RunResultViewModel>();
            requireReprocessingSet.Add(selectedRunResultViewModel);

            // make reprocessing decisions based on changes
            if (selectedRunResultViewModel.RunResult.RequiresXICExtraction)
            {
                // The filter uses the currently selected state, labeling and run, not those of the
                // sender.
                foreach (RunResultViewModel item in FilterRunResults(runResults,
                    this._selectedProteinState, this._selectedLabeling, this._selectedRun,
                    this._settingsViewModel.PropagateXICMass))
                {
                    item.RunResult.RequiresXICExtraction = selectedRunResultViewModel.RunResult.RequiresXICExtraction;
                    item.RunResult.XicMass = selectedRunResultViewModel.RunResult.XicMass;
                    requireReprocessingSet.Add(item);
                }
            }

            if (selectedRunResultViewModel.RunResult.RequiresXICExtraction ||
                selectedRunResultViewModel.RunResult.RequiresMSExtraction)
            {
                foreach (RunResultViewModel item in FilterRunResults(runResults,
                    this._selectedProteinState, this._selectedLabeling, this._selectedRun,
                    this._settingsViewModel.PropagateRTRanges))
                {
                    item.RunResult.RequiresMSExtraction = selectedRunResultViewModel.RunResult.RequiresMSExtraction;
                    // Each target gets its own copy of the bin list, so later edits to one list do
                    // not change the other.
                    item.RunResult.SelectedFragmentationBins = new List<Range>(selectedRunResultViewModel.RunResult.SelectedFragmentationBins);
                    item.RunResult.StartRt = selectedRunResultViewModel.RunResult.StartRt;
                    item.RunResult.StopRt = selectedRunResultViewModel.RunResult.StopRt;
                    requireReprocessingSet.Add(item);
                }
            }

            if (selectedRunResultViewModel.RunResult.RequiresXICExtraction ||
                selectedRunResultViewModel.RunResult.RequiresMSExtraction ||
                selectedRunResultViewModel.RunResult.RequiresReCalculations)
            {
                // The four blocks below copy peak selection, deconvolution, EX1 and
                // used-in-calculation settings, each with its own scope setting.
                foreach (RunResultViewModel item in FilterRunResults(runResults,
                    this._selectedProteinState, this._selectedLabeling, this._selectedRun,
                    this._settingsViewModel.PropagatePeakSelections))
                {
                    item.RunResult.RequiresReCalculations = selectedRunResultViewModel.RunResult.RequiresReCalculations;
                    item.RunResult.IsotopicProfileOperation = selectedRunResultViewModel.RunResult.IsotopicProfileOperation;
                    item.RunResult.DeconvolutionIsotopicProfileOperation = selectedRunResultViewModel.RunResult.DeconvolutionIsotopicProfileOperation;
                    requireReprocessingSet.Add(item);
                }

                foreach (RunResultViewModel item in FilterRunResults(runResults,
                    this._selectedProteinState, this._selectedLabeling, this._selectedRun,
                    this._settingsViewModel.PropagateDeconvolutionSettings))
                {
                    item.RunResult.SkipDeconvolution = selectedRunResultViewModel.RunResult.SkipDeconvolution;
                    item.RunResult.RequiresReCalculations = selectedRunResultViewModel.RunResult.RequiresReCalculations;
                    item.RunResult.DeconvolutionType = selectedRunResultViewModel.RunResult.DeconvolutionType;
                    item.RunResult.DeconvolutionKaiserBeta = selectedRunResultViewModel.RunResult.DeconvolutionKaiserBeta;
                    item.RunResult.DeconvolutionIsotopicProfileOperation = selectedRunResultViewModel.RunResult.DeconvolutionIsotopicProfileOperation;
                    requireReprocessingSet.Add(item);
                }

                foreach (RunResultViewModel item in FilterRunResults(runResults,
                    this._selectedProteinState, this._selectedLabeling, this._selectedRun,
                    this._settingsViewModel.PropagateIsEX1))
                {
                    item.RunResult.RequiresReCalculations = selectedRunResultViewModel.RunResult.RequiresReCalculations;
                    item.RunResult.IsEx1 = selectedRunResultViewModel.RunResult.IsEx1;
                    requireReprocessingSet.Add(item);
                }

                foreach (RunResultViewModel item in FilterRunResults(runResults,
                    this._selectedProteinState, this._selectedLabeling, this._selectedRun,
                    this._settingsViewModel.PropagateUsedInCalculation))
                {
                    item.RunResult.RequiresReCalculations = selectedRunResultViewModel.RunResult.RequiresReCalculations;
                    item.RunResult.IsUsedInCalculation = selectedRunResultViewModel.RunResult.IsUsedInCalculation;
                    requireReprocessingSet.Add(item);
                }
            }

            // One progress dialog runs the sender and all affected siblings together.
            this.OnReprocess(requireReprocessingSet.ToList());

            // update the bindings for the run results
            foreach (RunResultViewModel runResult in requireReprocessingSet)
            {
                // Refreshes the displayed values of every view model that was changed or
                // reprocessed.
                runResult.UpdateBindings();
            }
        }

        /// <summary>
        /// Returns a lazy filter; the state, labeling or run that the option uses must be non-null,
        /// since it is dereferenced when the sequence is enumerated. An unknown option throws
        /// NotSupportedException.
        /// </summary>
        public static IEnumerable<RunResultViewModel> FilterRunResults(IEnumerable<RunResultViewModel> runResults, ProteinState state, Labeling labeling, Run run, ApplyChangesOption applyChangesOption)
        {
            switch (applyChangesOption)
            {
                case ApplyChangesOption.ProteinState:
                    return runResults.Where(rr => rr.RunResult.Run.ProteinState.Name == state.Name);
                case ApplyChangesOption.Labeling:
                    return runResults.Where(rr => rr.RunResult.Run.Labeling.Name == labeling.Name);
                case ApplyChangesOption.ProteinStateAndLabeling:
                    return runResults.Where(rr => rr.RunResult.Run.ProteinState.Name == state.Name && rr.RunResult.Run.Labeling.Name == labeling.Name);
                case ApplyChangesOption.Run:
                    // Run scope matches by file name, so only results from the same run file are
                    // changed.
                    return runResults.Where(rr => rr.RunResult.Run.FileName == run.FileName);
                case ApplyChangesOption.AllRuns:
                    return runResults;
                default:
                    throw new NotSupportedException($"ApplyChangesOption '{applyChangesOption}' not recognized.");
            }
        }

        /// <summary>
        /// Reports the status, then runs DoReprocess on a progress dialog owned by the main window
        /// with the list as its argument.
        /// </summary>
        private void OnReprocess(IList<RunResultViewModel> resultsToProcess)
        {
            this._eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Reprocessing");
            ProgressDialog window = new ProgressDialog("Processing") { Owner = Application.Current.MainWindow };
            window.RunWorkerThread(resultsToProcess, this.DoReprocess);
            this._eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");
        }

        /// <summary>
        /// Runs as the BackgroundWorker DoWork handler; the list arrives in e.Argument, and a null
        /// or empty list does nothing.
        /// </summary>
        private void DoReprocess(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            var resultsToProcess = e.Argument as IList<RunResultViewModel>;
            if (resultsToProcess != null && resultsToProcess.Any())
            {
                // make sure fragmentation extraction doesn't change spectra
                this.RoutineUsed.ReExecute(worker, this.SelectedResult, resultsToProcess.Select(item => item.RunResult).ToList(), false);
            }
        }

        #endregion
    }
}
