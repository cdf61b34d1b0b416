/*
 * Shows a chosen result across three shared views and removes them when the project closes.
 * Initialize runs a one-time settings upgrade, then subscribes two handlers on the UI thread. A
 * view-result event places the scored transition list in the dossier bottom area and the report
 * and transition group views in the document area, then gives each the same Result. A
 * project-closed event removes all three, so the next result places them again.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using OpenDIA.Core.Domain;
using OpenDIA.Core.Events;
using OpenDIA.Modules.Results.Views;

namespace OpenDIA.Modules.Results
{
    [ModuleExport("OpenDIA.Modules.Results.ResultsModule", typeof(ResultsModule))]
    public class ResultsModule : Module
    {
        /// <summary>
        /// Both subscriptions deliver on the UI thread because their handlers change regions and
        /// views.
        /// </summary>
        public override void Initialize()
        {
            // Upgrade/Setup the settings
            if (Properties.Settings.Default.UpgradeRequired)
            {
                // Brings settings saved by an earlier install into the current ones; clearing the
                // flag and saving stops this from repeating on later starts.
                Properties.Settings.Default.Upgrade();

                Properties.Settings.Default.UpgradeRequired = false;
                Properties.Settings.Default.Save();
            }

            // The filter drops null payloads, so OnViewResult never gets null; false keeps only a
            // weak reference to this module.
            EventAggregator.GetEvent<ViewResultEvent>()
                .Subscribe(OnViewResult, ThreadOption.UIThread, false, data => data != null);
            EventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnProjectClosed, ThreadOption.UIThread);
        }

        private readonly string _bottomRegion = Regions.DossierBottomArea.ToString();
        private readonly string _documentRegion = Regions.DocumentArea.ToString();

        private void OnViewResult(object obj)
        {
            var result = (Result)obj;

            // Each view is adapted into its region before the lookups below; a lookup that still
            // finds nothing is skipped.
            AdaptSharedView(typeof(ScoredTransitionResultsView), _bottomRegion);
            AdaptSharedView(typeof(ReportView), _documentRegion);
            AdaptSharedView(typeof(TransitionGroupDetailView), _documentRegion);

            var scoredTransitionResultsView = RegionManager.FindExistingView(_bottomRegion, typeof(ScoredTransitionResultsView)) as ScoredTransitionResultsView;
            if (scoredTransitionResultsView != null)
                scoredTransitionResultsView.ViewModel.Result = result;

            var reportView = RegionManager.FindExistingView(_documentRegion, typeof(ReportView)) as ReportView;
            if (reportView != null)
                reportView.ViewModel.Result = result;

            var transitionGroupView = RegionManager.FindExistingView(_documentRegion, typeof(TransitionGroupDetailView)) as TransitionGroupDetailView;
            if (transitionGroupView != null)
                transitionGroupView.ViewModel.Result = result;
        }

        private void OnProjectClosed(object obj)
        {
            RemoveSharedView(typeof(ScoredTransitionResultsView), _bottomRegion);
            RemoveSharedView(typeof(ReportView), _documentRegion);
            RemoveSharedView(typeof(TransitionGroupDetailView), _documentRegion);
        }

        private void RemoveSharedView(Type viewType, string regionName)
        {
            var view = RegionManager.FindExistingView(regionName, viewType);
            if (view != null)
            {
                RegionManager.Regions[regionName].Remove(view);
            }
        }
    }
}
