/*
 * Runs MS1 hydrogen-exchange processing over an experiment, one run result per peptide per run.
 * For each one the XIC is extracted and an elution window is chosen around its apex. The spectrum
 * under that window then gives peaks, a deuterated isotopic profile, a binomial and optional EX1
 * fit, a deconvoluted fit and assessment flags, in that order, because each step reads what the
 * one before it stored on the run result. Execute then builds deuteration results, replicate flags
 * and t-tests, saves the result and publishes it. ReExecute repeats only the steps that edited run
 * results ask for. The selectors registered in the constructor decide which implementations run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HXApp.Core;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Processing;
using HXApp.Core.Utility;
using HXApp.Processing.Steps;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;

namespace HXApp.Processing
{
    /// <summary>
    /// The MS1 HX-MS routine: for every run and peptide it extracts the XIC around the peptide's
    /// retention time, takes the spectrum under the chosen elution window, finds the deuterated
    /// isotopic profile, fits the deuteration, and then builds the deuteration results and the
    /// two-state t-tests.
    /// </summary>
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PeptideHXMSRoutine : HXRoutineBase
    {
        /// <summary>
        /// Each selector holds every imported implementation for its stage. The matching protected
        /// property reads the current choice and casts it, so the user's selection is read afresh
        /// on each call.
        /// </summary>
        protected readonly IProcessingStepSelector _xicExtractors;
        protected readonly IProcessingStepSelector _xicSmoothers;
        protected readonly IProcessingStepSelector _xicPeakPickers;
        protected readonly IProcessingStepSelector _msExtractors;
        protected readonly IProcessingStepSelector _msSmoothers;
        protected readonly IProcessingStepSelector _msPeakPickers;
        protected readonly IProcessingStepSelector _tTestCalculators;
        /// <summary>
        /// Serialises additions to result.RunResults in ProcessRun. The loop in Execute shown here
        /// calls ProcessRun one run at a time.
        /// </summary>
        private readonly object _runResultLock = new object();

        /// <summary>
        /// The sample names of the runs being processed or re-processed.
        /// </summary>
        protected ISet<string> mSampleNames = new HashSet<string>();

        /// <summary>
        /// The run whose XICs the others are aligned to: the first run of a reference protein state,
        /// else the first run.
        /// </summary>
        protected Run referenceRun;

        /// <summary>
        /// Steps are registered in this order. The seven multi-choice selectors are kept as fields
        /// for the properties below, while the directly imported settings objects are wrapped in
        /// single-component selectors that are only registered.
        /// </summary>
        [ImportingConstructor]
        public PeptideHXMSRoutine(AccurateMassSelector accurateMassSelector, DeuteratedProfileFinder deuteratedProfileFinder, XicSettings xicSettings, ResultSettings resultSettings, DeuterationResultGenerator deuterationResultGenerator, DeconvolutionDefaultPropertySelector deconvolutionDefaultPropertySelector, [ImportMany] IEnumerable<IXicExtractor> xicExtractors, [ImportMany] IEnumerable<ISmoothing> xicSmoothers, [ImportMany] IEnumerable<IChromatographicPeakDetection> xicPeakPickers, [ImportMany] IEnumerable<ISpectrumSelection> msExtractors, [ImportMany] IEnumerable<ISmoothing> msSmoothers, [ImportMany] IEnumerable<ISpectralPeakDetection> msPeakPickers, [ImportMany] IEnumerable<ITTestCalculator> tTestCalculators)
        {
            AccurateMassSelector = accurateMassSelector;
            // Overwrites the Name of the injected selector instance.
            AccurateMassSelector.Name = "MS Accurate Mass Selector";
            DeuteratedProfileFinder = deuteratedProfileFinder;
            XicSettings = xicSettings;
            ResultSettings = resultSettings;
            DeuterationResultGenerator = deuterationResultGenerator;
            DeconvolutionDefaultPropertySelector = deconvolutionDefaultPropertySelector;

            _xicExtractors = new ProcessingStepSelector("XIC Extraction", xicExtractors);
            _xicSmoothers = new ProcessingStepSelector("XIC Smoothing", xicSmoothers, true);
            _xicPeakPickers = new ProcessingStepSelector("XIC Peak Picking", xicPeakPickers);
            _msExtractors = new ProcessingStepSelector("MS Extraction", msExtractors);
            _msSmoothers = new ProcessingStepSelector("MS Smoothing", msSmoothers, true);
            _msPeakPickers = new ProcessingStepSelector("MS Peak Picking", msPeakPickers);
            _tTestCalculators = new ProcessingStepSelector("T-Test", tTestCalculators);

            RegisterStep(new ProcessingStepSelector("MS Mass Accuracy", AccurateMassSelector));
            RegisterStep(new ProcessingStepSelector("XIC Settings", XicSettings));
            RegisterStep(_xicExtractors);
            RegisterStep(_xicSmoothers);
            RegisterStep(_xicPeakPickers);
            RegisterStep(_msExtractors);
            RegisterStep(_msSmoothers);
            RegisterStep(_msPeakPickers);
            RegisterStep(new ProcessingStepSelector("Deuterated Profile Finder", DeuteratedProfileFinder));
            RegisterStep(new ProcessingStepSelector("Deuteration Results", DeuterationResultGenerator));
            RegisterStep(_tTestCalculators);
            RegisterStep(new ProcessingStepSelector("Deconvolution Defaults", DeconvolutionDefaultPropertySelector));
            RegisterStep(new ProcessingStepSelector("Result Settings", ResultSettings));
        }

        /// <summary>
        /// Fixed identifier, readable without an instance; TypeId returns the same string.
        /// </summary>
        public static string StaticTypeId => "05b79514-a30b-4a69-baca-326784eb9963";
        public override string TypeId => StaticTypeId;
        public override string Name => "Peptide HX-MS";
        public override string Description => "Processes MS1 data to extract hydrogen exchange deuteration information on a per-peptide basis.";
        public override bool IsActive => true;
        public override IList<Tag> Tags => new List<Tag> { HXApp.Core.Constants.HydrogenDeuteriumExchangeTag };

        protected AccurateMassSelector AccurateMassSelector { get; }
        protected DeuteratedProfileFinder DeuteratedProfileFinder { get; }
        protected XicSettings XicSettings { get; }
        protected ResultSettings ResultSettings { get; }
        protected DeuterationResultGenerator DeuterationResultGenerator { get; }
        protected DeconvolutionDefaultPropertySelector DeconvolutionDefaultPropertySelector { get; }
        /// <summary>
        /// An as-cast, so each of these is null when the selected step does not implement the
        /// interface. The smoother and XIC peak picker are called with null-conditionals, but the
        /// extractors, the MS peak picker and the t-test calculator are dereferenced directly.
        /// </summary>
        protected IXicExtractor Ms1XicExtractor => _xicExtractors.SelectedProcessingStep as IXicExtractor;
        protected ISmoothing XicSmoother => _xicSmoothers.SelectedProcessingStep as ISmoothing;
        protected IChromatographicPeakDetection XicPeakPicker => _xicPeakPickers.SelectedProcessingStep as IChromatographicPeakDetection;
        protected ISpectrumSelection MsExtractor => _msExtractors.SelectedProcessingStep as ISpectrumSelection;
        protected ISmoothing MsSmoother => _msSmoothers.SelectedProcessingStep as ISmoothing;
        protected ISpectralPeakDetection MsPeakPicker => _msPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;
        protected ITTestCalculator TTestCalculator => _tTestCalculators.SelectedProcessingStep as ITTestCalculator;

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            // A non-Experiment input gets only an error line; output is not cleared and progress
            // is not reset.
            if (!(experimentBase is Experiment experiment))
            {
                OutputText("------ ERROR: Cannot process the selected experiment type using '" + Name + "' (" + DateTime.Now + ") ------ ");
                return;
            }

            EventAggregator?.GetEvent<ClearOutputEvent>().Publish(null);
            OutputText("------ Processing Started (" + DateTime.Now + ") ------ ");
            ResetProgress(worker);
            // One progress increment is reported per peptide per run in ProcessRun, so the total
            // matches GetTotalProgressSteps.
            SetProgressFinish(GetTotalProgressSteps(experiment));

            // A blank result name falls back to the routine name plus the current timestamp.
            var name = string.IsNullOrWhiteSpace(ResultSettings.ResultName) ? Name + " Result (" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ")" : ResultSettings.ResultName;
            var result = new Result(name, experiment)
            {
                SavesMSData = ResultSettings.SaveMSData,
                SavesXICData = ResultSettings.SaveXICData,
                MassTolerance = new MassTolerance { Value = AccurateMassSelector.MassTolerance, Option = AccurateMassSelector.MassToleranceOption },
                ProcessingRoutine = new PersistedProcessingRoutine(this)
            };
            // Sample names are collected as a set, so runs sharing a sample appear once.
            mSampleNames = new HashSet<string>(experiment.Runs.Select(run => run.SampleName));
            // Null when the experiment has no runs.
            referenceRun = experiment.Runs.FirstOrDefault(run => run.ProteinState.IsReference) ?? experiment.Runs.FirstOrDefault();

            var timer = Stopwatch.StartNew();
            try
            {
                foreach (var run in experiment.Runs)
                {
                    // Cancelling between runs returns without saving or adding a result; the
                    // finally block still closes the open providers.
                    if (worker.CancellationPending)
                        return;

                    // Each run's provider stays open until the finally block, not just until its
                    // run is done.
                    OpenDataProvider(run);
                    ProcessRun(worker, run, result, experiment);
                }

                // A cancellation that stops ProcessRun partway is caught here, before
                // finalization.
                if (worker.CancellationPending)
                    return;

                // Needs every run result to be in place, since deuteration results and t-tests
                // aggregate across runs.
                FinalizeResult(worker, result, experiment);

                SavedRoutines.Write(result.ProcessingRoutine);
                // The results folder is created before saving, so a first save into a new location
                // works.
                Directory.CreateDirectory(experiment.ResultsLocation);
                result.Save();
                OutputText("------ Processing Completed (" + DateTime.Now + ") - Duration = " + timer.Elapsed + " ------");
            }
            catch (Exception ex)
            {
                // Any failure in processing, finalizing or saving is reported with the elapsed
                // time, and the result is not added to the experiment.
                ReportError(ex, timer.Elapsed);
                return;
            }
            finally
            {
                // Runs on every exit path, including cancellation and exceptions, and closes only
                // the providers still open.
                foreach (var run in experiment.Runs.Where(run => run.DataProviderIsOpen))
                {
                    CloseDataProvider(run);
                }
            }

            // Reached only after a successful save; the placeholder is added to the experiment
            // before the events announce it.
            var placeholder = new ResultPlaceholder(experiment, result);
            experiment.Results.Add(placeholder);
            EventAggregator?.GetEvent<ResultAddedEvent>().Publish(placeholder);
            EventAggregator?.GetEvent<ViewResultEvent>().Publish(result);
            EventAggregator?.GetEvent<StatusUpdateEvent>().Publish("Processing Succeeded");
        }

        /// <summary>
        /// Re-processes the given run results as their Requires* flags ask (and extracts again the
        /// spectrum and XIC that a saved result left out), then refreshes the deuteration flags and
        /// t-tests of the peptides they belong to.
        /// </summary>
        public override IList<RunResult> ReExecute(BackgroundWorker worker, Result result, IList<RunResult> runResults, bool silent = false)
        {
            // referenceRun is left as Execute set it; only the sample names are narrowed to the
            // runs being re-processed.
            mSampleNames = new HashSet<string>(runResults.Select(rr => rr.Run.SampleName));
            ResetProgress(worker);
            SetProgressFinish(runResults.Count);

            var changed = false;
            foreach (var runResult in runResults)
            {
                // The provider is opened only when some extraction may happen; ReprocessRunResult
                // opens it again before each extraction.
                if (!runResult.SkipDataExtraction && (runResult.RequiresXICExtraction || runResult.RequiresMSExtraction || runResult.XIC == null || runResult.Spectrum == null))
                {
                    OpenDataProvider(runResult.Run);
                }

                ReportProgressAndIncrement(worker, "Re-processing " + runResult.Run.FileName + " - " + runResult.Peptide.Sequence);
                // The or-assignment keeps changed true once any run result was recalculated.
                changed |= ReprocessRunResult(worker, result, runResult, silent);

                // Cleared whatever ReprocessRunResult returned, so the same edits are not applied
                // twice, including the fragment flag this routine does not otherwise read.
                runResult.RequiresXICExtraction = false;
                runResult.RequiresMSExtraction = false;
                runResult.RequiresReCalculations = false;
                runResult.RequiresFragmentReCalculations = false;
            }

            // When nothing was recalculated, the deuteration results, flags and t-tests are left
            // untouched.
            if (changed)
            {
                result.BuildFastQueryDataStructures();
                // Distinct, so a peptide with several edited run results is refreshed once.
                foreach (var peptide in runResults.Select(rr => rr.Peptide).Distinct())
                {
                    if (!result.DeuterationResultsMap.TryGetValue(peptide.Id, out var deuterationResults))
                        continue;

                    foreach (var deuterationResult in deuterationResults)
                    {
                        UpdateAssessmentFlags(deuterationResult);
                        // A t-test is refreshed only for peptides that already have a comparison
                        // result; none is created here.
                        if (result.ComparisonResultsMap.ContainsKey(peptide.Id))
                        {
                            TTestCalculator.UpdateSinglePeptide(result.Experiment, result, peptide, deuterationResult.ProteinState, deuterationResult.Labeling);
                        }
                    }
                }
            }

            if (!silent)
            {
                OutputText("------ Re-Processing Completed (" + DateTime.Now + ") ------");
            }

            return runResults;
        }

        /// <summary>
        /// Extracts again and/or recalculates one peptide run result as its Requires* flags ask.
        /// Returns true when anything was recalculated. The flags are left set for overriding
        /// routines; ReExecute clears them.
        /// </summary>
        protected virtual bool ReprocessRunResult(BackgroundWorker worker, Result result, RunResult runResult, bool silent = false)
        {
            // Starts from the explicit request. Each branch below that changes the profile also
            // forces recalculation.
            var recalculate = runResult.RequiresReCalculations;

            // A spectrum or XIC that the saved result left out is extracted again to be shown; the
            // values calculated from it stand.
            if (!runResult.SkipDataExtraction && runResult.XIC == null && !runResult.RequiresXICExtraction)
            {
                OpenDataProvider(runResult.Run);
                ExtractXICData(runResult, false);
            }

            // When XIC extraction is requested, the spectrum is re-extracted in the branch further
            // down, so it is not fetched here as well.
            if (!runResult.SkipDataExtraction && runResult.Spectrum == null && !runResult.RequiresMSExtraction && !runResult.RequiresXICExtraction)
            {
                OpenDataProvider(runResult.Run);
                runResult.Spectrum = ExtractMSData(runResult);
            }

            // selectElutionWindow is false, so StartRt and StopRt keep their stored values. A
            // positive XicMass makes ExtractXICData reuse the same m/z instead of choosing again.
            if (!runResult.SkipDataExtraction && runResult.RequiresXICExtraction)
            {
                OpenDataProvider(runResult.Run);
                ExtractXICData(runResult, false);
                recalculate = true;
            }

            // A new XIC alone also re-extracts the spectrum, peaks and observed profile, so the
            // profile matches the current data.
            if (!runResult.SkipDataExtraction && (runResult.RequiresMSExtraction || runResult.RequiresXICExtraction))
            {
                OpenDataProvider(runResult.Run);
                ExtractSpectrumAndProfile(runResult);
                recalculate = true;
            }

            // A pending manual edit of the observed profile is applied once and then cleared; it
            // is only applied while that profile exists.
            if (runResult.IsotopicProfileOperation != null && runResult.ObservedIsotopicProfile != null)
            {
                Apply(runResult.IsotopicProfileOperation, runResult.ObservedIsotopicProfile);
                runResult.IsotopicProfileOperation = null;
                recalculate = true;
            }

            // Same for a manual edit of the deconvoluted profile. ApplyDeconvolution then refits
            // it, and keeps it when SkipDeconvolution is set.
            if (runResult.DeconvolutionIsotopicProfileOperation != null && runResult.DeconvolutionIsotopicProfile != null)
            {
                Apply(runResult.DeconvolutionIsotopicProfileOperation, runResult.DeconvolutionIsotopicProfile);
                runResult.DeconvolutionIsotopicProfileOperation = null;
                recalculate = true;
            }

            if (!recalculate)
                return false;

            // Fit before flags, because the flags read the fitted deuteration and p-value.
            ApplyDeuteriumCalculations(runResult);
            UpdateAssessmentFlags(runResult);
            return true;
        }

        /// <summary>
        /// Creates the run result of every peptide of the experiment in the given run.
        /// </summary>
        protected virtual void ProcessRun(BackgroundWorker worker, Run run, Result result, Experiment experiment)
        {
            // Peptides are processed in collection order; each adds exactly one run result unless
            // cancelled first.
            foreach (var peptide in experiment.Peptides.PeptideCollection)
            {
                // Returns mid-run; Execute checks cancellation again before finalizing.
                if (worker.CancellationPending)
                    return;

                ReportProgressAndIncrement(worker, "Processing " + run.FileName + " - " + peptide.Sequence);

                // The theoretical profile is computed once and stored on the peptide, so later
                // runs reuse it.
                if (peptide.TheoreticalIsotopicProfile == null || !peptide.TheoreticalIsotopicProfile.Any())
                {
                    peptide.TheoreticalIsotopicProfile = peptide.GetIsotopicProfile();
                }

                // New run results take their EX1, terminal amide and deconvolution defaults from
                // the current settings objects.
                var runResult = new RunResult(peptide, run)
                {
                    IsUsedInCalculation = true,
                    IsTerminalAmideExchangable = DeuterationResultGenerator.IsTerminalAmideExchangable,
                    IncludeNTerminalAmide = DeuterationResultGenerator.IsTerminalAmideExchangable,
                    IsEx1 = DeuteratedProfileFinder.EX1ByDefault,
                    DeconvolutionType = DeconvolutionDefaultPropertySelector.DefaultType,
                    DeconvolutionKaiserBeta = DeconvolutionDefaultPropertySelector.DefaultKaiserBeta,
                    DeconvolutionResamplingDistance = DeconvolutionDefaultPropertySelector.DefaultResampling,
                    DeconvolutionUseFittedProfileForCentroid = DeconvolutionDefaultPropertySelector.UseFittedPeaks
                };

                // Order matters: the XIC step sets the elution window the spectrum is summed over,
                // and the fit needs the observed profile.
                try
                {
                    ExtractXICData(runResult, true);
                    ExtractSpectrumAndProfile(runResult);
                    ApplyDeuteriumCalculations(runResult);
                }
                catch (Exception e)
                {
                    // A failing peptide is logged and processing continues. Its run result keeps
                    // whatever was set before the failure and is still flagged and added.
                    OutputText($"Error processing peptide id '{peptide.Id}' in run '{run.FileName}': {e.Message}");
                }

                // Runs after a failure too, so a run result with no profile or fit gets
                // TooFewPeaks and SingleBinomialNoFit.
                UpdateAssessmentFlags(runResult);

                lock (_runResultLock)
                {
                    result.RunResults.Add(runResult);
                }
            }
        }

        /// <summary>
        /// Builds the deuteration results of every peptide, state and labeling, their flags and
        /// the two-state t-tests.
        /// </summary>
        protected virtual void FinalizeResult(BackgroundWorker worker, Result result, Experiment experiment)
        {
            ReportProgress(worker, "Calculating deuteration results...");
            // The query structures are rebuilt from the freshly added run results before the
            // generator uses them.
            result.BuildFastQueryDataStructures();
            DeuterationResultGenerator.Execute(experiment, result);

            foreach (var deuterationResult in result.DeuterationResults)
            {
                UpdateAssessmentFlags(deuterationResult);
            }

            // The t-tests run after the deuteration results and their flags exist.
            TTestCalculator.Execute(experiment, result);
        }

        /// <summary>
        /// One step for each peptide in each run.
        /// </summary>
        protected virtual int GetTotalProgressSteps(Experiment experiment)
        {
            // For example, 3 runs and 40 peptides give 120 steps.
            return experiment.Runs.Count * experiment.Peptides.PeptideCollection.Count;
        }

        /// <summary>
        /// Extracts the XIC within the peptide's retention time variance. On the first extraction
        /// the m/z is the monoisotopic one when locked, else the predicted deuterated m/z whose XIC
        /// is the most intense, and the elution window is centred on the XIC apex nearest the
        /// mapped retention time.
        /// </summary>
        protected virtual void ExtractXICData(RunResult runResult, bool selectElutionWindow)
        {
            var peptide = runResult.Peptide;
            // The extracted range is the variance plus a full window width on each side. For
            // example, a retention time of 10, variance 0.5 and width 1 give 8.5 to 11.5. The
            // start is clamped at zero below.
            var startRt = peptide.RetentionTime - XicSettings.RTVariance - XicSettings.Width;
            var stopRt = peptide.RetentionTime + XicSettings.RTVariance + XicSettings.Width;

            IList<double> candidates;
            // A positive XicMass means an m/z was already chosen for this run result, so
            // re-extraction keeps it.
            if (runResult.XicMass > 0)
                candidates = new List<double> { runResult.XicMass };
            else if (XicSettings.UseMonoisotopicMZ)
                candidates = new List<double> { peptide.MonoIsotopicMass };
            else
                candidates = DeuteriumCalculationUtility.GetPredictedDeuteratedMasses(peptide, runResult.IsTerminalAmideExchangable, runResult.Run.Labeling.LabelingPercent, DeuteratedProfileFinder.PercentIntensityThreshold);

            IIonChromatogram xic = null;
            // Keeps the candidate whose XIC has the largest summed intensity; on a tie the earlier
            // candidate stays. XicMass records which m/z won.
            foreach (var mz in candidates)
            {
                var candidate = Ms1XicExtractor.GetExtractedIonChromatogram(runResult.Run, mz, peptide.IonMobility, peptide.IonMobilityTolerance, Math.Max(0, startRt), stopRt);
                if (xic == null || candidate.YValues.Sum() > xic.YValues.Sum())
                {
                    xic = candidate;
                    runResult.XicMass = mz;
                }
            }

            // The smoothed values are rebuilt into an IonChromatogram that keeps the original m/z
            // range, level, precursor and ion mobility.
            var smoothed = XicSmoother?.Execute(xic);
            if (smoothed != null)
            {
                xic = new IonChromatogram(xic.StartMZ, xic.EndMZ, xic.Level, xic.PrecursorMass, xic.IonMobility, smoothed.XValues, smoothed.YValues);
            }

            runResult.XIC = xic;
            runResult.XICPeaks = XicPeakPicker?.Execute(xic);

            // Re-extraction passes false, so a window set earlier or by the user is preserved.
            if (!selectElutionWindow)
                return;

            // The apex is the most intense picked peak within the variance window; without one,
            // the most intense point there; without data, the mapped retention time.
            var apex = peptide.RetentionTime;
            // Only picked peaks whose apex lies within the variance of the mapped retention time
            // compete, and the most intense wins.
            var inWindow = runResult.XICPeaks?.Where(p => Math.Abs(p.RT - peptide.RetentionTime) <= XicSettings.RTVariance).OrderByDescending(p => p.Intensity).FirstOrDefault();
            if (inWindow != null)
            {
                apex = inWindow.RT;
            }
            else
            {
                // Fallback scan over raw points within the same variance; when none lies there,
                // the apex stays at the mapped retention time.
                var best = double.MinValue;
                for (var i = 0; i < xic.Count; i++)
                {
                    if (Math.Abs(xic.XValues[i] - peptide.RetentionTime) <= XicSettings.RTVariance && xic.YValues[i] > best)
                    {
                        best = xic.YValues[i];
                        apex = xic.XValues[i];
                    }
                }
            }

            // The window is Width wide, centred on the apex. For example, an apex at 10.2 with
            // width 1 gives 9.7 to 10.7. Because the apex is within the variance, the window falls
            // inside the extracted range.
            runResult.StartRt = apex - XicSettings.Width / 2.0;
            runResult.StopRt = apex + XicSettings.Width / 2.0;
        }

        /// <summary>
        /// The spectrum summed over the elution window around the peptide mass, smoothed when a
        /// smoother is selected.
        /// </summary>
        protected virtual IMassSpectrum ExtractMSData(RunResult runResult)
        {
            // The m/z, ion mobility and window passed to the extractor all come from the run
            // result and its peptide.
            var spectrum = MsExtractor.Execute(runResult.Run, runResult.StartRt, runResult.StopRt, runResult.Peptide.MonoIsotopicMass, runResult.Peptide.IonMobility, runResult.Peptide.IonMobilityTolerance);
            // A null spectrum skips smoothing and is returned as null.
            var smoothedData = spectrum == null ? null : MsSmoother?.Execute(spectrum);
            if (smoothedData != null)
            {
                // The smoothed values are combined with the original spectrum to make the result.
                spectrum = new MassSpectrum(smoothedData.XValues, smoothedData.YValues, spectrum);
            }

            return spectrum;
        }

        /// <summary>
        /// Depends on StartRt and StopRt, so it must follow an ExtractXICData call that selected
        /// the window.
        /// </summary>
        private void ExtractSpectrumAndProfile(RunResult runResult)
        {
            runResult.Spectrum = ExtractMSData(runResult);
            // Without a spectrum the profile finder still runs, but on an empty peak list. Peaks
            // are sorted by m/z before it sees them.
            runResult.MSPeaks = runResult.Spectrum == null ? new List<MSPeak>() : MsPeakPicker.Execute(runResult.Spectrum).OrderBy(p => p.MZ).ToList();
            runResult.ObservedIsotopicProfile = DeuteratedProfileFinder.Execute(runResult, runResult.MSPeaks, AccurateMassSelector);
        }

        private static void Apply(IsotopicProfileOperation operation, IsotopicProfile profile)
        {
            // Remove deletes the peak at the index; any other operation type replaces that peak
            // with NewPeak.
            if (operation.Type == IsotopicProfileOperationType.Remove)
            {
                profile.RemovePeak(operation.PeakIndex);
            }
            else
            {
                profile[operation.PeakIndex] = operation.NewPeak;
            }
        }

        /// <summary>
        /// Fits the binomial deuterium uptake of the peptide to an observed profile over the given
        /// undeuterated profile: the measured shift of the centroid, the fitted profile, its shift
        /// and the fit's p-value (NaN with fewer than two peaks).
        /// </summary>
        private static (double Measured, double WeightedMeasured, IsotopicProfile Fitted, double FittedDeuteration, double WeightedFitted, double PValue) Fit(RunResult runResult, IsotopicProfile observed, IsotopicProfile theoretical)
        {
            var peptide = runResult.Peptide;
            // Fewer than two positive peaks cannot be fitted, so every value is NaN and the fitted
            // profile is null.
            if (observed == null || observed.Count(peak => peak.Intensity > 0) < 2)
                return (double.NaN, double.NaN, null, double.NaN, double.NaN, double.NaN);

            var observedPeaks = observed.Peaks.ToList();
            // The deuteration ratio fitted against the theoretical peaks is expanded binomially
            // into the fitted profile.
            var ratio = DeuteriumCalculationUtility.GetDeuterationFromDistribution(peptide, observedPeaks, theoretical.Peaks.ToList(), runResult.IsTerminalAmideExchangable);
            var fittedPeaks = DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForPeptide(peptide, ratio, theoretical.Peaks.ToList(), runResult.IsTerminalAmideExchangable);
            var fitted = new IsotopicProfile(peptide.MonoIsotopicMass, peptide.Charge, fittedPeaks);
            // Average-mass differences are in m/z, so multiplying by the charge gives mass units.
            // For example, a centroid shift of 0.75 at charge 2 is 1.5.
            return (peptide.Charge * (observed.AverageMass - theoretical.AverageMass), peptide.Charge * (observed.WeightedAverageMass - theoretical.WeightedAverageMass), fitted,
                peptide.Charge * (fitted.AverageMass - theoretical.AverageMass), peptide.Charge * (fitted.WeightedAverageMass - theoretical.WeightedAverageMass), DeuteriumCalculationUtility.FitPValue(observedPeaks, fittedPeaks));
        }

        /// <summary>
        /// Measured deuteration from the centroid shift, fitted deuteration from the binomial
        /// expansion that best matches the observed profile, and the fit's p-value; then the same
        /// from the deconvoluted profile.
        /// </summary>
        protected virtual void ApplyDeuteriumCalculations(RunResult runResult)
        {
            var peptide = runResult.Peptide;
            var observed = runResult.ObservedIsotopicProfile;

            var fit = Fit(runResult, observed, peptide.TheoreticalIsotopicProfile);
            runResult.MeasuredDeuteration = fit.Measured;
            runResult.WeightedMeasuredDeuteration = fit.WeightedMeasured;
            // When no fit is possible, the previous fitted profile is kept, while the numeric
            // values become NaN.
            runResult.FittedDeuteratedIsotopicProfile = fit.Fitted ?? runResult.FittedDeuteratedIsotopicProfile;
            runResult.FittedDeuteration = fit.FittedDeuteration;
            runResult.WeightedFittedDeuteration = fit.WeightedFitted;
            runResult.FittedProfilePValue = fit.PValue;
            // Called after the fitted profile is stored, because deconvolution may centre on it.
            ApplyDeconvolution(runResult);
            // Without a fit the EX1 values are left as they were, and the final value is the NaN
            // fitted deuteration.
            if (fit.Fitted == null)
            {
                runResult.FinalFittedDeuteration = runResult.FittedDeuteration;
                return;
            }

            var observedPeaks = observed.Peaks.ToList();

            // Defaults describe a single population holding the whole fitted uptake.
            runResult.Ex1FittedDeuteration1 = runResult.FittedDeuteration;
            runResult.Ex1FittedDeuteration2 = 0;
            runResult.Ex1Ratio1 = 1;
            runResult.Ex1Ratio2 = 0;
            if (runResult.IsEx1)
            {
                // Deuteration ratios of the two populations and the first one's share.
                var ex1 = DeuteriumCalculationUtility.PerformDoubleBinomial(peptide, observedPeaks, runResult.IsTerminalAmideExchangable);
                var exchangers = DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(peptide.Sequence, runResult.IsTerminalAmideExchangable);
                // Populations are ordered so that population 1 has the lower uptake, and the share
                // follows its population. For example, ratios 0.6 and 0.2, share 0.3 and 10
                // exchangers give 2 and 6 deuterons, with ratios 0.7 and 0.3.
                runResult.Ex1FittedDeuteration1 = Math.Min(ex1.Item1, ex1.Item2) * exchangers;
                runResult.Ex1FittedDeuteration2 = Math.Max(ex1.Item1, ex1.Item2) * exchangers;
                runResult.Ex1Ratio1 = ex1.Item1 <= ex1.Item2 ? ex1.Item3 : 1 - ex1.Item3;
                runResult.Ex1Ratio2 = 1 - runResult.Ex1Ratio1;
            }

            // The final value is the single binomial fit even when EX1 is on.
            runResult.FinalFittedDeuteration = runResult.FittedDeuteration;
        }

        /// <summary>
        /// Deconvolutes the spectrum by the run result's method (unless the user set its
        /// deconvoluted profile by hand), takes the deconvoluted profile from the peaks of the
        /// deconvoluted spectrum (isotope k carrying k deuterons) and fits it as the observed
        /// profile is fitted, over the single undeuterated peak.
        /// </summary>
        protected virtual void ApplyDeconvolution(RunResult runResult)
        {
            var peptide = runResult.Peptide;
            // With SkipDeconvolution set, the stored deconvoluted profile is kept and only
            // refitted at the end.
            if (!runResult.SkipDeconvolution)
            {
                // Cleared first, so an earlier deconvolution does not survive when this one cannot
                // run.
                runResult.DeconvolutionSpectrum = null;
                runResult.DeconvolutionPeaks = null;
                runResult.DeconvolutionIsotopicProfile = null;
                var profile = runResult.DeconvolutionUseFittedProfileForCentroid ? runResult.FittedDeuteratedIsotopicProfile : runResult.ObservedIsotopicProfile;
                if (runResult.DeconvolutionType != HXDeconvolutionType.None && runResult.Spectrum != null && profile != null)
                {
                    // The first deconvoluter whose full-spectrum capability matches whether the
                    // type is RawKaiser is used. With no locator or no match nothing runs, and the
                    // spectrum stays null.
                    var deconvoluter = ServiceLocator?.GetAllInstances<IDeuteriumDeconvoluter>().FirstOrDefault(d => d.CanPerformFullSpectrumDeconvolution == (runResult.DeconvolutionType == HXDeconvolutionType.RawKaiser));
                    deconvoluter?.ExecuteSingle(runResult, runResult.Spectrum, profile.Where(peak => peak.Intensity > 0).ToList());
                }

                // The deconvoluter's output is read back from the run result, where ExecuteSingle
                // is expected to leave it.
                if (runResult.DeconvolutionSpectrum != null)
                {
                    // Peaks under the profile finder's share of the highest are left out, as from the observed profile.
                    var peaks = MsPeakPicker.Execute(runResult.DeconvolutionSpectrum);
                    // For example, a highest peak of 2000 and a threshold of 5 give 100. With no
                    // peaks, DefaultIfEmpty makes the maximum 0, so nothing is dropped.
                    var threshold = peaks.Select(p => p.Intensity).DefaultIfEmpty().Max() * DeuteratedProfileFinder.PercentIntensityThreshold / 100.0;
                    runResult.DeconvolutionPeaks = peaks.Where(p => p.Intensity >= threshold).OrderBy(p => p.MZ).ToList();
                    var deconvoluted = new IsotopicProfile(peptide.MonoIsotopicMass, peptide.Charge);
                    // Inclusive range, so the profile has NumExchangableHydrogens + 1 slots. Each
                    // is the most intense peak within half a unit over the charge of the expected
                    // m/z, for example within 0.25 at charge 2, or a zero-intensity peak.
                    for (var k = 0; k <= runResult.NumExchangableHydrogens; k++)
                    {
                        var mz = peptide.MonoIsotopicMass + k * HXApp.Core.Constants.MassDifferenceForH2 / peptide.Charge;
                        deconvoluted[k] = runResult.DeconvolutionPeaks.Where(p => Math.Abs(p.MZ - mz) < 0.5 / peptide.Charge).OrderByDescending(p => p.Intensity).FirstOrDefault() ?? new MSPeak(mz, 0, 0, 0, 0);
                    }

                    runResult.DeconvolutionIsotopicProfile = deconvoluted;
                }
            }

            // The reference is one unit peak at the monoisotopic m/z. A missing profile, or one
            // with fewer than two positive slots, gives NaN values and a null fitted profile.
            var fit = Fit(runResult, runResult.DeconvolutionIsotopicProfile, new IsotopicProfile(peptide.MonoIsotopicMass, peptide.Charge, new[] { new MSPeak(peptide.MonoIsotopicMass, 1, 0, 0, 0) }));
            runResult.DeconvolutionMeasuredDeuteration = fit.Measured;
            runResult.DeconvolutionWeightedMeasuredDeuteration = fit.WeightedMeasured;
            runResult.DeconvolutionFittedIsotopicProfile = fit.Fitted;
            runResult.DeconvolutionFittedDeuteration = fit.FittedDeuteration;
            runResult.DeconvolutionWeightedFittedDeuteration = fit.WeightedFitted;
            runResult.DeconvolutionFittedProfilePValue = fit.PValue;
        }

        /// <summary>
        /// Replaces the built-in flags of a peptide run result from its profile and fit; a
        /// critical or very poor result is left out of the calculations, and one that these flags
        /// had left out counts again once it passes.
        /// </summary>
        protected virtual void UpdateAssessmentFlags(RunResult runResult)
        {
            // A run result is excluded by any critical flag, or by the very poor binomial fit
            // flag.
            bool Excludes(AssessmentFlag flag) => flag.Impact == AssessmentFlagImpact.Critical || flag.Id == AssessmentFlag.SingleBinomialVeryPoorFit.Id;
            // Recorded before the built-in flags are cleared, so a flag-based exclusion can be
            // lifted below.
            var wasExcluded = runResult.AssessmentFlags.Any(Excludes);
            // Only built-in flags are replaced; any others stay and still count toward exclusion.
            runResult.AssessmentFlags.RemoveAll(flag => AssessmentFlag.DefaultFlags.Any(item => item.Id == flag.Id));

            // Needs three positive peaks, one more than Fit needs, so a two-peak fit still gets
            // this flag.
            if (runResult.ObservedIsotopicProfile == null || runResult.ObservedIsotopicProfile.Count(peak => peak.Intensity > 0) < 3)
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.TooFewPeaks);
            }

            // Checked from most to least severe, so only one fit flag is added. A NaN p-value
            // fails both comparisons and adds none.
            if (double.IsNaN(runResult.FittedDeuteration))
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.SingleBinomialNoFit);
            }
            else if (runResult.FittedProfilePValue < DeuteratedProfileFinder.VeryPoorFitPval)
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.SingleBinomialVeryPoorFit);
            }
            else if (runResult.FittedProfilePValue < DeuteratedProfileFinder.PoorFitPval)
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.SingleBinomialPoorFit);
            }

            if (runResult.CorrectedPercentFittedDeuteration > 100)
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.OverMaximumPercentDeuteration);
            }

            // A run result with no flag-based exclusion before keeps its IsUsedInCalculation
            // value, so an exclusion made without a flag is not undone.
            if (runResult.AssessmentFlags.Any(Excludes))
            {
                runResult.IsUsedInCalculation = false;
            }
            else if (wasExcluded)
            {
                runResult.IsUsedInCalculation = true;
            }
        }

        /// <summary>
        /// Sets the replicate flags of a deuteration result: a high standard deviation of the
        /// corrected % deuteration, and fewer than two valid replicates.
        /// </summary>
        protected virtual void UpdateAssessmentFlags(DeuterationResult deuterationResult)
        {
            // Only these two flags are replaced; any others on the deuteration result stay.
            deuterationResult.AssessmentFlags.RemoveAll(flag => flag.Id == AssessmentFlag.LargeStandardDeviation.Id || flag.Id == AssessmentFlag.NotEnoughReplicates.Id);

            // A NaN standard deviation fails the comparison and is not flagged.
            if (deuterationResult.CorrectedPercentFittedDeuterationStandardDeviation > DeuterationResultGenerator.MaxStandardDeviationInReplicates)
            {
                deuterationResult.AssessmentFlags.Add(AssessmentFlag.LargeStandardDeviation);
            }

            // For example, an NValue of 1 is flagged; an NValue of 2 is not.
            if (deuterationResult.NValue < 2)
            {
                deuterationResult.AssessmentFlags.Add(AssessmentFlag.NotEnoughReplicates);
            }
        }
    }
}
