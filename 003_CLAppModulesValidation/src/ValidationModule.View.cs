using System.Linq;
using CLApp.Core.Domain;
using CLApp.Modules.Validation.Views;
using CLApp.Processing;
using SelvaTor.Core.Processing;

namespace CLApp.Modules.Validation
{
    public partial class ValidationModule
    {
        /// <summary>
        /// Shows the result in the shared manual validation and peptide views, re-running it with
        /// the routine that made it; the view models they held stop listening before they are
        /// replaced, the manual validation one before the new one publishes its first pair.
        /// </summary>
        private void OnView(Result result)
        {
            var routine = ServiceLocator.GetAllInstances<IProcessingRoutine>().OfType<CLRoutineBase>()
                .FirstOrDefault(item => item.TypeId == result.ProcessingRoutine?.TypeId);
            if (routine == null)
            {
                return;
            }

            AdaptSharedView(typeof(ManualValidationView), _manualValidationRegion);
            AdaptSharedView(typeof(PeptideResultsView), _peptideViewRegion);

            var view = (ManualValidationView)ServiceLocator.GetInstance(typeof(ManualValidationView));
            view.ViewModel?.Unsubscribe();
            view.ViewModel = null;
            var peptideResultsView = (PeptideResultsView)ServiceLocator.GetInstance(typeof(PeptideResultsView));
            peptideResultsView.ViewModel?.Unsubscribe();

            peptideResultsView.ViewModel = new PeptideResultsViewModel(result, EventAggregator);
            view.ViewModel = new ManualValidationViewModel(result, routine, EventAggregator);
        }
    }
}
