/*
 * Arranges the result panels in the shell's regions as the project and the viewed result change.
 * Initialize resolves each panel's view model first, then subscribes on the UI thread to project
 * closing and result viewing. For a viewed result, the panels beyond the three lists depend on the
 * routine type and on counts in the experiment. Any routine other than the two peptide routines
 * removes all of them.
 */
using System.Linq;
using System.Windows;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Modules.Results.Views;
using HXApp.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;

namespace HXApp.Modules.Results
{
    [ModuleExport("HXApp.Modules.Resluts.ResultsModule", typeof(ResultsModule))]
    public partial class ResultsModule : Module
    {
        /// <summary>
        /// Regions are looked up by name, so the enum values are turned into strings once here.
        /// </summary>
        private readonly string _documentRegion = Regions.Document.ToString();
        private readonly string _bottomRegion = Regions.BottomPane.ToString();
        private readonly string _bottomRightRegion = Regions.BottomRight.ToString();
        private readonly string _rightBottomRegion = Regions.RightBottom.ToString();

        public override void Initialize()
        {
            // The panels' view models listen for results themselves, so they are made now: one
            // made while a result is being published would miss that result.
            foreach (var viewModelType in new[] { typeof(PeptidesViewModel), typeof(DeuterationResultsViewModel), typeof(ProteinRunResultsViewModel), typeof(ResidueResultsViewModel),
                typeof(EngenMapViewModel), typeof(SequenceCoverageViewModel), typeof(StatisticsViewModel), typeof(KineticsViewModel), typeof(DIAResultsViewModel) })
            {
                ServiceLocator.GetInstance(viewModelType);
            }

            EventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnClosed, ThreadOption.UIThread);
            EventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread);
        }

        /// <summary>
        /// Shows or hides result panels to match the routine and experiment of the result being
        /// viewed. The peptide list, the deuteration table and the protein list are shown for every
        /// result.
        /// </summary>
        private void OnViewResult(Result result)
        {
            AdaptSharedView(typeof(PeptidesView), _bottomRegion);
            AdaptSharedView(typeof(DeuterationResultsView), _bottomRightRegion);
            AdaptSharedView(typeof(ProteinRunResultsView), _documentRegion);

            // The plain and the DIA peptide routines share the optional panels. Every other
            // routine type falls to the else branch.
            var routineId = result.ProcessingRoutine.TypeId;
            if (routineId == PeptideHXMSRoutine.StaticTypeId || routineId == PeptideHXDIARoutine.StaticTypeId)
            {
                // The residue view needs at least two labelings. It is added when there are two or
                // more and removed when there are fewer.
                if (result?.Experiment.Labeling.Count >= 2)
                {
                    AdaptSharedView(typeof(ResidueResultsView), _documentRegion);
                }
                else
                {
                    RemoveSharedView(typeof(ResidueResultsView), _documentRegion);
                }

                // The map is shown for both peptide routines whatever the experiment contains.
                AdaptSharedView(typeof(EngenMapView), _documentRegion);

                // Coverage needs at least one protein in the experiment, and with none the panel
                // is removed.
                if (result.Experiment.Proteins.Any())
                {
                    AdaptSharedView(typeof(SequenceCoverageView), _documentRegion);
                }
                else
                {
                    RemoveSharedView(typeof(SequenceCoverageView), _documentRegion);
                }

                // Statistics compare protein states: three states show the panel, one removes it.
                if (result?.Experiment.ProteinStates.Count >= 2)
                {
                    AdaptSharedView(typeof(StatisticsView), _documentRegion);
                }
                else
                {
                    RemoveSharedView(typeof(StatisticsView), _documentRegion);
                }

                // Kinetics goes in the right-bottom region and needs only one labeling, one fewer
                // than the residue view.
                if (result?.Experiment.Labeling.Count >= 1)
                {
                    AdaptSharedView(typeof(KineticsView), _rightBottomRegion);
                }
                else
                {
                    RemoveSharedView(typeof(KineticsView), _rightBottomRegion);
                }

                // Only the DIA routine keeps this panel, so viewing a plain peptide result after a
                // DIA result takes it away.
                if (result.ProcessingRoutine.TypeId == PeptideHXDIARoutine.StaticTypeId)
                {
                    AdaptSharedView(typeof(DIAResultsView), _documentRegion);
                }
                else
                {
                    RemoveSharedView(typeof(DIAResultsView), _documentRegion);
                }
            }
            else
            {
                // These are the same optional panels as above, in the same regions, so only the
                // three lists remain.
                RemoveSharedView(typeof(ResidueResultsView), _documentRegion);
                RemoveSharedView(typeof(EngenMapView), _documentRegion);
                RemoveSharedView(typeof(DIAResultsView), _documentRegion);
                RemoveSharedView(typeof(SequenceCoverageView), _documentRegion);
                RemoveSharedView(typeof(StatisticsView), _documentRegion);
                RemoveSharedView(typeof(KineticsView), _rightBottomRegion);
            }
        }

        /// <summary>
        /// Closing a project removes every panel this module adds, including the lists that
        /// OnViewResult always shows.
        /// </summary>
        private void OnClosed(object value)
        {
            // Each view is removed from the region it was added to, because the lookup below
            // searches a single region.
            RemoveSharedView(typeof(ResidueResultsView), _documentRegion);
            RemoveSharedView(typeof(EngenMapView), _documentRegion);
            RemoveSharedView(typeof(DIAResultsView), _documentRegion);
            RemoveSharedView(typeof(SequenceCoverageView), _documentRegion);
            RemoveSharedView(typeof(StatisticsView), _documentRegion);
            RemoveSharedView(typeof(KineticsView), _rightBottomRegion);
            RemoveSharedView(typeof(PeptidesView), _bottomRegion);
            RemoveSharedView(typeof(DeuterationResultsView), _bottomRightRegion);
            RemoveSharedView(typeof(ProteinRunResultsView), _documentRegion);
        }

        /// <summary>
        /// Removes the view only if the lookup finds one of that type in the region. Calling it for
        /// a panel that is not there does nothing, so callers can remove panels without checking
        /// first.
        /// </summary>
        private void RemoveSharedView(System.Type viewType, string regionName)
        {
            var view = RegionManager.FindExistingView(regionName, viewType);

            if (view != null)
            {
                RegionManager.Regions[regionName].Remove(view);
            }
        }
    }
}
