using System.Collections.ObjectModel;
using CrossLink.Core.Domain;
using CrossLink.Modules.Results;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Modules.Results.Views
{
	public class CrossLinkResultsViewModel : ViewModelBase
	{
		private readonly IEventAggregator _eventAggregator;
		private ObservableCollection<CrossLinkResultWrapper> _crossLinkResults;
		private CrossLinkResultWrapper _selectedCrossLinkResult;

		private Result _result;

		/// <summary>
		/// Builds the list once from the given Result, so later additions to RunResults are not
		/// picked up.
		/// </summary>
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
        }

		/// <summary>
		/// Replacing the whole collection raises a change notification so the grid rebinds to the
		/// new list.
		/// </summary>
		public ObservableCollection<CrossLinkResultWrapper> CrossLinkResults
		{
			get => _crossLinkResults;
			set
			{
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
