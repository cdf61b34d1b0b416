/*
 * Registers a Prism module that, on initialization, listens for requests to view results and for
 * the project being closed. On close, it takes the results and sequence views out of the results
 * region.
 */
using System;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using CLApp.Modules.Results.Views;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;

namespace CLApp.Modules.Results
{
    [ModuleExport( "CLApp.Modules.Validation.ResultsModule", typeof(ResultsModule))]
    public partial class ResultsModule : Module
    {
        private readonly string _resultsRegion = Regions.ResultsRegion.ToString();

        #region Public Methods

        public override void Initialize()
        {
            // Both handlers run on the UI thread, since they touch views and regions.
            EventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnView, ThreadOption.UIThread);
            EventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnClosed, ThreadOption.UIThread);
        }

        #endregion

        private void OnClosed( object value )
        {
            var resultview = RegionManager.FindExistingView( _resultsRegion, typeof(ResultsView) ) as ResultsView;
            if ( resultview != null )
            {
                // The view model's Unsubscribe is called, when one is set, before the view leaves
                // the region; the sequence view below gets the same treatment.
                resultview.ViewModel?.Unsubscribe();
                RegionManager.Regions[_resultsRegion].Remove( resultview );
            }

            var sequenceview = RegionManager.FindExistingView( _resultsRegion, typeof(SequenceView) ) as SequenceView;
            if ( sequenceview != null )
            {
                sequenceview.ViewModel?.Unsubscribe();
                RegionManager.Regions[_resultsRegion].Remove( sequenceview );
            }
        }
    }
}
