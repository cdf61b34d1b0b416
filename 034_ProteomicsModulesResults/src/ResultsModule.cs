/*
 * Displays a proteomics result through Prism event handlers that run on the UI thread. Viewing a
 * result looks up the routine that made it, stored in _routine, then fills the bottom-pane lists
 * and the summary. Selecting a protein, peptide, match or feature opens its inspector in the
 * document area. The peptide and feature inspectors need _routine from the last viewed result, and
 * every inspector except the protein one first opens the sample's data provider. Closing the
 * project clears _routine and removes all of these views.
 */
using System;
using System.Linq;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Modules.Results.ViewModels;
using Proteomics.Modules.Results.Views;
using Proteomics.Processing;

namespace Proteomics.Modules.Results
{
    /// <summary>
    /// Shows a proteomics result: the protein, peptide, spectrum match and MS1 feature lists in
    /// the bottom pane and the summary in the document area; a selection in one of them opens its
    /// inspector in the document area.
    /// </summary>
    [ModuleExport("Proteomics.Modules.Results.ResultsModule", typeof(ResultsModule))]
    public class ResultsModule : Module
    {
        /// <summary>
        /// Region names are taken from the enum values' text.
        /// </summary>
        private readonly string _documentRegion = Regions.Document.ToString();
        private readonly string _bottomRegion = Regions.BottomPane.ToString();

        /// <summary>
        /// Set on each result view, and null when the result was not made by an HX identification
        /// routine; cleared when the project closes.
        /// </summary>
        private HXPeptideIdentificationRoutine _routine;

