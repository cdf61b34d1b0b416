/*
 * Loads one Result into a manual-validation screen: every run result is wrapped in a
 * ValidationWrapper, listed as a candidate and filed in a per-run-source index keyed by
 * monoisotopic mass. After loading, the constructor picks the first state/concentration pair,
 * which refills the run list and selects its first run, and only then subscribes to aggregator
 * events. When a run result is selected through the aggregator, it may be reprocessed behind a
 * progress dialog, becomes SelectedRunResult (whose setter moves the wrapper event handlers and
 * fills its related results from a mass window), and is colored in the molecular viewer. The
 * viewer handle is shared state set by the loaded and closed events; viewer work from selections
 * and sites mostly runs inside started tasks.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Modules.Validation.Controls;
using CrossLink.Modules.Validation.Controls.RetentionTimeNormalizationControl;
using CrossLink.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Processing;
using SelvaTor.UI.Controls;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core;
using ObriRia.Core.Domain;
using ObriRia.Modules.MolecularViewer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace CrossLink.Modules.Validation.Views
{
	public class ManualValidationViewModel : ViewModelBase
	{
		private readonly IDocumentManager _documentManager;
		private readonly IEventAggregator _eventAggregator;
		private readonly CrossLinkRoutineBase _routineUsed;
		private readonly Result _result;

		private IMolecularViewerHandle _molecularViewer;

		private string _title;

		/// <summary>
		/// _runResults and _candidates receive the same wrappers in the same order from
		/// DoInitialize; the dictionary holds one mass index per run source Identifier, and
		/// OnRunResultSelected and SetRelevantRunResults look wrappers up there.
		/// </summary>
		private readonly List<ValidationWrapper> _runResults;
		private readonly ObservableCollection<ValidationWrapper> _candidates;
		private readonly Dictionary<string, HashMassIndex<ValidationWrapper>> _runMonoisotopicIndex;

		/// <summary>
		/// Only the SelectedRunResult setter should assign this, because it also moves the event
		/// handlers from the old wrapper to the new one.
		/// </summary>
		private ValidationWrapper _selectedRunResult;

		public ObservableCollection<string> AvailableRuns { get; } = new ObservableCollection<string>();
		private string _selectedFileName;

		private ProteinStateConcentrationPair _stateConcentrationPair;

		readonly List<Color> CategoricalPalette = new List<Color>
		{
			Color.FromArgb(255, 105, 41, 196),
			Color.FromArgb(255, 17, 146, 232),
			Color.FromArgb(255, 0, 93, 93),
			Color.FromArgb(255, 250, 210, 1),
			Color.FromArgb(255, 00, 45, 156),
			Colors.Green,
			Color.FromArgb(255, 025, 128, 056)
		};

		readonly List<Color> ComplementaryPalette = new List<Color>
		{
			Colors.Green,
			Color.FromArgb(255, 105, 41, 196),
			Colors.LimeGreen,
			Color.FromArgb(255, 00, 045, 156),
			Color.FromArgb(255, 250, 210, 1),
			Color.FromArgb(255, 00, 093, 093),
			Color.FromArgb(255, 119, 085, 208),
			Color.FromArgb(255, 17, 146, 232),
			Color.FromArgb(255, 68, 085, 221),
			Colors.Fuchsia
		};

		/// <summary>
		/// Used by SetRelevantRunResults to color related results whose BestFragmentRT differs from
		/// the selected one, picked by position modulo the seven entries.
		/// </summary>
		readonly List<Color> GreenLtDkAlternatingPalette = new List<Color>
		{
			Colors.OliveDrab,
			Colors.Chartreuse,
			Colors.Green,
			Colors.LawnGreen,
			Colors.DarkGreen,
			Colors.LimeGreen,
			Colors.ForestGreen
		};

		/// <summary>
		/// Raised only by HandleUpdateEvent, with this view model as sender and null arguments,
		/// when the updating wrapper is the current selection.
		/// </summary>
		public EventHandler UpdateGraphs { get; set; }

		/// <summary>
		/// Order matters here: the collections must exist before Initialize fills them, the run
		/// list is filled only after loading, and Subscribe runs last so no selection event is
		/// handled while the wrappers and indexes are still empty.
		/// </summary>
		public ManualValidationViewModel(Result result, IDocumentManager documentManager, IEventAggregator eventAggregator, CrossLinkRoutineBase routine)
		{
			_eventAggregator = eventAggregator;
			_result = result;
			Title = _result.Name;
			_routineUsed = routine;
			_documentManager = documentManager;

			ParametersUsed = new DelegateCommand(OnParametersUsed);

			ScoreDistribution = new DelegateCommand(OnScoreDistribution);
			RTCorrelationPlot = new DelegateCommand(OnRTCorrelation);
			MassAccuracyPlot = new DelegateCommand(OnMassAccuracy);
			IdentificationDensityPlot = new DelegateCommand(OnIdentificationDensity);

			MolecularViewerController = new DelegateCommand(OnMolecularViewerController);

			ReprocessAll = new DelegateCommand(OnReprocessAll);

			_runResults = new List<ValidationWrapper>();
			_candidates = new ObservableCollection<ValidationWrapper>();
			_runMonoisotopicIndex = new Dictionary<string, HashMassIndex<ValidationWrapper>>();

			_selectedRunResult = null;

			Initialize();

			// With no pairs this is null; the setter then returns at once because the stored pair
			// is also null, so AvailableRuns stays empty and no run is selected.
			SelectedStateConcentrationPair = AllStateConcentrationPairs.FirstOrDefault();

			Subscribe();
		}

		#region Commands

		public DelegateCommand ParametersUsed { get; set; }

		public DelegateCommand ScoreDistribution { get; set; }
		public DelegateCommand RTCorrelationPlot { get; set; }
		public DelegateCommand MolecularViewerController { get; set; }
		public DelegateCommand MassAccuracyPlot { get; set; }
		public DelegateCommand IdentificationDensityPlot { get; set; }

		public DelegateCommand ReprocessAll { get; set; }

		#endregion
		
		#region Public Properties

		/// <summary>
		///     Gets what result this validation is based on
		/// </summary>
		public Result Result => _result;

		public List<ValidationWrapper> AllRunResults => _runResults;

		public ObservableCollection<ValidationWrapper> Candidates => _candidates;

		/// <summary>
		///     Gets what routine was used to generate this manual validation
		/// </summary>
		public CrossLinkRoutineBase RoutineUsed => _routineUsed;

		public string Title { get { return _title; } set { _title = value; NotifyPropertyChanged(() => Title); } }

		public IEnumerable<ProteinStateConcentrationPair> AllStateConcentrationPairs => Result.Experiment.AllStateConcentrationPairs;

		/// <summary>
		/// The setter publishes StateConcentrationPairSelectedEvent and rebuilds AvailableRuns, but
		/// raises no property-changed notification itself.
		/// </summary>
		public ProteinStateConcentrationPair SelectedStateConcentrationPair {
			get {
				return _stateConcentrationPair;
			}
			set {
				if (_stateConcentrationPair == value) {
					return;
				}
				// Two distinct objects with the same ToString text count as the same pair, so
				// re-selecting an equal copy neither republishes nor resets the run list.
				if (_stateConcentrationPair != null && value != null) {
				    if (_stateConcentrationPair.ToString() == value.ToString()) {
				        return;
				    }
				}
				_stateConcentrationPair = value;

				_eventAggregator.GetEvent<StateConcentrationPairSelectedEvent>().Publish(_stateConcentrationPair);
				
				AvailableRuns.Clear();
				// Runs are matched to the pair by ProteinState name and RunGroup name, not by
				// reference, and listed by their sample file name.
				foreach (var run in Result.Experiment.Runs.Where(run => run.ProteinState.Name == _stateConcentrationPair.ProteinState.Name &&
				                                                run.RunGroup.Name == _stateConcentrationPair.RunGroup.Name))
				{
					AvailableRuns.Add(run.Sample.FileName);
				}
				// Selects the first matching file, or null when no run matches, which SelectedRun
				// publishes as a cleared selection.
				SelectedRun = AvailableRuns.FirstOrDefault();
			}
		}
		
		public string SelectedRun {
			get {
				return _selectedFileName;
			}
			set {
				if (_selectedFileName == value) {
					return;
				}
				_selectedFileName = value;
				NotifyPropertyChanged(() => SelectedRun);
				// Every change is published as RunSelectedEvent, with null when the run is
				// cleared.
				if (_selectedFileName != null) {
					_eventAggregator.GetEvent<RunSelectedEvent>().Publish(_selectedFileName);
				} else {
					_eventAggregator.GetEvent<RunSelectedEvent>().Publish(null);
				}
			}
		}

		public ValidationWrapper SelectedRunResult {
			get {
				return _selectedRunResult;
			}
			set {
				// Wrappers are compared through their RunResult, so a different wrapper around the
				// same run result is ignored, and null replacing null returns without clearing
				// undo/redo.
				if (_selectedRunResult?.RunResult == value?.RunResult) {
					return;
				}

				// Detaching from the old wrapper and each of its FilteredResults keeps the old
				// selection from triggering reprocessing, graph updates or site coloring after it
				// has been replaced.
				if (_selectedRunResult != null) {
					_selectedRunResult.ReprocessingEvent -= HandleExternalReprocessingEvent;
					_selectedRunResult.UpdateEvent -= HandleUpdateEvent;
					_selectedRunResult.CrossLinkSiteSelectedEvent -= HandleCrossLinkSiteSelectedEvent;
					foreach (var rel in _selectedRunResult.FilteredResults) {
						rel.ReprocessingEvent -= HandleExternalReprocessingEvent;
						rel.UpdateEvent -= HandleUpdateEvent;
						rel.CrossLinkSiteSelectedEvent -= HandleCrossLinkSiteSelectedEvent;
					}
				}

				_selectedRunResult = value;
				if (_selectedRunResult != null) {
					_selectedRunResult.ReprocessingEvent += HandleExternalReprocessingEvent;
					_selectedRunResult.UpdateEvent += HandleUpdateEvent;
					_selectedRunResult.CrossLinkSiteSelectedEvent += HandleCrossLinkSiteSelectedEvent;

					// Related results are filled before the FilteredResults loop below attaches
					// handlers to that wrapper's FilteredResults.
					SetRelevantRunResults(_selectedRunResult);

					foreach (var rel in _selectedRunResult.FilteredResults) {
						rel.ReprocessingEvent += HandleExternalReprocessingEvent;
						rel.UpdateEvent += HandleUpdateEvent;
						rel.CrossLinkSiteSelectedEvent += HandleCrossLinkSiteSelectedEvent;
					}
				}
				// Undo/redo history is cleared on every accepted change, including when the
				// selection becomes null.
				_eventAggregator.GetEvent<ClearAllUndoRedoCommandsEvent>().Publish(null);
				NotifyPropertyChanged(() => SelectedRunResult);
			}
		}

		/// <summary>
		/// Runs once per wrapper: if RelevantResults already has items nothing is recomputed, and
		/// if the wrapper's run source has no index the list is left as it is.
		/// </summary>
		private void SetRelevantRunResults(ValidationWrapper wrapper) {
			if (wrapper.RelevantResults != null && wrapper.RelevantResults.Any()) {
				return;
			}
			HashMassIndex<ValidationWrapper> monoToMass;
			if (!_runMonoisotopicIndex.TryGetValue(wrapper.RunResult.Run.Source.Identifier, out monoToMass)) {
				return;
			}
			// The search window is asymmetric, from two below to five above the peptide mass; for
			// a mass of 2000 it spans the bins holding 1998 through 2005, both ends included.
			int leftWindow = monoToMass.GetBin(wrapper.RunResult.LinkedPeptide.MonoIsotopicMass - 2);
			int rightWindow = monoToMass.GetBin(wrapper.RunResult.LinkedPeptide.MonoIsotopicMass + 5);
			var relevants = new HashSet<ValidationWrapper>();
			for (int idx = leftWindow; idx <= rightWindow; idx++) {
				// A neighbour counts as related when it is not the wrapper itself and either has
				// the same ModifiedPeptidePairKey(true) or exactly the same BestFragmentRT; the
				// index from Select restarts at zero in each bin.
				foreach ( var tuple in monoToMass.GetValues(idx).Where(item => item != wrapper && 
				                                                               ((item.RunResult.LinkedPeptide.ModifiedPeptidePairKey(true) == wrapper.RunResult.LinkedPeptide.ModifiedPeptidePairKey(true)) || item.RunResult.BestFragmentRT == wrapper.RunResult.BestFragmentRT))
				                               .Select((x, i) => (x, i))) {
					var item = tuple.Item1;
					var index = tuple.Item2;
					// Related items with a different BestFragmentRT cycle through the green
					// palette by their index in the bin (index 8 gives 8 % 7 = 1, Chartreuse);
					// items sharing the selected BestFragmentRT are red.
					var sbrush = item.RunResult.BestFragmentRT != wrapper.RunResult.BestFragmentRT ? 
						new SolidColorBrush(GreenLtDkAlternatingPalette[index % GreenLtDkAlternatingPalette.Count]) { Opacity = 1} : 
						Brushes.Red;
					// Each related entry is a new wrapper around the neighbour's RunResult
					// carrying the chosen color, not the indexed wrapper itself.
					relevants.Add(new ValidationWrapper(item.RunResult, _result, sbrush.Color, _eventAggregator));
				}
			}
			wrapper.RelevantResults = new ObservableCollection<ValidationWrapper>(relevants);
			if (wrapper.ComplementaryResults.Any()) {
				// Fragment retention times from complementary results are appended to the
				// wrapper's own and duplicates removed with Distinct.
				wrapper.FragmentRetentionTimes = wrapper.FragmentRetentionTimes.Concat(wrapper.ComplementaryResults.SelectMany(x => x.FragmentRetentionTimes)).Distinct().ToList();
			}
		}

		public void Subscribe()
		{
			// Unsubscribing first lets Subscribe be called repeatedly without registering any
			// handler twice.
			Unsubscribe();

			// Run selection is handled on the UI thread because reprocessing shows a progress
			// dialog; site selection is handled on a background thread, and the viewer commands
			// below are run inside tasks.
			_eventAggregator.GetEvent<RunResultSelectedEvent>().Subscribe(OnRunResultSelected, ThreadOption.UIThread);
			_eventAggregator.GetEvent<MolecularViewerLoadedEvent>().Subscribe(OnMolecularViewerOpened);
			_eventAggregator.GetEvent<MolecularViewerClosedEvent>().Subscribe(OnMolecularViewerClosed);
			_eventAggregator.GetEvent<CrossLinkSiteSelectedEvent>().Subscribe(OnSiteSelected, ThreadOption.BackgroundThread);
		}

		public void Unsubscribe()
		{
			_eventAggregator.GetEvent<RunResultSelectedEvent>().Unsubscribe(OnRunResultSelected);
			_eventAggregator.GetEvent<MolecularViewerLoadedEvent>().Unsubscribe(OnMolecularViewerOpened);
			_eventAggregator.GetEvent<MolecularViewerClosedEvent>().Unsubscribe(OnMolecularViewerClosed);
			_eventAggregator.GetEvent<CrossLinkSiteSelectedEvent>().Unsubscribe(OnSiteSelected);
		}

		/// <summary>
		/// A null wrapper is ignored; otherwise the status bar shows Reprocessing, the work runs
		/// through DoReprocess on the dialog's worker, and Ready is published after RunWorkerThread
		/// returns.
		/// </summary>
		public void Reprocess(ValidationWrapper runResult)
		{
			if (runResult == null) {
				return;
			}
			_eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Reprocessing");

			var ld = new ProgressDialog("Loading Data...") { Owner = Application.Current.MainWindow };
			ld.RunWorkerThread(runResult, DoReprocess);

			_eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");
		}

		/// <summary>
		/// Raised by the selected wrapper or one of its FilteredResults; senders that are not
		/// wrappers are ignored.
		/// </summary>
		private void HandleExternalReprocessingEvent(object sender, EventArgs e) {
			if (sender is ValidationWrapper rr) {
				Reprocess(rr);
			}
		}

		/// <summary>
		/// Runs on the progress dialog's BackgroundWorker, which is handed to ReExecute along with
		/// the result and the wrapper's run result.
		/// </summary>
		private void DoReprocess(object sender, DoWorkEventArgs e) {
			var worker = (BackgroundWorker)sender;
			if (e.Argument != null && e.Argument is ValidationWrapper) {
				var rr = e.Argument as ValidationWrapper;
				// The routine is given the result's stored ProcessingRoutine before re-executing,
				// so reprocessing uses the parameters recorded with this result.
				RoutineUsed.SetParameters(_result.ProcessingRoutine);
				RoutineUsed.ReExecute(worker, _result, rr.RunResult);
			}
		}

		#endregion

		/// <summary>
		/// Wraps DoInitialize in a progress dialog, bracketed by Loading Result... and Ready status
		/// messages.
		/// </summary>
		private void Initialize()
		{
			_eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Loading Result...");

			var ld = new ProgressDialog("Loading Result...") { Owner = Application.Current.MainWindow };
			ld.RunWorkerThread(null, DoInitialize);

			_eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");
		}

		/// <summary>
		/// Runs on the dialog's worker thread; each run's source gets its index the first time that
		/// source is seen, and every wrapper starts out black.
		/// </summary>
		private void DoInitialize(object sender, DoWorkEventArgs e)
		{
			foreach (var runResult in _result.RunResults) {
				HashMassIndex<ValidationWrapper> monoisotopicIndex;
				if (!_runMonoisotopicIndex.TryGetValue(runResult.Run.Source.Identifier, out monoisotopicIndex)) {
					monoisotopicIndex = new HashMassIndex<ValidationWrapper>(0.1);
					_runMonoisotopicIndex.Add(runResult.Run.Source.Identifier, monoisotopicIndex);
				}
				var rr = new ValidationWrapper(runResult, _result, Colors.Black, _eventAggregator);
				_candidates.Add(rr);
				_runResults.Add(rr);
				// The wrapper is filed under its linked peptide's monoisotopic mass, the value
				// SetRelevantRunResults windows around.
				monoisotopicIndex.Add(rr.RunResult.LinkedPeptide.MonoIsotopicMass, rr);
			}
		}

		private void OnParametersUsed()
		{
			var wndw = new ParametersUsedWindow(new ParametersUsedWindowViewModel(_result.Name, _result.StudioVersionAndTimeStamp, _result.ProcessingRoutine));
			wndw.Show();
		}

		private void OnRTCorrelation()
		{
			var rtsumplot = new RetentionTimeSummaryPlots(new RTNormalizationVM(_result));
			rtsumplot.Show();
		}

		private void OnScoreDistribution()
		{
			// The score distribution window is opened for the currently selected run file, which
			// may be null, and shows the first available distribution at once.
			var vm = new ScoreDistributionVM(_result, _eventAggregator, SelectedRun);
			var scoreDist = new ScoreDistributionView(vm);
			scoreDist.ChangeScoreDistDataSeries(vm.AvailableScoreDistributions.FirstOrDefault());
			scoreDist.Show();
		}

		private void OnMassAccuracy()
		{
			var massaccplot = new MassAccuracyPlotView(new MassAccuracyPlotVM(_result));
			massaccplot.Show();
		}

		private void OnIdentificationDensity()
		{
			var densityPlot = new IdentificationDensityControlView(new IdentificationDensityControlVM(_result));
			densityPlot.Show();
		}

		private void OnMolecularViewerController()
		{
			// Distinct PDB file paths of all proteins are joined with semicolons into one message;
			// the viewer reports back through MolecularViewerLoadedEvent, which sets
			// _molecularViewer.
			var pdbs = string.Join(";", _result.Experiment.Proteins.Select(item => item.PDBFilePath).Distinct());
			_eventAggregator.GetEvent<OpenMolecularViewerEvent>().Publish(pdbs);
		}

		private void OnRunResultSelected(RunResult runResult)
		{
			if (runResult != null) {
				// The run's source must have been indexed by DoInitialize; the dictionary indexer
				// has no fallback for an unknown identifier.
				var monoisotopicIndex = _runMonoisotopicIndex[runResult.Run.Source.Identifier];
				// Only the single bin for runResult.MonoIsotopicMass is searched, and the wrapper
				// is matched by RunResult reference.
				var value = monoisotopicIndex.GetValues(monoisotopicIndex.GetBin(runResult.MonoIsotopicMass)).FirstOrDefault(item => item.RunResult == runResult);
				// Reprocessing happens before the selection changes and only when a wrapper was
				// found and differs from the current one, so re-selecting the same result does not
				// reprocess it.
				if (SelectedRunResult != value && value != null) {
					Reprocess(value);
				}

				// An unmatched run result leaves value null, which clears the selection.
				SelectedRunResult = value;
				if (SelectedRunResult != null) {
					ColorSelectedResultOnMolecularViewer(SelectedRunResult.RunResult);
				}
			}
			else {
				SelectedRunResult = null;
			}
		}

		/// <summary>
		/// Does nothing while no viewer is open; a peptide whose protein has no PDB structure
		/// reference is colored on chain "all".
		/// </summary>
		private void ColorSelectedResultOnMolecularViewer(RunResult runResult) {
			if (_molecularViewer == null) {
				return;
			}
			var strs = new List<Tuple<string, string>>();
			var chainA = string.IsNullOrEmpty(runResult.LinkedPeptide.AlphaPeptide.Protein.PDBStructureReference) ? "all" : runResult.LinkedPeptide.AlphaPeptide.Protein.PDBStructureReference;
			strs.Add(new Tuple<string, string>(runResult.LinkedPeptide.AlphaPeptide.Sequence, chainA));
			if (runResult.LinkedPeptide.BetaPeptide != null) {
				var chainB = string.IsNullOrEmpty(runResult.LinkedPeptide.BetaPeptide.Protein.PDBStructureReference) ? "all" : runResult.LinkedPeptide.BetaPeptide.Protein.PDBStructureReference;
				strs.Add(new Tuple<string, string>(runResult.LinkedPeptide.BetaPeptide.Sequence, chainB));
			}

			var aranges = new List<Tuple<Range, string>>();
			var branges = new List<Tuple<Range, string>>();

			aranges.Add(new Tuple<Range, string>(new Range(runResult.LinkedPeptide.AlphaPeptide.AminoAcidStart,runResult.LinkedPeptide.AlphaPeptide.AminoAcidStop), chainA));
			if (runResult.LinkedPeptide.BetaPeptide != null) {
				var chainB = string.IsNullOrEmpty(runResult.LinkedPeptide.BetaPeptide.Protein.PDBStructureReference) ? "all" : runResult.LinkedPeptide.BetaPeptide.Protein.PDBStructureReference;
				branges.Add(new Tuple<Range, string>(new Range(runResult.LinkedPeptide.BetaPeptide.AminoAcidStart,runResult.LinkedPeptide.BetaPeptide.AminoAcidStop), chainB));
			}
			
			// The viewer calls run in a started task; link, distance and pick objects are deleted
			// and the whole structure whitened first, so only the newly selected peptides stay
			// colored, and alpha is colored after beta.
			Task t = new Task(() => {
				_molecularViewer.CustomCommand("delete link; delete dist; delete pk1; delete pk2; color white, all", false, TimeSpan.FromMilliseconds(50));
				if (branges.Any()) {
					_molecularViewer.ColorAminoAcidRanges(branges, (Color)Application.Current.Resources["XLBetaColor"]); // XL Beta Color
				}
				_molecularViewer.ColorAminoAcidRanges(aranges, (Color)Application.Current.Resources["XLAlphaColor"]); // XL Alpha Color
			});
			t.Start();
		}

		/// <summary>
		/// Updates from related or filtered results that are not the selected wrapper do not redraw
		/// the graphs.
		/// </summary>
		private void HandleUpdateEvent(object sender, EventArgs e) {
			if (sender as ValidationWrapper == SelectedRunResult) {
				UpdateGraphs?.Invoke(this, null);
			}
		}

		/// <summary>
		/// Unlike ColorSelectedResultOnMolecularViewer, this runs on the caller's thread and clears
		/// only link, distance and pick objects without whitening, then hands a CrossLinkSite
		/// sender to OnSiteSelected.
		/// </summary>
		private void HandleCrossLinkSiteSelectedEvent(object sender, EventArgs e) {
			if (_molecularViewer == null) {
				return;
			}
			var chainA = string.IsNullOrEmpty(SelectedRunResult.RunResult.LinkedPeptide.AlphaPeptide.Protein.PDBStructureReference) ? "all" : SelectedRunResult.RunResult.LinkedPeptide.AlphaPeptide.Protein.PDBStructureReference;
			
			var aranges = new List<Tuple<Range, string>>();
			var branges = new List<Tuple<Range, string>>();

			aranges.Add(new Tuple<Range, string>(new Range(SelectedRunResult.RunResult.LinkedPeptide.AlphaPeptide.AminoAcidStart,SelectedRunResult.RunResult.LinkedPeptide.AlphaPeptide.AminoAcidStop), chainA));
			if (SelectedRunResult.RunResult.LinkedPeptide.BetaPeptide != null) {
				var chainB2 = string.IsNullOrEmpty(SelectedRunResult.RunResult.LinkedPeptide.BetaPeptide.Protein.PDBStructureReference) ? "all" : SelectedRunResult.RunResult.LinkedPeptide.BetaPeptide.Protein.PDBStructureReference;
				branges.Add(new Tuple<Range, string>(new Range(SelectedRunResult.RunResult.LinkedPeptide.BetaPeptide.AminoAcidStart,SelectedRunResult.RunResult.LinkedPeptide.BetaPeptide.AminoAcidStop), chainB2));
			}

			_molecularViewer.CustomCommand("delete link; delete dist; delete pk1; delete pk2", false, TimeSpan.FromMilliseconds(50));
			if (branges.Any()) {
				_molecularViewer.ColorAminoAcidRanges(branges, (Color)Application.Current.Resources["XLBetaColor"]); // XL Beta Color
			}
			_molecularViewer.ColorAminoAcidRanges(aranges, (Color)Application.Current.Resources["XLAlphaColor"]); // XL Alpha Color

			if (sender is CrossLinkSite site) {
				OnSiteSelected(site);
			}
		}

		/// <summary>
		/// Keeps the handle for later coloring and resets the display to a white cartoon.
		/// </summary>
		private void OnMolecularViewerOpened(IMolecularViewerHandle value)
		{
			_molecularViewer = value;
			_molecularViewer.CustomCommand("show_as cartoon, all", false, TimeSpan.FromMilliseconds(50));
			_molecularViewer.CustomCommand("color white, all", false, TimeSpan.FromMilliseconds(50));
		}

		private void OnMolecularViewerClosed(object value)
		{
			// A null handle makes every viewer method here return early until the viewer opens
			// again.
			_molecularViewer = null;
		}

		/// <summary>
		/// Reached from the background-thread subscription and from
		/// HandleCrossLinkSiteSelectedEvent; without an open viewer or a selection it does nothing.
		/// </summary>
		private void OnSiteSelected(CrossLinkSite site)
		{
			if (_molecularViewer == null || SelectedRunResult == null) {
				return;
			}
			Task t = new Task(() => {
				var alphaPeptide = SelectedRunResult.RunResult.LinkedPeptide.AlphaPeptide;
				// For types other than the two-peptide cross-links, the beta site is measured against
				// the alpha peptide.
				var betaPeptide = alphaPeptide;
				if ((SelectedRunResult.RunResult.LinkedPeptide.Type == CrossLinkType.CrossLinked) || (SelectedRunResult.RunResult.LinkedPeptide.Type == CrossLinkType.CrossLinkedPlusDeadEnd)) {
					betaPeptide = SelectedRunResult.RunResult.LinkedPeptide.BetaPeptide;
				}
				var aChain = string.IsNullOrEmpty(alphaPeptide.Protein.PDBStructureReference) ? "all" : alphaPeptide.Protein.PDBStructureReference;
				var bChain = aChain;
				if (betaPeptide != null) {
					bChain = string.IsNullOrEmpty(betaPeptide.Protein.PDBStructureReference) ? "all" : betaPeptide.Protein.PDBStructureReference;
				}
				// Site offsets are added to the peptide start; a peptide starting at residue 120
				// with FirstSite 4 marks residue 124.
				var alphaSite = alphaPeptide.AminoAcidStart + site.FirstSite;
				var betaSite = betaPeptide.AminoAcidStart + site.SecondSite;
				var snglSite = new List<Tuple<Range, string>>();
				snglSite.Add(new Tuple<Range, string>(new Range(alphaSite, alphaSite), aChain));
				// The second residue is colored only for cross-linked peptides, but the pick and
				// distance commands below always name it.
				if (SelectedRunResult.RunResult.LinkedPeptide.IsCrosslinked) {
					snglSite.Add(new Tuple<Range, string>(new Range(betaSite, betaSite), bChain));
				}
				var color = (Color)Application.Current.Resources["XLCrossLinkColor"];
				_molecularViewer.ColorAminoAcidRanges(snglSite, color);
				var select = $"delete link;delete dist;select pk1, (resi {alphaSite} and chain {aChain});select pk2, (resi {betaSite} and chain {bChain})";
				_molecularViewer.CustomCommand(select, false, TimeSpan.FromMilliseconds(50));
				// The distance object is drawn between the alpha-carbon atoms of the two residues
				// on their chains.
				_molecularViewer.CustomCommand($"distance dist, i. {alphaSite} and chain {aChain} and n. CA, i. {betaSite} and chain {bChain} and n. CA, 1000, 0", false, TimeSpan.FromMilliseconds(50));
				// Only this command asks for the viewer's output, with a longer 200 ms wait,
				// because the measured distance is read from its reply.
				var success = _molecularViewer.CustomCommand("get_distance pk1 and n. CA, pk2 and n. CA", true, TimeSpan.FromMilliseconds(200));
				if (!string.IsNullOrEmpty(success) && SelectedRunResult.RunResult.LinkedPeptide.IsCrosslinked) {
					var results = Regex.Split(success, @"[\r\n]+");
					if (results.Count() > 0) {
						// Only the last output line is parsed; a line such as cmd.get_distance:
						// 12.3 Angstroms yields 12.3, read with the invariant culture so the point
						// is the decimal separator.
						var val = results.Last();
						var regex = new Regex(@"cmd.get_distance: (?<distance>[0-9\.]+) Angstroms");
						Match m = regex.Match(val);
						if (m.Success) { // match success
							var len = double.Parse(m.Groups["distance"].Value, CultureInfo.InvariantCulture);
							// The distance is stored on the selected wrapper's matching
							// CrossLinkSites entry when one has a Site equal to this site,
							// otherwise on the site object passed in.
							var xl = SelectedRunResult?.CrossLinkSites.FirstOrDefault(item => item.Site == site);
							if (xl != null) {
								xl.DistanceAngstroms = len;
							}
							else {
								site.DistanceAngstroms = len;
							}
						}
					}
				}
			});
			t.Start();
		}

		/// <summary>
		/// Runs DoReprocessAll behind a progress dialog, bracketed by Reprocessing everything and
		/// Ready status messages.
		/// </summary>
		private void OnReprocessAll()
		{
			_eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Reprocessing everything");
			var ld = new ProgressDialog("Processing") { Owner = Application.Current.MainWindow };
			ld.RunWorkerThread(null, DoReprocessAll);
			_eventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");
		}

		private void DoReprocessAll(object sender, DoWorkEventArgs e) {
			var worker = (BackgroundWorker)sender;

			// As in DoReprocess, the stored parameters are applied before the whole result is
			// re-executed on the dialog's worker.
			RoutineUsed.SetParameters(Result.ProcessingRoutine);
			var rez = new Result("Complementary Results", _result.Experiment);

			var runResultTree = _result.RunResults.ToDictionary(rr => rr, rr => rr.ComplementaryRunResults);

			rez.RunResults.AddRange(runResultTree.Keys);
			RoutineUsed.ReExecuteAll(worker, Result);
		}
	}
}
