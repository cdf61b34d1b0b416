using System.Collections.ObjectModel;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Modules.Validation.Views;
using CrossLink.Processing;
using SelvaTor.Core.Processing;

namespace CrossLink.Modules.Validation
{
	public partial class ValidationModule
	{
		/// <summary>
		/// Shows the result for manual validation with the routine that made it. The views of the
		/// previous result stop listening and leave their regions first; the run list's view model
		/// is subscribed before the validation view model publishes its first state and run, and
		/// gets the wrappers before those UI-thread deliveries reach it.
		/// </summary>
		private void OnView(Result result)
		{
			var routine = ServiceLocator.GetAllInstances<IProcessingRoutine>().OfType<CrossLinkRoutineBase>()
				.FirstOrDefault(item => item.TypeId == result.ProcessingRoutine?.TypeId);
			if (routine == null)
			{
				return;
			}

			OnClosed(null);

			var runResultsViewModel = new RunResultsViewModel(result, EventAggregator);
			var viewModel = new ManualValidationViewModel(result, DocumentManager, EventAggregator, routine);
			runResultsViewModel.AllRunResult = new ObservableCollection<ValidationWrapper>(viewModel.AllRunResults);

			var view = new ManualValidationView(viewModel, EventAggregator);
			RegionManager.Regions[_manualValidationRegion].Add(view);
			RegionManager.Regions[_manualValidationRegion].Activate(view);

			var runResultsView = new RunResultsView(runResultsViewModel);
			RegionManager.Regions[_peptideViewRegion].Add(runResultsView);
			RegionManager.Regions[_peptideViewRegion].Activate(runResultsView);
		}
	}
}
