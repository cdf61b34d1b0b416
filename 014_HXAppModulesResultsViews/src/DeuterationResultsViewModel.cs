/*
 * Keeps the deuteration results table in step with the result being viewed. It subscribes on the
 * UI thread to three events. Viewing a result replaces the row list with fresh row view models,
 * and a peptide deletion rebuilds that list from the current result. A run-results update only
 * re-notifies the rows whose replicate results share a run with the update. Result is the state
 * every handler reads, and an instance built with the parameterless constructor subscribes to
 * nothing.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public class DeuterationResultsViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private IList<DeuterationResultViewModel> _deuterationResults;
        private DeuterationResultViewModel _selectedDeuterationResult;

        [ImportingConstructor]
        public DeuterationResultsViewModel(IEventAggregator eventAggregator) : this()
        {
            _eventAggregator = eventAggregator;

            // The cast to object makes the filter a reference comparison, so publishing the result
            // already shown does not rebuild the rows. The false argument keeps only a weak
            // reference to the handler.
            _eventAggregator.GetEvent<ViewResultEvent>()
                .Subscribe(OnViewResult, ThreadOption.UIThread, false, result => (object)result != Result);
            _eventAggregator.GetEvent<RunResultsUpdated>().Subscribe(OnResultsUpdated, ThreadOption.UIThread);
            _eventAggregator.GetEvent<PeptideDeletedEvent>().Subscribe(OnPeptideDeleted, ThreadOption.UIThread);
        }

        public DeuterationResultsViewModel()
        {

        }

        public Result Result { get; private set; }

        public IList<DeuterationResultViewModel> DeuterationResults
        {
            get { return _deuterationResults; }
            set
            {
                _deuterationResults = value;
                NotifyPropertyChanged(() => DeuterationResults);
            }
        }

        public DeuterationResultViewModel SelectedDeuterationResult
        {
            get { return _selectedDeuterationResult; }
            set
            {
                _selectedDeuterationResult = value;
                NotifyPropertyChanged(() => SelectedDeuterationResult);
            }
        }

        public void Unsubscribe()
        {
            // The null-conditional covers instances built with the parameterless constructor,
            // which have no aggregator.
            _eventAggregator?.GetEvent<ViewResultEvent>().Unsubscribe(OnViewResult);
            _eventAggregator?.GetEvent<RunResultsUpdated>().Unsubscribe(OnResultsUpdated);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Unsubscribe(OnPeptideDeleted);
        }

        private void OnViewResult(Result result)
        {
            Result = result;
            UpdateResults();
        }

        private void OnResultsUpdated(IList<RunResult> runResults)
        {
            // There are no rows until a result has been viewed, so there is nothing to refresh.
            if (DeuterationResults == null)
            {
                return;
            }
            // A row whose replicates include, say, one of three updated runs is refreshed, and
            // rows sharing none are left as they are.
            foreach (var item in DeuterationResults.Where(item => item.DeuterationResult.ReplicateResults.Intersect(runResults).Any()))
            {
                item.RefreshValues();
            }
        }

        private void OnPeptideDeleted(PeptidePayload payload)
        {
            // With no result viewed yet there is no list to rebuild.
            if (Result == null)
            {
                return;
            }
            UpdateResults();
        }

        /// <summary>
        /// Requires Result to be set. Assigning the finished list in one step raises a single
        /// change notification for the whole table.
        /// </summary>
        private void UpdateResults()
        {
            var results = new List<DeuterationResultViewModel>();
            foreach (var result in Result.DeuterationResults)
            {
                results.Add(new DeuterationResultViewModel(result));
            }
            DeuterationResults = results;
        }
    }
}
