/*
 * Filters a shared collection of validation results down to one run and exposes that subset to the
 * view, further narrowed by several link-type toggles. Aggregator events drive it: a
 * state/concentration pair selection must arrive before a run selection, because the run handler
 * matches results against that pair's state and run group names and the selected file name. A
 * score-cutoff event for the same file rebuilds the subset with a minimum score. Selection is kept
 * in step with other views in both directions: setting SelectedRunResult publishes events, and
 * incoming RunResultSelectedEvent messages update the selection without publishing again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CrossLink.Core;
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;


namespace CrossLink.Modules.Validation.Views
{
    public class RunResultsViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Set after each run selection to whether any result in the run involves a labelled
        /// protein; it turns on the intra-molecular filter.
        /// </summary>
        private        bool               _LabelledSearch;
        private readonly Result   _result;
        /// <summary>
        /// Defaults to false, so free peptides are hidden until ViewFreePeptide is switched on; the
        /// other toggles start true.
        /// </summary>
        private          bool     _showFreePeptide;
        private          bool _showIntraMolecularLabelledPeptides;
        private          bool     _showMonoLinks    = true;
        private          bool     _showLoopLinks    = true;
        private          bool     _showHomoTypes    = true;
        private          bool     _showHeteroTypes  = true;
        private          bool     _showIntraLinks   = true;
        private          ObservableCollection<ValidationWrapper> _allRunResults;
        /// <summary>
        /// Cleared and refilled in place by the run and cutoff handlers; RunResults applies the
        /// toggles on top of it.
        /// </summary>
        private IList<ValidationWrapper> _filteredRunResults = new List<ValidationWrapper>();
        private ValidationWrapper        _selectedRunResult;
        /// <summary>
        /// Supplies the protein state and run group names that results must match; OnRunSelected
        /// and OnScoreCutoffChanged dereference it, so it must be set before either runs.
        /// </summary>
        private          ProteinStateConcentrationPair            _stateReagentPair;

        /// <summary>
        /// File name of the current run, kept so cutoff events for other files can be ignored.
        /// </summary>
        private string _fileName;

        public RunResultsViewModel( Result result, IEventAggregator eventAggregator)
        {
            _result = result;
            _eventAggregator = eventAggregator;
            _selectedRunResult = null;            

            // Subscriptions start here, so the owner must call Unsubscribe when discarding the
            // instance to release these handlers.
            Subscribe();
        }

        public void Subscribe()
        {
            _eventAggregator.GetEvent<RunResultSelectedEvent>().Subscribe(OnRunResultSelected, ThreadOption.UIThread);
            _eventAggregator.GetEvent<StateConcentrationPairSelectedEvent>().Subscribe(OnStateConcentrationPairSelected, ThreadOption.UIThread);
            _eventAggregator.GetEvent<RunSelectedEvent>().Subscribe(OnRunSelected, ThreadOption.UIThread);            
            _eventAggregator.GetEvent<ScoreCutoffChanged>().Subscribe(OnScoreCutoffChanged, ThreadOption.UIThread);
        }

        public void Unsubscribe()
        {
            _eventAggregator.GetEvent<RunResultSelectedEvent>().Unsubscribe(OnRunResultSelected);
            _eventAggregator.GetEvent<StateConcentrationPairSelectedEvent>().Unsubscribe(OnStateConcentrationPairSelected);
            _eventAggregator.GetEvent<RunSelectedEvent>().Unsubscribe(OnRunSelected);
            _eventAggregator.GetEvent<ScoreCutoffChanged>().Unsubscribe(OnScoreCutoffChanged);
            
        }

        public bool LabelledSearch
        {
            get { return _LabelledSearch; }
            set { _LabelledSearch = value; NotifyPropertyChanged(() => LabelledSearch); }
        }


        public Result Result
        {
            get { return _result; }
        }

        /// <summary>
        /// Must be assigned before a run is selected, since both rebuild handlers iterate it; the
        /// setter raises no change notification.
        /// </summary>
        public ObservableCollection<ValidationWrapper> AllRunResult
        {
            get { return _allRunResults; }
            set { _allRunResults = value; }
        }
        public IEnumerable<ValidationWrapper> RunResults
        {
            get
            {
            
                // A new list is built on each read, so the view only refreshes when RunResults
                // change notification is raised, which every toggle setter does.
                var runResults = _filteredRunResults.ToList();
                if (!ViewFreePeptide)
                {
                    runResults = runResults.Where(x => (x.RunResult.LinkedPeptide.Type != CrossLinkType.Free)).ToList();
                }
                if (!ShowHeteroTypes)
                {
                    // Hiding hetero types keeps intra-protein results and homotypic inter-protein
                    // links; hiding homo types below keeps intra-protein results and heterotypic
                    // ones.
                    runResults = runResults.Where(x => (!(x.RunResult.InterProteinStatus) || x.RunResult.LinkedPeptide.IsHomotypicInterLink)).ToList();
                }
                if (!ShowHomoTypes)
                {
                    runResults = runResults.Where(x => (!(x.RunResult.InterProteinStatus) || !(x.RunResult.LinkedPeptide.IsHomotypicInterLink))).ToList();
                }
                if (!ShowIntraLinks)
                {
                    // Hiding intra links drops only cross-linked results that are not
                    // inter-protein; dead ends, loop links and free peptides pass.
                    runResults = runResults.Where(x => ((x.RunResult.InterProteinStatus) || (x.RunResult.LinkedPeptide.Type != CrossLinkType.CrossLinked))).ToList();
                }
                if (!ShowMonoLinks)
                {
                    runResults = runResults.Where(x => (!(x.RunResult.LinkedPeptide.Type == CrossLinkType.DeadEnd))).ToList();
                }
                if (!ShowLoopLinks)
                {
                    runResults = runResults.Where(x => (!(x.RunResult.LinkedPeptide.Type == CrossLinkType.SelfLinked))).ToList();
                }
                if (LabelledSearch && !ShowIntraMolecular)
                {
                    // Applies only when the run has labelled proteins: single-peptide results
                    // pass, and a pair passes only if both proteins share the same labelled
                    // status, so a labelled–unlabelled pair is removed.
                    runResults = runResults.Where(x => x.RunResult.LinkedPeptide.BetaPeptide == null || x.RunResult.LinkedPeptide.AlphaPeptide.Protein.IsLabelled == x.RunResult.LinkedPeptide.BetaPeptide.Protein.IsLabelled).ToList();
                }
                return runResults;
            }
        }

        public ValidationWrapper SelectedRunResult
        {
            get { return _selectedRunResult; }
            set
            {
               // Compares the underlying RunResult, so assigning a different wrapper around the
               // same result does nothing and publishes nothing.
               if (_selectedRunResult?.RunResult != value?.RunResult)
                {
                    _selectedRunResult = value;
                    if ( _selectedRunResult != null)
                    {
                        _eventAggregator.GetEvent<ObjectSelectionEvent>().Publish(_selectedRunResult);
                        // This instance also receives RunResultSelectedEvent; by the time it
                        // handles its own message the field already holds the same RunResult, so
                        // OnRunResultSelected's guard ignores it.
                        _eventAggregator.GetEvent<RunResultSelectedEvent>().Publish(_selectedRunResult.RunResult);
                    }
                    else
                    {
                        _eventAggregator.GetEvent<RunResultSelectedEvent>().Publish(null);
                    }

                    NotifyPropertyChanged(() => SelectedRunResult);
                }                        
            }
        }

        public ProteinStateConcentrationPair SelectedStateConcentrationPair
        {
            get { return _stateReagentPair; }
            set
            {
                _stateReagentPair = value;
                NotifyPropertyChanged(() => SelectedStateConcentrationPair);
            }
        }

        public bool ShowIntraMolecular
        {
            get { return _showIntraMolecularLabelledPeptides; }
            set
            {
                _showIntraMolecularLabelledPeptides = value;
                NotifyPropertyChanged(() => ShowIntraMolecular);
                NotifyPropertyChanged(() => RunResults);
            }
        }

        public bool ShowIntraLinks
        {
            get { return _showIntraLinks; }
            set { _showIntraLinks = value; NotifyPropertyChanged(() => ShowIntraLinks); NotifyPropertyChanged(()=>RunResults);}
        }

        public bool ShowMonoLinks
        {
            get { return _showMonoLinks; }
            set { _showMonoLinks = value; NotifyPropertyChanged(() => ShowMonoLinks); NotifyPropertyChanged(() => RunResults); }
        }

        public bool ShowLoopLinks
        {
            get { return _showLoopLinks; }
            set { _showLoopLinks = value; NotifyPropertyChanged(() => ShowLoopLinks); NotifyPropertyChanged(() => RunResults); }
        }

        public bool ShowHomoTypes
        {
            get { return _showHomoTypes; }
            set { _showHomoTypes = value; NotifyPropertyChanged(() => ShowHomoTypes); NotifyPropertyChanged(() => RunResults); }
        }

        public bool ShowHeteroTypes
        {
            get { return _showHeteroTypes; }
            set { _showHeteroTypes = value; NotifyPropertyChanged(() => ShowHeteroTypes); NotifyPropertyChanged(() => RunResults); }
        }

        public bool ViewFreePeptide
        {
            get { return _showFreePeptide; }
            set
            {
                _showFreePeptide = value;
                NotifyPropertyChanged(() => ViewFreePeptide);
                NotifyPropertyChanged(()=>RunResults);
            }
        }
        

        private void OnStateConcentrationPairSelected(ProteinStateConcentrationPair pair)
        {
            SelectedStateConcentrationPair = pair;
        }

        private void OnRunSelected(string fileName)
        {
            _fileName = fileName;
            // Rebuilding from the full collection without a score test means selecting a run
            // clears any cutoff applied earlier.
            _filteredRunResults.Clear();
            foreach (ValidationWrapper result in _allRunResults)
            {
                if ( result.RunResult.Run.ProteinState.Name == _stateReagentPair.ProteinState.Name && 
                    result.RunResult.Run.RunGroup.Name == _stateReagentPair.RunGroup.Name && 
                    result.RunResult.Run.Sample.FileName == _fileName)
                {
                    _filteredRunResults.Add(result);
                }
            }
            // Recomputed per run, because the labelled filter in RunResults should only apply to
            // runs that contain labelled proteins.
            LabelledSearch = _filteredRunResults.Any(x => x.AlphaPeptide.Protein.IsLabelled || (x.BetaPeptide?.Protein.IsLabelled ?? false));
            if (RunResults.Count() > 0)
            {                                                                                 
                // Auto-selects the highest-scoring visible result, which publishes selection
                // events; with no visible results the previous selection is left as it was.
                SelectedRunResult = RunResults.OrderByDescending(item => item.Score).FirstOrDefault();
            }                                                                    
            NotifyPropertyChanged(() => RunResults);
        }

        private void OnRunResultSelected(RunResult value)
        {
            // Proceeds only when the incoming value differs from the current selection, covering
            // null-to-value, value-to-null and value-to-other changes.
            if (((_selectedRunResult == null) && (value != null)) || ((_selectedRunResult != null) && (_selectedRunResult.RunResult != value)))
            {
                if (value == null)
                {
                    _selectedRunResult = null;
                    NotifyPropertyChanged(() => SelectedRunResult);
                }
                else
                {
                    // Only results visible under the current filters can be selected; a value
                    // outside them leaves the selection unchanged.
                    ValidationWrapper val = RunResults.Where(item => item.RunResult == value).FirstOrDefault();
                    if (val != null)
                    {
                        // The field is set directly instead of through SelectedRunResult, so an
                        // incoming selection is not published back out again.
                        _selectedRunResult = val;
                        NotifyPropertyChanged(() => SelectedRunResult);
                    }
                }
            }
        }

        private void OnScoreCutoffChanged(Tuple<string,double> cutoffChanged)
        {
            // Cutoffs are sent per file; events for another file, or a null payload, leave this
            // list untouched.
            if (cutoffChanged == null || cutoffChanged.Item1 != _fileName)
            {
                return;
            }
            _filteredRunResults.Clear();
            foreach (ValidationWrapper result in _allRunResults)
            {
                if (result.RunResult.Run.ProteinState.Name == _stateReagentPair.ProteinState.Name &&
                    result.RunResult.Run.RunGroup.Name == _stateReagentPair.RunGroup.Name &&
                    result.RunResult.Run.Sample.FileName == _fileName &&
                    result.Score >= cutoffChanged.Item2)
                {
                    _filteredRunResults.Add(result);
                }
            }
            NotifyPropertyChanged(() => RunResults);
        }
    }
}
