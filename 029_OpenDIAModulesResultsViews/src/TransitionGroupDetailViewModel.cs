/*
 * Holds the state behind the transition group detail view: the current result and its data
 * extractor, the selected group and two display switches. Selections arrive as
 * ScoredTransitionResultSelectedEvent on the UI thread. If a result lacks cached chromatograms,
 * they are extracted under a progress dialog before the result is wrapped and made the selection.
 * Spectra are extracted only through the ExtractSpectrum command, after a one-time confirmation
 * whose acceptance is saved in settings. Result must be set first, because both extraction paths
 * go through the extractor its setter creates.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.UI.Controls;
using OpenDIA.Core.Domain;
using OpenDIA.Core.Events;
using OpenDIA.Processing.Data;
using OpenDIA.Modules.Results.Properties;

namespace OpenDIA.Modules.Results.Views
{
    [Export]
    public class TransitionGroupDetailViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IServiceLocator _serviceLocator;
        private Core.Domain.Result _result;
        private ScoredTransitionResultViewModel _selectedTransitionGroup;
        private OpenDIADataExtractor _dataExtractor;

        private bool _showParent = true;
        private bool _differentColors = true;

        [ImportingConstructor]
        public TransitionGroupDetailViewModel(IEventAggregator eventAggregator, IServiceLocator serviceLocator)
        {
            _eventAggregator = eventAggregator;
            _serviceLocator = serviceLocator;
            // ThreadOption.UIThread runs the handler on the UI thread, where it opens dialogs and
            // raises notifications the view listens to.
            _eventAggregator.GetEvent<ScoredTransitionResultSelectedEvent>().Subscribe(OnTransitionGroupSelected, ThreadOption.UIThread);
            ExtractSpectrum = new DelegateCommand(OnExtractSpectrum);
        }

        public DelegateCommand ExtractSpectrum { get; }

        public Result Result
        {
            get => _result;
            set
            {
                // Each assignment disposes the previous extractor and builds one for the new
                // result, even when the same result is set again.
                _result = value;
                _dataExtractor?.Dispose();
                _dataExtractor = new OpenDIADataExtractor(_result, _serviceLocator);
                NotifyPropertyChanged(() => Result);
            }
        }

        public ScoredTransitionResultViewModel SelectedTransitionGroup
        {
            get => _selectedTransitionGroup;
            set
            {
                _selectedTransitionGroup = value;
                NotifyPropertyChanged(() => SelectedTransitionGroup);
                // CanExtractSpectrum depends on the selection, so it is announced along with it.
                NotifyPropertyChanged(() => CanExtractSpectrum);
            }
        }

        public bool ShowParent
        {
            get => _showParent;
            set
            {
                _showParent = value;
                NotifyPropertyChanged(() => ShowParent);
            }
        }

        public bool DifferentColors
        {
            get => _differentColors;
            set
            {
                _differentColors = value;
                NotifyPropertyChanged(() => DifferentColors);
            }
        }

        /// <summary>
        /// Also true when nothing is selected, because the null-conditional compares null with
        /// null. Otherwise it stays true only until the result has a cached parent spectrum.
        /// </summary>
        public bool CanExtractSpectrum => SelectedTransitionGroup?.TransitionResult.CachedParentSpectrum == null;

        private void OnTransitionGroupSelected(OpenDIA.Core.Domain.ScoredTransitionResult transitionResult)
        {
            // Re-selecting the current result is ignored, so its view model is not rebuilt and no
            // redraw is triggered.
            if (transitionResult == null || transitionResult == SelectedTransitionGroup?.TransitionResult)
            {
                return;
            }

            // Extraction is started before the new view model is created and assigned as the
            // selection.
            if (transitionResult.CachedParentXIC == null || transitionResult.CachedTransitionXICs == null)
            {
                ExtractChromatograms(transitionResult);
            }

            SelectedTransitionGroup = new ScoredTransitionResultViewModel(transitionResult);
        }

        private void ExtractChromatograms(ScoredTransitionResult transitionResult)
        {
            var progress = new ProgressDialog("Extracting chromatograms...") { IsIntermediate = true };
            // The worker lambda hands its BackgroundWorker sender to the extractor. If Result was
            // never set, the null-conditional makes this do nothing.
            progress.RunWorkerThread((s, e) => _dataExtractor?.ExtractChromatograms((BackgroundWorker)s, transitionResult));
        }

        private void OnExtractSpectrum()
        {
            // Declining cancels the extraction; once accepted, the prompt no longer appears.
            if (!ShowDataExtractionPrompt())
            {
                return;
            }

            var transitionResult = SelectedTransitionGroup?.TransitionResult;
            if (transitionResult == null)
            {
                return;
            }

            var progress = new ProgressDialog("Extracting spectrum...") { IsIntermediate = true };
            progress.RunWorkerThread((s, e) => _dataExtractor?.ExtractSpectrum((BackgroundWorker)s, transitionResult));
            // Announced so bindings re-read the cached spectrum state. In the view, it is the
            // CanExtractSpectrum name that triggers a redraw, since the SelectedTransitionGroup
            // name is ignored there.
            NotifyPropertyChanged(() => CanExtractSpectrum);
            NotifyPropertyChanged(() => SelectedTransitionGroup);
        }

        private bool ShowDataExtractionPrompt()
        {
            // The flag persists through Settings.Default.Save, so the prompt shows until the user
            // answers Yes once; answering No leaves it to appear again next time.
            if (!Settings.Default.ViewedDataExtractionPrompt)
            {
                var result = System.Windows.MessageBox.Show(
                    "Each run has to be loaded once for the first " +
                    "time a corresponding transition result is clicked. " +
                    "This initial loading can take anywhere between several seconds to a few minutes (per run). " +
                    "After each run is loaded for the first time, additional data extractions will be fast. " +
                    "Would you like to proceed?",
                    "Data Extraction",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    Settings.Default.ViewedDataExtractionPrompt = true;
                    Settings.Default.Save();
                    return true;
                }

                return false;
            }

            return true;
        }
    }
}
