using CLApp.Core.Domain;
using CLApp.Core.Events;
using CLApp.Modules.Results.Views;

namespace CLApp.Modules.Results
{
    public partial class ResultsModule
    {
        /// <summary>
        /// Shows the result in the shared results and sequence views; the view models they held
        /// stop listening before they are replaced. The result is then handed to manual
        /// validation, which nothing else in the tree opens.
        /// </summary>
        private void OnView(Result result)
        {
            AdaptSharedView(typeof(ResultsView), _resultsRegion);
            AdaptSharedView(typeof(SequenceView), _resultsRegion);

            var resultsView = (ResultsView)ServiceLocator.GetInstance(typeof(ResultsView));
            resultsView.ViewModel?.Unsubscribe();
            resultsView.ViewModel = new ResultsViewModel(result, EventAggregator);

            var sequenceView = (SequenceView)ServiceLocator.GetInstance(typeof(SequenceView));
            sequenceView.ViewModel?.Unsubscribe();
            sequenceView.ViewModel = new SequenceViewModel(result, EventAggregator);

            EventAggregator.GetEvent<LoadManualValidationEvent>().Publish(result);
        }
    }
}