        public override void Initialize()
        {
            // The filter drops null payloads before the handler runs; false for
            // keepSubscriberReferenceAlive means the event holds only a weak reference to the
            // handler.
            EventAggregator.GetEvent<ViewResultsEvent>().Subscribe(OnViewResults, ThreadOption.UIThread, false, result => result != null);
            // No filter here: the handler checks the success flag itself.
            EventAggregator.GetEvent<TransitionGroupReProcessingCompleted>().Subscribe(OnReProcessingCompleted, ThreadOption.UIThread);
            EventAggregator.GetEvent<ProteinResultSelectedEvent>().Subscribe(OnProteinSelected, ThreadOption.UIThread, false, pr => pr != null);
            EventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread, false, pid => pid != null);
            EventAggregator.GetEvent<PeptideSpectrumMatchSelectedEvent>().Subscribe(OnPSMSelected, ThreadOption.UIThread, false, psm => psm != null);
            EventAggregator.GetEvent<FeatureSelectedEvent>().Subscribe(OnFeatureSelected, ThreadOption.UIThread, false, feature => feature != null);
            EventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnProjectClosed, ThreadOption.UIThread);
        }

        private void OnViewResults(Result result)
        {
            // Looked up first so the selection handlers use the routine of the result now shown.
            _routine = GetRoutine(result);

            // The peptide list listens for the protein list's first update, so it comes first.
            Show<PeptideRunResultsView>(_bottomRegion).DataContext = new PeptideRunResultsViewModel(result, EventAggregator);
            Show<ProteinRunResultsView>(_bottomRegion).DataContext = new ProteinRunResultsViewModel(result, EventAggregator);
            Show<PeptideSpectrumMatchRunResultsView>(_bottomRegion).DataContext = new PeptideSpectrumMatchRunResultsViewModel(result);
            // With no features, a feature list left from a previous result is removed instead of
            // showing stale rows.
            if (result.MS1Features.Any())
                Show<FeatureResultsView>(_bottomRegion).DataContext = new FeatureResultsViewModel(result, EventAggregator);
            else
                Remove(typeof(FeatureResultsView), _bottomRegion);
            Show<ResultSummaryView>(_documentRegion).DataContext = new ResultSummaryViewModel(result);
        }

        /// <summary>
        /// Reprocessed transitions are saved with the result, which is then shown again.
        /// </summary>
        private void OnReProcessingCompleted((bool, Result) completed)
        {
            // An unsuccessful reprocessing neither saves nor refreshes anything.
            if (!completed.Item1)
                return;

            // Saved before being shown again, so the file holds the reprocessed transitions;
            // OnViewResults then gives every list a new view model.
            completed.Item2.Save();
            OnViewResults(completed.Item2);
        }

        private void OnProteinSelected(ProteinResult proteinResult)
        {
            // Show returns the view already in the region, so each selection replaces that view's
            // data context.
            Show<ProteinDetailView>(_documentRegion).DataContext = new ProteinDetailViewModel(proteinResult, EventAggregator);
        }

        private void OnPeptideSelected(PeptideIdentification identification)
        {
            // The peptide inspector needs both a routine and a sample; the sweeping-function view
            // below depends on neither.
            if (_routine != null && identification.Run?.Sample != null)
            {
                OpenDataProvider(identification.Run.Sample);
                Show<PeptideDetailView>(_documentRegion).DataContext = new PeptideDetailViewModel(identification, _routine);
            }
            if (identification.DeuteriumExpansionSweepingFunction != null)
                Show<SweepingFunctionView>(_documentRegion).DataContext = new SweepingFunctionViewModel(identification);
        }

        private void OnPSMSelected(PeptideSpectrumMatch psm)
        {
            // Unlike the peptide inspector, the match inspector needs no routine.
            if (psm.Run?.Sample != null)
            {
                OpenDataProvider(psm.Run.Sample);
                Show<PeptideSpectrumMatchDetailView>(_documentRegion).DataContext = new PeptideSpectrumMatchDetailViewModel(psm, EventAggregator);
            }
        }

        private void OnFeatureSelected(IFeature feature)
        {
            // Other IFeature types are ignored, and so is any feature when no routine was found.
            if (feature is FeatureResult featureResult && _routine != null)
            {
                OpenDataProvider(featureResult.Run.Sample);
                Show<FeatureResultDetailView>(_documentRegion).DataContext = new FeatureResultDetailViewModel(featureResult, _routine);
            }
        }

        /// <summary>
        /// The inspectors read the run's spectra, but the routines close the providers when they
        /// finish and a reopened experiment's samples have none: the provider is made again from
        /// its type id, as the routines do, and opened.
        /// </summary>
        private void OpenDataProvider(Sample sample)
        {
            // First throws when no exported provider has the sample's type id.
            if (sample.DataProvider == null)
                sample.DataProvider = ServiceLocator.GetAllInstances<IDataProvider>().First(item => item.TypeId == sample.DataProviderType);
            // Called on every selection, whether the provider was just created or already set.
            sample.OpenDataProvider();
        }

        private void OnProjectClosed(object obj)
        {
            // Cleared so selections after closing do not use the previous project's routine
            // settings.
            _routine = null;
            foreach (var viewType in new[] { typeof(PeptideRunResultsView), typeof(ProteinRunResultsView), typeof(PeptideSpectrumMatchRunResultsView), typeof(FeatureResultsView) })
                Remove(viewType, _bottomRegion);
            foreach (var viewType in new[] { typeof(ResultSummaryView), typeof(ProteinDetailView), typeof(PeptideDetailView), typeof(PeptideSpectrumMatchDetailView), typeof(FeatureResultDetailView), typeof(SweepingFunctionView) })
                Remove(viewType, _documentRegion);
        }

        /// <summary>
        /// The exported identification routine that made the result, with the settings it was run
        /// with; null for results of other routines.
        /// </summary>
        private HXPeptideIdentificationRoutine GetRoutine(Result result)
        {
            if (result.ProcessingRoutine == null)
                return null;

            // FirstOrDefault returns null when no exported HX routine has the saved type id, and
            // the inspectors that need a routine then stay closed.
            var routine = ServiceLocator.GetAllInstances<IProcessingRoutine>().OfType<HXPeptideIdentificationRoutine>()
                .FirstOrDefault(item => item.TypeId == result.ProcessingRoutine.TypeId);
            // The saved settings are applied to the instance the locator returned before it is
            // handed to the inspectors.
            if (routine != null)
                routine.SetParameters(result.ProcessingRoutine);
            return routine;
        }

        private T Show<T>(string regionName) where T : System.Windows.FrameworkElement
        {
            AdaptSharedView(typeof(T), regionName);
            // A view of type T already in the region is reused; otherwise, or when the region does
            // not exist, one is resolved from the locator.
            return RegionManager.Regions.ContainsRegionWithName(regionName)
                ? RegionManager.Regions[regionName].Views.OfType<T>().FirstOrDefault() ?? ServiceLocator.GetInstance<T>()
                : ServiceLocator.GetInstance<T>();
        }

        private void Remove(Type viewType, string regionName)
        {
            if (!RegionManager.Regions.ContainsRegionWithName(regionName))
                return;

            var region = RegionManager.Regions[regionName];
            // ToList takes a snapshot so removing views does not change the collection being
            // enumerated; only views whose exact type matches are removed.
            foreach (var view in region.Views.Where(view => view?.GetType() == viewType).ToList())
                region.Remove(view);
        }
    }
}
