/*
 * Backs the results view for one Result by wrapping each run result whose cross-link type is not
 * Free and exposing that list and the current selection for binding. The update command publishes
 * a request that opens the post-processing dialog for an aggregation update. When an update
 * completes for this result's export folder, one ExportResultEvent is published per enabled
 * formatter, and the results module handles each by writing the file.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Core.Export;
using CrossLink.Modules.Results;
using SelvaTor.Core;
using SelvaTor.Processing.Events;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Modules.Results.Views
{
	public class CrossLinkResultsViewModel : ViewModelBase
	{
		private readonly IEventAggregator _eventAggregator;
		private ObservableCollection<CrossLinkResultWrapper> _crossLinkResults;
		private CrossLinkResultWrapper _selectedCrossLinkResult;

		private Result _result;

		public CrossLinkResultsViewModel(Result result, IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;
			_result = result;

			_crossLinkResults = new ObservableCollection<CrossLinkResultWrapper>();

			foreach (var runResult in _result.RunResults)
			{
				var resultWrapper = new CrossLinkResultWrapper(runResult);

                //If it was not assigned, we don't show it
			    if (resultWrapper.Type == CrossLinkType.Free)
			        continue;

				// Every type but Free reaches the list.
				_crossLinkResults.Add(resultWrapper);
			}

			// The aggregation update runs in the post-processing dialog, which the processing module
			// opens for its data type once registered; its completion comes back to this result's view.
			UpdateAggregationCommand = new DelegateCommand(OnUpdateAggregation);
			_eventAggregator.GetEvent<AccessProcessingModuleEvent>().Publish(pm => pm.SubscribePostProcessingEvent<UpdateAggregationEventParameters>());
			// The filter keeps only completions for this result's export folder. Passing false
			// holds the subscriber by weak reference, so the subscription alone does not keep the
			// view model alive.
			_eventAggregator.GetEvent<AggregationUpdateCompleteEvent>().Subscribe(OnAggregationUpdateComplete, ThreadOption.PublisherThread, false, p => p.Directory == _result.ExportLocation);
        }

		public DelegateCommand UpdateAggregationCommand { get; }

		/// <summary>
		/// The shared export formatters; the enabled ones are written when an aggregation update
		/// completes.
		/// </summary>
		public IList<IExportFormatter> ExportFormatters { get; set; } = new List<IExportFormatter>();

		private void OnUpdateAggregation()
		{
			// The parameters carry this result's experiment, a placeholder built from the
			// experiment and result, and its export folder as the target directory.
			var data = new UpdateAggregationEventParameters
			{
				ExperimentBase = _result.Experiment,
				ResultPlaceholder = new ResultPlaceholder(_result.Experiment, _result),
				Directory = _result.ExportLocation,
				RequiresReAggregation = true
			};
			_eventAggregator.GetEvent<PostProcessingDialogStartedEvent<UpdateAggregationEventParameters>>().Publish(
				new OpenPostProcessingDialogEventArgs<UpdateAggregationEventParameters> { Data = data, Experiment = _result.Experiment });
		}

		private void OnAggregationUpdateComplete(UpdateAggregationEventParameters update)
		{
			foreach (var formatter in ExportFormatters.Where(f => f.Enabled))
			{
				// A result named Run1 and a formatter named Summary give "Run1 Summary.csv" in the
				// update's folder. The export flags are negated because the args say what to
				// remove.
				_eventAggregator.GetEvent<ExportResultEvent>().Publish(new ExportResultArgs
				{
					Result = update.Result,
					Formatter = formatter,
					Path = Path.Combine(update.Directory, update.Result.Name + " " + formatter.Name + ".csv"),
					RemoveDecoys = !update.ExportDecoys,
					RemoveRejects = !update.ExportRejects
				});
			}
		}

		public ObservableCollection<CrossLinkResultWrapper> CrossLinkResults
		{
			get => _crossLinkResults;
			set
			{
				// Replacing the collection raises a change so bindings switch to the new list; the
				// constructor fills the backing field directly.
				_crossLinkResults = value;
				NotifyPropertyChanged(() => CrossLinkResults);
			}
		}

		public CrossLinkResultWrapper SelectedCrossLinkResult
		{
			get => _selectedCrossLinkResult;
			set
			{
				_selectedCrossLinkResult = value;
				NotifyPropertyChanged(() => SelectedCrossLinkResult);
			}
		}
	}
}
