/*
 * Lists the non-decoy scored transitions of the current Result, strongest first, and publishes
 * whichever row is selected. Setting Result rebuilds the list and selects its first row, which in
 * turn publishes that transition to other listeners.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using OpenDIA.Core.Domain;
using OpenDIA.Core.Events;

namespace OpenDIA.Modules.Results.Views
{
    [Export]
    public class ScoredTransitionResultsViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private Result _result;
        private ScoredTransitionResultViewModel _selectedTransitionResult;

        [ImportingConstructor]
        public ScoredTransitionResultsViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // The collection is created once and only cleared and refilled, so bound controls keep
            // the same instance.
            TransitionResults = new ObservableCollection<ScoredTransitionResultViewModel>();
        }

        public ObservableCollection<ScoredTransitionResultViewModel> TransitionResults { get; }

        public Result Result
        {
            get => _result;
            set
            {
                if (value != _result)
                {
                    _result = value;
                    Update();
                    NotifyPropertyChanged(() => Result);
                }
            }
        }

        /// <summary>
        /// Publishes on every set, even an unchanged one, and a null selection publishes null.
        /// </summary>
        public ScoredTransitionResultViewModel SelectedTransitionResult
        {
            get => _selectedTransitionResult;
            set
            {
                _selectedTransitionResult = value;
                NotifyPropertyChanged(() => SelectedTransitionResult);
                _eventAggregator.GetEvent<ScoredTransitionResultSelectedEvent>()
                    .Publish(_selectedTransitionResult?.TransitionResult);
            }
        }

        private void Update()
        {
            TransitionResults.Clear();

            // Keeps only entries with Decoy 0, highest intensity first: intensities 5, 12 and 8
            // plus a decoy at 20 give 12, 8, 5.
            foreach (var result in Result.TransitionResults.Where(item => item.Decoy == 0).OrderByDescending(item => item.Intensity))
            {
                TransitionResults.Add(new ScoredTransitionResultViewModel(result));
            }

            // Selects the top row, or null when the list is empty, and this also publishes it.
            SelectedTransitionResult = TransitionResults.FirstOrDefault();
        }


    }
}
