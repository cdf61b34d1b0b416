/*
 * This is the shared base for the peptide identification routines: subclasses supply only
 * DoProcessingWork, and the base handles the rest of the run. The constructor wraps each injected
 * tool list and each fixed settings object in a ProcessingStepSelector and registers them as
 * steps. The typed properties then read back whichever step is currently selected. Execute creates
 * a Result, runs DoProcessingWork on it, persists the routine and result, and announces them
 * through the event aggregator. Data providers opened along the way, by OpenDataProvider or
 * CalculateComplexityForFeature, are closed in Execute's finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Processing.Steps;

namespace Proteomics.Processing
{
    /// <summary>
    /// Base of the peptide identification routines: holds the mass selectors, settings and the
    /// MS1/MS2 data tools as selectable steps, and runs DoProcessingWork on a new Result that is
    /// then saved and added to the experiment.
    /// </summary>
    public abstract class HXPeptideIdentificationRoutine : ProcessingRoutineBase
    {
        /// <summary>
        /// Each selector holds one list of interchangeable tools; the matching property below casts
        /// the current selection to the tool interface.
        /// </summary>
        private readonly IProcessingStepSelector _psmSearchAlgorithms;
        private readonly IProcessingStepSelector _xicExtractors;
        private readonly IProcessingStepSelector _xicSmoothers;
        private readonly IProcessingStepSelector _xicPeakPickers;
        private readonly IProcessingStepSelector _msExtractors;
        private readonly IProcessingStepSelector _msSmoothers;
        private readonly IProcessingStepSelector _msPeakPickers;
        private readonly IProcessingStepSelector _msmsSmoothers;
        private readonly IProcessingStepSelector _msmsPeakPickers;

        protected HXPeptideIdentificationRoutine(
            AccurateMassSelector parentAccurateMassSelector,
            AccurateMassSelector fragmentAccurateMassSelector,
            RetentionTimeSettings retentionTimeSettings,
            PeptideConflictResolutionSettings peptideConflictResolutionSettings,
            PeptideIdentificationParameters generalParameters,
            MS1FeatureDetector featureDetector,
            HXSpectralComplexityCalculator spectralComplexityCalculator,
            IEnumerable<IPeptideIdentificationStep> peptideIdentificationAlgorithms,
            IEnumerable<IXicExtractor> xicExtractors,
            IEnumerable<ISmoothing> xicSmoothers,
            IEnumerable<IChromatographicPeakDetection> xicPeakPickers,
            IEnumerable<ISpectrumSelection> msExtractors,
            IEnumerable<ISmoothing> msSmoothers,
            IEnumerable<ISpectralPeakDetection> msPeakPickers,
            IEnumerable<ISmoothing> msmsSmoothers,
            IEnumerable<ISpectralPeakDetection> msmsPeakPickers)
        {
            // The two selectors get distinct names because both are of type AccurateMassSelector,
            // and the name is how they can be told apart.
            ParentAccurateMassSelector = parentAccurateMassSelector;
            ParentAccurateMassSelector.Name = "MS Accurate Mass Selector";
            FragmentAccurateMassSelector = fragmentAccurateMassSelector;
            FragmentAccurateMassSelector.Name = "MS/MS Accurate Mass Selector";
            RetentionTimeSettings = retentionTimeSettings;
            PeptideConflictResolutionSettings = peptideConflictResolutionSettings;
            PeptideIdentificationParameters = generalParameters;
            FeatureDetector = featureDetector;
            SpectralComplexityCalculator = spectralComplexityCalculator;

            _psmSearchAlgorithms = new ProcessingStepSelector("Peptide Identification", peptideIdentificationAlgorithms);
            _xicExtractors = new ProcessingStepSelector("XIC Extraction", xicExtractors);
            _xicSmoothers = new ProcessingStepSelector("XIC Smoothing", xicSmoothers, true);
            _xicPeakPickers = new ProcessingStepSelector("XIC Peak Picking", xicPeakPickers);
            _msExtractors = new ProcessingStepSelector("MS Extraction", msExtractors);
            _msSmoothers = new ProcessingStepSelector("MS Smoothing", msSmoothers, true);
            _msPeakPickers = new ProcessingStepSelector("MS Peak Picking", msPeakPickers);
            _msmsSmoothers = new ProcessingStepSelector("MS/MS Smoothing", msmsSmoothers, true);
            _msmsPeakPickers = new ProcessingStepSelector("MS/MS Peak Picking", msmsPeakPickers);

            // The search algorithm is registered first, then the fixed settings objects, each
            // wrapped in a one-item selector, then the MS1, MS and MS/MS tool lists.
            RegisterStep(_psmSearchAlgorithms);
            RegisterStep(new ProcessingStepSelector("MS Mass Accuracy", ParentAccurateMassSelector));
            RegisterStep(new ProcessingStepSelector("MS/MS Mass Accuracy", FragmentAccurateMassSelector));
            RegisterStep(new ProcessingStepSelector("Retention Time Settings", RetentionTimeSettings));
            RegisterStep(new ProcessingStepSelector("Conflict Resolution Settings", PeptideConflictResolutionSettings));
            RegisterStep(new ProcessingStepSelector("Peptide Identification Parameters", PeptideIdentificationParameters));
            RegisterStep(new ProcessingStepSelector("MS1 Feature Detection", FeatureDetector));
            RegisterStep(new ProcessingStepSelector("Spectral Complexity Calculator", SpectralComplexityCalculator));
            RegisterStep(_xicExtractors);
            RegisterStep(_xicSmoothers);
            RegisterStep(_xicPeakPickers);
            RegisterStep(_msExtractors);
            RegisterStep(_msSmoothers);
            RegisterStep(_msPeakPickers);
            RegisterStep(_msmsSmoothers);
            RegisterStep(_msmsPeakPickers);
        }

        /// <summary>
        /// Every read builds a new list holding a new tag instance.
        /// </summary>
        public override IList<Tag> Tags => new List<Tag> { Core.Constants.ProteinIdentificationTag };

        public AccurateMassSelector ParentAccurateMassSelector { get; }
        public AccurateMassSelector FragmentAccurateMassSelector { get; }
        public RetentionTimeSettings RetentionTimeSettings { get; }
        public PeptideConflictResolutionSettings PeptideConflictResolutionSettings { get; }
        public PeptideIdentificationParameters PeptideIdentificationParameters { get; }
        public MS1FeatureDetector FeatureDetector { get; }
        public HXSpectralComplexityCalculator SpectralComplexityCalculator { get; }

        /// <summary>
        /// These use "as", so a missing selection or one of another type yields null;
        /// CalculateComplexityForFeature null-checks only MsSmoother.
        /// </summary>
        public IPeptideIdentificationStep PSMSearchAlgorithm => _psmSearchAlgorithms.SelectedProcessingStep as IPeptideIdentificationStep;
        public IXicExtractor XicExtractor => _xicExtractors.SelectedProcessingStep as IXicExtractor;
        public ISmoothing XicSmoother => _xicSmoothers.SelectedProcessingStep as ISmoothing;
        public IChromatographicPeakDetection XicPeakPicker => _xicPeakPickers.SelectedProcessingStep as IChromatographicPeakDetection;
        public ISpectrumSelection MsExtractor => _msExtractors.SelectedProcessingStep as ISpectrumSelection;
        public ISmoothing MsSmoother => _msSmoothers.SelectedProcessingStep as ISmoothing;
        public ISpectralPeakDetection MsPeakDetector => _msPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;
        public ISmoothing MsMsSmoother => _msmsSmoothers.SelectedProcessingStep as ISmoothing;
        public ISpectralPeakDetection MsMsPeakDetector => _msmsPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            // Any experiment that is not an Experiment only gets an error line; no progress reset,
            // event or Result follows.
            if (!(experimentBase is Experiment experiment))
            {
                OutputText(string.Format("------ ERROR: Cannot process the selected experiment type using '{0}' ({1}) ------ ", Name, DateTime.Now));
                return;
            }

            EventAggregator.GetEvent<ClearOutputEvent>().Publish(null);
            OutputText(string.Format("------ Processing Started ({0}) ------ ", DateTime.Now));
            ResetProgress(worker);

            var stopWatch = Stopwatch.StartNew();
            // The Result is named from the routine name and the start time, and it is not attached
            // to the experiment until everything below succeeds.
            var result = new Result(string.Format("{0} Result ({1})", Name, DateTime.Now), experiment);
            try
            {
                // DoProcessingWork is expected to check worker.CancellationPending itself;
                // cancellation is only detected after it returns.
                DoProcessingWork(worker, experiment, result);

                // On cancellation nothing is saved or added to the experiment.
                if (worker.CancellationPending)
                {
                    OutputText(string.Format("------ Processing Cancelled ({0}) - Duration = {1} ------", DateTime.Now, stopWatch.Elapsed));
                    EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Cancelled");
                    return;
                }

                // A snapshot of this routine's configuration is written to the saved routines
                // before the result itself is saved.
                result.ProcessingRoutine = new PersistedProcessingRoutine(this);
                SavedRoutines.Write(result.ProcessingRoutine);
                result.Save();
                OutputText(string.Format("------ Processing Completed ({0}) - Duration = {1} ------", DateTime.Now, stopWatch.Elapsed));
            }
            catch (Exception ex)
            {
                // After an error the result is neither added nor announced, but the finally block
                // still closes the data providers.
                ReportError(ex, stopWatch.Elapsed);
                return;
            }
            finally
            {
                // This runs on success, cancellation and error alike, closing every sample
                // provider left open during processing.
                foreach (var run in experiment.Runs.Where(run => run.Sample.DataProviderIsOpen))
                    run.Sample.CloseDataProvider();
            }

            // Only a completed, non-cancelled run reaches this point: the result is added first,
            // and then listeners are told it exists and should be shown.
            experiment.Results.Add(result);
            EventAggregator.GetEvent<ResultAddedEvent>().Publish(result);
            EventAggregator.GetEvent<ViewResultsEvent>().Publish(result);
            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Processing Succeeded");
        }

        /// <summary>
        /// Fills result from the experiment's runs.
        /// </summary>
        protected abstract void DoProcessingWork(BackgroundWorker worker, Experiment experiment, Result result);

        /// <summary>
        /// The provider is resolved lazily: the first registered IDataProvider whose TypeId equals
        /// the sample's DataProviderType is used. If no provider matches, First throws
        /// InvalidOperationException.
        /// </summary>
        protected virtual void OpenDataProvider(Sample sample)
        {
            if (sample.DataProviderIsOpen)
                return;

            if (sample.DataProvider == null)
                sample.DataProvider = ServiceLocator.GetAllInstances<IDataProvider>().First(item => item.TypeId == sample.DataProviderType);

            sample.OpenDataProvider();
        }

        /// <summary>
        /// Computes the feature's deuterium-expansion sweeping function and complexity from the MS1
        /// spectrum over its elution window, and for each labeling of the experiment the overlap
        /// error with the MS1 features found nearby. With saveData the expanded spectra are kept on
        /// the feature, keyed by labeling name; with updateFeature its sweeping function and
        /// complexity are replaced.
        /// </summary>
        public void CalculateComplexityForFeature(IFeature feature, bool updateFeature, bool saveData)
        {
            var sample = feature.Run.Sample;
            OpenDataProvider(sample);

            var startRT = feature.StartRT;
            var endRT = feature.EndRT;
            // This also catches NaN, since any comparison with NaN is false. A window that is
            // empty, inverted or NaN is centred on startRT (0 if NaN) with width
            // RTExtractionWidth. For example, startRT = endRT = 10 with width 2 gives 9 to 11.
            if (!(endRT > startRT))
            {
                var rt = double.IsNaN(startRT) ? 0 : startRT;
                startRT = rt - RetentionTimeSettings.RTExtractionWidth / 2;
                endRT = rt + RetentionTimeSettings.RTExtractionWidth / 2;
            }

            // MsExtractor and MsPeakDetector are used without null checks, so both must have a
            // selection; smoothing is optional.
            IMassSpectrum spectrum = MsExtractor.Execute(sample, startRT, endRT, feature.MonoIsotopicMass);
            if (MsSmoother != null && MsSmoother.Enabled)
            {
                var smoothed = MsSmoother.Execute(spectrum);
                // The smoothed values are wrapped in a new MassSpectrum built with the original
                // spectrum as its third argument.
                spectrum = new MassSpectrum(smoothed.XValues, smoothed.YValues, spectrum);
            }

            // With no peaks, the method returns before it updates the feature or computes any
            // overlap error.
            var peaks = MsPeakDetector.Execute(spectrum).OrderBy(peak => peak.MZ).ToList();
            if (!peaks.Any())
                return;

            if (updateFeature)
            {
                // The best peak shape among the detected peaks is used to build the sweeping
                // function, and the complexity is then derived from that function.
                var best = SpectralComplexityCalculator.GetBestPeakShape(peaks);
                feature.DeuteriumExpansionSweepingFunction = SpectralComplexityCalculator.CalculateSweepingFunction(feature, spectrum, best);
                feature.SpectralComplexity = SpectralComplexityCalculator.CalculateComplexityFromSweepingFunction(feature.DeuteriumExpansionSweepingFunction);
            }

            // Features within the calculator's offsets around the target, above its intensity
            // cutoff, other than the target itself.
            var lower = feature.MonoIsotopicMass + SpectralComplexityCalculator.NearbyFeaturesLowerMassOffset;
            // Both offsets are added to the monoisotopic mass; for example, mass 1000 with offsets
            // -5 and +20 gives a window of 995 to 1020.
            var upper = feature.MonoIsotopicMass + SpectralComplexityCalculator.NearbyFeaturesUpperMassOffset;
            // The cutoff is a percentage of the strongest peak: a maximum of 2,000,000 at 5
            // percent gives 100,000. Max cannot throw here because peaks is known to be non-empty.
            var cutoff = peaks.Max(peak => peak.Intensity) * SpectralComplexityCalculator.NearbyFeaturesPercentIntensityCutoff / 100.0;
            var nearbyPeaks = peaks.Where(peak => peak.MZ >= lower && peak.MZ <= upper && peak.Intensity >= cutoff).ToList();
            // A detected feature is dropped as the target itself only when its mass is within this
            // one-sided tolerance and its charge also matches.
            var tolerance = ParentAccurateMassSelector.GetMZToleranceForMassOneSide(feature.MonoIsotopicMass);
            // Features are detected at the centre of the extraction window, using only the
            // filtered nearby peaks.
            var nearbyFeatures = FeatureDetector.Execute((startRT + endRT) / 2, nearbyPeaks, feature.Run, ParentAccurateMassSelector)
                .Where(item => Math.Abs(item.MonoIsotopicMass - feature.MonoIsotopicMass) > tolerance || item.Charge != feature.Charge)
                .Cast<IFeature>().ToList();

            // Labelings with a LabelingTime of zero or less are skipped.
            foreach (var labeling in feature.Run.Experiment.Labelings.Where(item => item.LabelingTime > 0))
            {
                SpectralComplexityCalculator.CalculateDeuterationOverlapErrorForTimePoint(feature, labeling, nearbyFeatures, ParentAccurateMassSelector, saveData);
            }
        }
    }
}
