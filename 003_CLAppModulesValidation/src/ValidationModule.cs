/*
 * Wires the validation screens to application events: a manual-validation load request goes to
 * OnView, a project close removes both the manual validation view and the peptide results view,
 * and a state/reagent pair selection is pushed into both views' view models. EventAggregator and
 * RegionManager come from the Module base, and views are found by type within their named regions.
 */
using System;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using CLApp.Modules.Validation.Views;
using CLApp.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;

namespace CLApp.Modules.Validation
{
    [ModuleExport("CLApp.Modules.Validation.ValidationModule", typeof(ValidationModule))]
    public partial class ValidationModule : Module
    {
        /// <summary>
        /// Region names are kept as strings because regions are looked up by name in
        /// RegionManager.Regions.
        /// </summary>
        private readonly string _manualValidationRegion = Regions.ManualValidationRegion.ToString();
        private readonly string _peptideViewRegion = Regions.PeptideViewRegion.ToString();

        public override void Initialize()
        {
            EventAggregator.GetEvent<LoadManualValidationEvent>().Subscribe(OnView, ThreadOption.UIThread);
            EventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnClosed, ThreadOption.UIThread);
            // No thread option is given, so under Prism's default this handler runs on the
            // publisher's thread; ManualValidationViewModel publishes this event from its
            // SelectedStateReagentPair setter.
            EventAggregator.GetEvent<StateReagentPairSelectedEvent>().Subscribe(OnStateReagentPairSelected);
        }

        private void OnClosed(object value)
        {
            var view = RegionManager.FindExistingView(_manualValidationRegion, typeof(ManualValidationView)) as ManualValidationView;
            if (view != null)
            {
                // Unsubscribing before removal stops the view model from handling
                // PeptideSelectedEvent after the project data is gone.
                view.ViewModel?.Unsubscribe();
                RegionManager.Regions[_manualValidationRegion].Remove(view);
            }

            // Clear references and subscriptions since the data is no longer valid.
            var peptideResultsView = RegionManager.FindExistingView(_peptideViewRegion, typeof(PeptideResultsView)) as PeptideResultsView;
            if (peptideResultsView != null)
            {
                peptideResultsView.ViewModel?.Unsubscribe();
                RegionManager.Regions[_peptideViewRegion].Remove(peptideResultsView);
            }
        }

        private void OnStateReagentPairSelected(ProteinStateReagentPair pair)
        {
            var view = RegionManager.FindExistingView(_manualValidationRegion, typeof(ManualValidationView)) as ManualValidationView;
            // Without a manual validation view nothing is updated, not even the peptide results
            // view.
            if (view == null)
            {
                return;
            }

            if (view.ViewModel != null)
            {
                // When the event came from this same view model, its setter sees an unchanged pair
                // and returns early, so the event is not published again in a loop.
                view.ViewModel.SelectedStateReagentPair = pair;
            }

            var peptideResultsView = RegionManager.FindExistingView(_peptideViewRegion, typeof(PeptideResultsView)) as PeptideResultsView;
            if (peptideResultsView == null)
            {
                return;
            }

            if (peptideResultsView.ViewModel != null)
            {
                peptideResultsView.ViewModel.SelectedStateReagentPair = pair;
            }
        }
    }
}
