/*
 * Extends the peptide HX MS1 routine so that DIA MS/MS fragment data can rescue or check peptide
 * deuteration. The constructor adds fragment-side pipeline steps and presets Savitzky-Golay
 * smoothing for both XIC levels. ProcessRun runs the base MS1 processing on a run and then, for
 * each peptide in parallel, picks its DIA bins, extracts an MS2 spectrum and its peaks, and adds
 * fragment results. FinalizeResult then filters fragments, finalizes through the base and computes
 * final deuteration, t-tests and surrogate-fragment stability. ReprocessRunResult redoes the
 * fragment work for one peptide run result, steered by that result's Requires* flags, and the
 * assessment-flag overrides add MS2-specific quality flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HXApp.Core.Domain;
using HXApp.Core.Processing;
using HXApp.Processing.Steps;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Proteomics.Processing.Steps;
using ObriRia.Core.Domain;
using ObriRia.Processing.Steps;

namespace HXApp.Processing
{
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        /// <summary>
        /// Selectors for the four MS/MS stages. Each is registered as a pipeline step in the
        /// constructor, and the matching property below reads its current choice.
        /// </summary>
        protected readonly IProcessingStepSelector _ms2XicExtractors;
        protected readonly IProcessingStepSelector _ms2XicSmoothers;
        protected readonly IProcessingStepSelector _ms2Smoothers;
        protected readonly IProcessingStepSelector _ms2PeakPickers;

        /// <summary>
        /// The casts use "as", so these properties return null when nothing is selected or the
        /// selected step does not implement the expected interface.
        /// </summary>
        protected IXicExtractor Ms2XicExtractor => _ms2XicExtractors.SelectedProcessingStep as IXicExtractor;
        protected ISmoothing Ms2XicSmoother => _ms2XicSmoothers.SelectedProcessingStep as ISmoothing;
        protected AccurateMassSelector FragmentAccurateMassSelector { get; }
        protected HXSpectralComplexityCalculator SpectralComplexityCalculator { get; }
        protected DIASettings DIASettings { get; }
        protected ISmoothing Ms2Smoother => _ms2Smoothers.SelectedProcessingStep as ISmoothing;
        protected ISpectralPeakDetection Ms2PeakDetector => _ms2PeakPickers.SelectedProcessingStep as ISpectralPeakDetection; private readonly object _resultListLock = new object();
        /// <summary>
        /// When true, ReprocessRunResult returns right after the base MS1 reprocessing and does no
        /// fragment work at all.
        /// </summary>
        private bool _ms1ReprocessingOnly;

        /// <summary>
        /// Built by MEF. The parent mass selector and the MS1-level step lists go to the base, and
        /// the fragment-side parts are stored here and wrapped in selectors.
        /// </summary>
        [ImportingConstructor]
        public PeptideHXDIARoutine(AccurateMassSelector parentAccurateMassSelector, AccurateMassSelector fragmentAccurateMassSelector, DeuteratedProfileFinder deuteratedProfileFinder, XicSettings xicSettings, ResultSettings resultSettings, DeuterationResultGenerator deuterationResultGenerator, DeconvolutionDefaultPropertySelector deconvolutionDefaultPropertySelector, HXSpectralComplexityCalculator spectralComplexityCalculator, DIASettings diaSettings, [ImportMany] IEnumerable<IXicExtractor> xicExtractors, [ImportMany] IEnumerable<IXicExtractor> ms2XicExtractors, [ImportMany] IEnumerable<ISmoothing> xicSmoothers, [ImportMany] IEnumerable<ISmoothing> ms2XicSmoothers, [ImportMany] IEnumerable<IChromatographicPeakDetection> xicPeakPickers, [ImportMany] IEnumerable<ISpectrumSelection> msExtractors, [ImportMany] IEnumerable<ISmoothing> msSmoothers, [ImportMany] IEnumerable<ISpectralPeakDetection> msPeakPickers, [ImportMany] IEnumerable<ISmoothing> ms2Smoothers, [ImportMany] IEnumerable<ISpectralPeakDetection> ms2PeakPickers, [ImportMany] IEnumerable<ITTestCalculator> tTestCalculators) : base(parentAccurateMassSelector, deuteratedProfileFinder, xicSettings, resultSettings, deuterationResultGenerator, deconvolutionDefaultPropertySelector, xicExtractors, xicSmoothers, xicPeakPickers, msExtractors, msSmoothers, msPeakPickers, tTestCalculators)
        {
            FragmentAccurateMassSelector = fragmentAccurateMassSelector;
            FragmentAccurateMassSelector.Name = "MS/MS Accurate Mass Selector";
            SpectralComplexityCalculator = spectralComplexityCalculator;
            DIASettings = diaSettings;
            // Uses the sequence as is when it is already a list, otherwise materializes it. The
            // threshold loop and the MS/MS peak-picking selector then work on the same list of
            // detector objects.
            var ms2PeakDetectors = ms2PeakPickers as IList<ISpectralPeakDetection> ?? ms2PeakPickers.ToList();

            foreach(var detector in ms2PeakDetectors)
            {
                // Every MS/MS peak detector gets a peak-to-background ratio of 0.05 before it is
                // offered for selection.
                detector.PeakToBackgroundRatio = 0.05;
            }

            // These flags are set on the injected ResultSettings, the same object handed to the
            // base, so MS and XIC raw data are not saved with results.
            resultSettings.SaveMSData = false;
            resultSettings.SaveXICData = false;

            var fragmentAccurateMassSelectorProcessingStep =
                new ProcessingStepSelector("MS/MS Mass Accuracy", FragmentAccurateMassSelector);
            var spectralComplexityCalculatorProcessingStep = new ProcessingStepSelector("Spectral Complexity Calculator", SpectralComplexityCalculator);
            var diaSettingsProcessingStep = new ProcessingStepSelector("DIA Settings", DIASettings);

            _ms2XicExtractors = new ProcessingStepSelector("MS/MS XIC Extration", ms2XicExtractors);
            _ms2XicSmoothers = new ProcessingStepSelector("MS/MS XIC Smoothing", ms2XicSmoothers, true);
            _ms2Smoothers = new ProcessingStepSelector("MS/MS Smoothing", ms2Smoothers, true);
            _ms2PeakPickers = new ProcessingStepSelector("MS/MS Peak Picking", ms2PeakDetectors);

            // The base must already have registered a step keyed "XIC Smoothing", because the
            // lookup result is dereferenced directly. The Savitzky-Golay smoother is selected if
            // present, otherwise the selection becomes null.
            var xicSmoothingStep =
                ProcessingSteps.FirstOrDefault(x => x.Key == "XIC Smoothing");
            xicSmoothingStep.SelectedProcessingStep =
                xicSmoothingStep.ProcessingSteps.FirstOrDefault(x => x is SavitzkyGolaySmoothing);
            // Only an actual Savitzky-Golay selection is enabled and set to window size 5 and data
            // spacing 0.01.
            if (xicSmoothingStep.SelectedProcessingStep is SavitzkyGolaySmoothing xicSavitzkyStep)
            {
                xicSavitzkyStep.Enabled = true;
                xicSavitzkyStep.WindowSize = 5;
                xicSavitzkyStep.DataSpacing = 0.01;
            }

            // The same Savitzky-Golay preset is applied to the MS/MS XIC smoother, so MS1 and MS2
            // XICs start with identical smoothing.
            _ms2XicSmoothers.SelectedProcessingStep =
                _ms2XicSmoothers.ProcessingSteps.FirstOrDefault(x => x is SavitzkyGolaySmoothing);
            if (_ms2XicSmoothers.SelectedProcessingStep is SavitzkyGolaySmoothing ms2XicSavitzkyStep)
            {
                ms2XicSavitzkyStep.Enabled = true;
                ms2XicSavitzkyStep.WindowSize = 5;
                ms2XicSavitzkyStep.DataSpacing = 0.01;
            }

            // The numeric positions place the new steps in the base step order: fragment mass
            // accuracy at 2, spectral complexity at 3, and the MS/MS stages at 11 to 14. DIA
            // settings use the overload without a position.
            RegisterStep(2, fragmentAccurateMassSelectorProcessingStep);
            RegisterStep(3, spectralComplexityCalculatorProcessingStep);

            RegisterStep(11, _ms2XicExtractors);
            RegisterStep(12, _ms2XicSmoothers);
            RegisterStep(13, _ms2Smoothers);
            RegisterStep(14, _ms2PeakPickers);

            RegisterStep(diaSettingsProcessingStep);
        }

        /// <summary>
        /// "new" hides the base static id. TypeId returns this value, so this routine is identified
        /// apart from its base.
        /// </summary>
        public static new string StaticTypeId => "b2515b56-953f-4db5-b338-0fe863c99e44";
        /// <summary>
        /// The routine is offered only when beta features are enabled in the global performance
        /// settings.
        /// </summary>
        public override bool IsActive => GlobalPerformanceSettings.Default.BetaFeaturesEnabled;
        public override string Name => "Peptide HX-DIA (Review Only)";
        public override string Description => "Processes DIA MS/MS data to extract hydrogen exchange deuteration information on a per-peptide basis. This algorithm can rescue peptide deuteration by using fragment information from MS2.";
        public override string TypeId => StaticTypeId;

        /// <summary>
        /// Only peptide run results are handled. The return value starts as the base MS1
        /// reprocessing result and is forced true when fragments are re-evaluated or surrogate
        /// deuteration is recomputed.
        /// </summary>
        protected override bool ReprocessRunResult(BackgroundWorker worker, Result result, RunResult runResult, bool silent = false)
        {
            if (runResult.IsPeptideRunResult)
            {
                var ms1ProcessingResult = base.ReprocessRunResult(worker, result, runResult, silent);

                if (_ms1ReprocessingOnly)
                {
                    return ms1ProcessingResult;
                }

                // Bins are recomputed only when missing or empty. If there are still none,
                // fragment work is skipped and the MS1 result is returned unchanged.
                if (runResult.SelectedFragmentationBins == null || !runResult.SelectedFragmentationBins.Any())
                {
                    runResult.SelectedFragmentationBins = GetFragmentationBins(runResult.Run, runResult);
                    if (!runResult.SelectedFragmentationBins.Any())
                    {
                        OutputText($"Peptide mass '{runResult.Peptide.MonoIsotopicMass}' does not have any associated DIA bins for peptide id '{runResult.Peptide.Id}' in run '{runResult.Run.FileName}'. Skipping fragment calculations.");
                        return ms1ProcessingResult;
                    }
                }

                // Raw data is read only while the run's data provider is open. Otherwise whatever
                // spectrum, peaks and XICs are cached stay as they are.
                if (runResult.Run.DataProviderIsOpen)
                {
                    // The MS2 spectrum and its peaks are re-extracted when MS or XIC extraction is
                    // pending or no spectrum is cached, for example after ProcessRun has cleared
                    // the caches.
                    if (runResult.RequiresMSExtraction || runResult.RequiresXICExtraction || runResult.CachedFragmentSpectrum == null)
                    {
                        runResult.CachedFragmentSpectrum = GetMS2Spectrum(runResult.Run, runResult);
                        runResult.CachedFragmentPeaks = GetMS2Peaks(runResult.CachedFragmentSpectrum);
                    }

                    if (runResult.RequiresMSExtraction || runResult.RequiresXICExtraction)
                    {
                        // Old fragments are cleared before new ones are evaluated and added, so
                        // the peptide's fragment set reflects only the fresh MS2 peaks. The query
                        // structures are adjusted before the three peptide-level filtering calls
                        // that follow.
                        ClearExistingFragmentsFromResult(result, runResult);
                        EvaluateAndAddFragmentsToResult(result, runResult);

                        AdjustFastQueryStructures(result, runResult);

                        ReenableSharedFragments(result, runResult.Peptide);
                        PeptideOutlierRemoval(result, runResult.Peptide);
                        EnforceSharedFragmentsOnly(result, runResult.Peptide.Id);

                        ms1ProcessingResult = true;
                    }
                }

                if (result.FragmentRunResultMap.TryGetValue(runResult.Peptide.Id, out var fragmentResults))
                {
                    // Only fragment results whose run sample name is in mSampleNames take part in
                    // the XIC check and the deuterium calculations below.
                    fragmentResults = fragmentResults.Where(x => mSampleNames.Contains(x.Run.SampleName)).ToList();

                    if (runResult.Run.DataProviderIsOpen)
                    {
                        // XICs are re-extracted when XIC extraction is pending, none are cached,
                        // or the counts differ. For example, 8 filtered fragments against 6 cached
                        // XICs triggers extraction.
                        if (runResult.RequiresXICExtraction || runResult.CachedFragmentXICs == null || fragmentResults.Count != runResult.CachedFragmentXICs.Count)
                        {
                            ExtractFragmentXICs(runResult, fragmentResults);
                        }
                    }

                    foreach (var fragmentResult in fragmentResults)
                    {
                        // Per-fragment deuterium recalculation happens only when fragment
                        // recalculation alone is requested. With MS or XIC extraction pending, it
                        // is skipped here.
                        if (runResult.RequiresFragmentReCalculations && !runResult.RequiresMSExtraction && !runResult.RequiresXICExtraction)
                        {
                            ApplyDeuteriumCalculationsForFragment(fragmentResult);
                        }
                    }

                    if (runResult.RequiresFragmentReCalculations && !runResult.RequiresMSExtraction && !runResult.RequiresXICExtraction)
                    {
                        // The peptide's surrogate deuterium value is recomputed from the filtered
                        // fragments under the same condition.
                        ApplySurrogateDeuteriumCalculation(runResult, fragmentResults);
                        ms1ProcessingResult = true;
                    }
                }

                // After any re-extraction, fragment deuteration permutations are resampled. With
                // several protein states this runs once per comparison, and otherwise once per
                // deuteration result that has a replicate in the selected samples.
                if (runResult.RequiresXICExtraction || runResult.RequiresMSExtraction)
                {
                    if (result.Experiment.ProteinStates.Count > 1)
                    {
                        // Same-state comparisons are excluded, and comparisons sharing a
                        // SymetricalIdentifier are sampled only once.
                        foreach (var comparisonResult in result.ComparisonResultsMap[runResult.Peptide.Id].Where(x => x.ProteinState1.Name != x.ProteinState2.Name).DistinctBy(x => x.SymetricalIdentifier))
                        {
                            SampleFragmentDeuterationPermutationsDifferential(result, comparisonResult);
                        }
                    }
                    else
                    {
                        // ToList takes a snapshot of the matching deuteration results before each
                        // one is sampled.
                        foreach (var deuterationResult in result.DeuterationResultsMap[runResult.Peptide.Id].Where(x => x.ReplicateResults.Any(rr => mSampleNames.Contains(rr.Run.SampleName))).ToList())
                        {
                            SampleFragmentDeuterationPermutationsSingleState(result, deuterationResult);
                        }
                    }
                }

                // Flags are refreshed on every peptide reprocess. Final deuteration is reset only
                // when MS1 or fragment recalculation was requested.
                UpdateAssessmentFlags(runResult);

                if (runResult.RequiresReCalculations || runResult.RequiresFragmentReCalculations)
                {
                    SetFinalDeuterationForPeptide(result, runResult.Peptide.Id);
                }

                return ms1ProcessingResult;
            }

            // Fragment run results cannot be reprocessed directly and throw. Any other kind of
            // result returns false.
            if (runResult.IsFragmentRunResult)
            {
                throw new NotImplementedException("Re-execute should occur on peptide results only.");
            }

            return false;
        }

        protected override IMassSpectrum ExtractMSData(RunResult runResult)
        {
            // Without a merged DIA bin, the base MS1 extraction is used unchanged.
            if(runResult.MergedFragmentationBin == null)
            {
                return base.ExtractMSData(runResult);
            }

            var deltaPrecursorMz = 2.0;

            // The m/z window is the merged bin widened by 2.0 on each side. For example, bin 500
            // to 525 gives 498 to 527.
            var adjustedStartMZ = runResult.MergedFragmentationBin.Minimum - deltaPrecursorMz;
            var adjustedStopMZ = runResult.MergedFragmentationBin.Maximum + deltaPrecursorMz;

            // Ion mobility is given as a centre and half-width. For example, start 20 and stop 24
            // give 22 with tolerance 2.
            var ionMobility = (runResult.IonMobilityStart + runResult.IonMobilityStop) / 2.0;
            var ionMobilityTolerance = (runResult.IonMobilityStop - runResult.IonMobilityStart) / 2.0;

            var dataExtractionSettings = new DataExtractionSettings
            {
                MSLevel = "1",
                AggregationType = DataAggregationType.Sum,
                RTRanges = new List<Range> { new Range(runResult.StartRt, runResult.StopRt) },
                MZRanges = new List<Range> { new Range(adjustedStartMZ, adjustedStopMZ) },
                IonMobility = ionMobility,
                IonMobilityTolerance = ionMobilityTolerance,
                TargetMass = runResult.Peptide.MonoIsotopicMass
            };
            var spectrum = runResult.Run.GetAggregatedSpectrum(dataExtractionSettings);
            if (spectrum != null)
            {
                // The spectrum is padded with zeroes out to the window ends, then titled with its
                // RT range, peptide mass and file name.
                spectrum = SpectrumHelper.WrapSpectrumWithZeroes(spectrum, adjustedStartMZ, adjustedStopMZ);
                spectrum.Title = "MS (RT=" + runResult.StartRt.ToString("N2") + "-" + runResult.StopRt.ToString("N2") + " Mass=" + runResult.Peptide.MonoIsotopicMass.ToString("N4") + ") - " + Path.GetFileName(runResult.Run.FileName);
            }

            // When a smoother is selected and returns data, the spectrum is rebuilt from the
            // smoothed X and Y values, with the unsmoothed spectrum passed as the template.
            var smoothedData = MsSmoother?.Execute(spectrum);
            if(smoothedData != null)
            {
                spectrum = new MassSpectrum(smoothedData.XValues, smoothedData.YValues, spectrum);
            }

            return spectrum;
        }

        /// <summary>
        /// The base MS1 processing runs first. A run without DIA windows then throws, and the
        /// fast-query structures are built before alignment and the per-peptide loop.
        /// </summary>
        protected override void ProcessRun(BackgroundWorker worker, Run run, Result result, Experiment experiment)
        {
            base.ProcessRun(worker, run, result, experiment);

            if (run.FragmentationBins == null || !run.FragmentationBins.Any())
            {
                throw new Exception("DIA windows are not defined for this run '" + run.FileName + "'.");
            }

            result.BuildFastQueryDataStructures();

            if (DIASettings.PerformXICAlignmnents)
            {
                PerformXICAlignments(worker, run, result, experiment);
            }

            // Cancellation is checked before the loop and in each iteration. Break lets iterations
            // already started finish and stops later ones from starting.
            if (worker.CancellationPending)
            {
                return;
            }

            Parallel.ForEach(experiment.Peptides.PeptideCollection, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (peptide, innerState) =>
            {
                if (worker.CancellationPending)
                {
                    innerState.Break();
                    return;
                }

                ReportProgressAndIncrement(worker, "Processing " + run.FileName + " - " + peptide.Sequence);

                try
                {
                    // Each peptide is skipped, with a message where shown, when it has no parent
                    // run result, no merged DIA bin or no MS2 spectrum.
                    var runResult = GetParentRunResult(result, run, peptide);
                    if (runResult == null)
                    {
                        OutputText($"Peptide deuteration results not found for peptide id '{peptide.Id}'.");
                        return;
                    }

                    runResult.SelectedFragmentationBins = GetFragmentationBins(run, runResult);
                    if (runResult.MergedFragmentationBin == null)
                    {
                        OutputText($"Peptide mass '{peptide.MonoIsotopicMass}' does not have any associated DIA bins for peptide id '{peptide.Id}' in run '{run.FileName}'. Skipping fragment calculations.");
                        return;
                    }

                    runResult.CachedFragmentSpectrum = GetMS2Spectrum(run, runResult);
                    if (runResult.CachedFragmentSpectrum == null)
                    {
                        return;
                    }

                    runResult.CachedFragmentPeaks = GetMS2Peaks(runResult.CachedFragmentSpectrum);
                    EvaluateAndAddFragmentsToResult(result, runResult);

                    // The caches are cleared once fragments are added. ReprocessRunResult treats a
                    // null spectrum or null XICs as a reason to re-extract.
                    runResult.CachedFragmentSpectrum = null;
                    runResult.CachedFragmentPeaks = null;
                    runResult.CachedFragmentXICs = null;
                }
                catch (Exception e)
                {
                    // Exceptions are caught per peptide and written to output, so one failing
                    // peptide does not stop the others.
                    OutputText($"Error processing peptide id '{peptide.Id}' in run '{run.FileName}': {e.Message}");
                }
            });
        }

        protected override void FinalizeResult(BackgroundWorker worker, Result result, Experiment experiment)
        {
            // The order matters: query structures, outlier removal and optional shared-fragment
            // enforcement come first, then base finalization and optional RT refinement. Final
            // deuteration, t-tests and surrogate-fragment stability follow, and the structures are
            // rebuilt at the end.
            result.BuildFastQueryDataStructures();
            result.SupportsRescuedDeuteration = true;

            result.FragmentMassTolerance = new MassTolerance { Value = FragmentAccurateMassSelector.MassTolerance, Option = FragmentAccurateMassSelector.MassToleranceOption };
            OutlierRemoval(worker, result);
            if (DIASettings.SharedFragmentsOnly || DIASettings.IdentifiedSharedFragmentsOnly)
            {
                foreach (var peptideId in result.PeptideRunResultMap.Keys)
                {
                    EnforceSharedFragmentsOnly(result, peptideId);
                }
            }

            base.FinalizeResult(worker, result, experiment);

            if (DIASettings.AdjustRTOnReplicateSets)
            {
                RefineRTSelections(worker, experiment, result);
            }

            SetFinalDeuteration(worker, result);

            TTestCalculator.Execute(experiment, result);

            CalculateDifferentialStabilityForSurrogateFragments(worker, result);

            result.BuildFastQueryDataStructures();
        }

        protected override int GetTotalProgressSteps(Experiment experiment)
        {
            // Two progress steps are counted per run and peptide pair. For example, 3 runs and 100
            // peptides give 600 steps.
            return 2 * experiment.Runs.Count * experiment.Peptides.PeptideCollection.Count;
        }

        protected override void UpdateAssessmentFlags(RunResult runResult)
        {
            // Fragment run results get no flag changes. Peptide results get the base flags, then
            // the MS2 validity flags and the checks below.
            if (!runResult.IsPeptideRunResult)
            {
                return;
            }

            base.UpdateAssessmentFlags(runResult);

            SetMS2ValidityFlags(runResult);

            //check difference between XIC and MS2 based deuterated percent
            if (Math.Abs(runResult.CorrectedPercentFittedDeuteration - runResult.CorrectedPercentRescuedFittedDeuteration) > DIASettings.MaxDifferenceFromMS1Deuteration)
            {
                // For example, 40% fitted against 55% rescued is a gap of 15. With a maximum
                // difference of 10, the flag is added.
                runResult.AssessmentFlags.Add(AssessmentFlag.LargeDifferenceBetweenMS1AndMS2PercentDeuteration);
            }

            // more than one fragmentation window flag
            if (runResult.SelectedFragmentationBins.Count > 1)
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.MultipleFragmentationWindows);
            }

            // peptide fragmentation near edge of window
            double edgingTolerance = 1.5;
            // A positive-intensity profile peak closer than 1.5 to either edge of any selected bin
            // sets the flag. With bin 500 to 525, a peak at 524.0 is 1.0 from the edge and flags
            // it.
            if (runResult.ObservedIsotopicProfile.Any(p => p.Intensity > 0 && runResult.SelectedFragmentationBins.Any(b => p.MZ - b.Minimum < edgingTolerance || b.Maximum - p.MZ < edgingTolerance)))
            {
                runResult.AssessmentFlags.Add(AssessmentFlag.FragmentationWindowEdging);
            }

            // replace single binomial very poor fit flag with poor
            if (runResult.FinalDeuterationIsMS2)
            {
                // When the final deuteration came from MS2, a very-poor single binomial fit flag
                // is downgraded to poor, and the poor flag is added only if it is not already
                // present.
                var singlePoorBinomialFlag = runResult.AssessmentFlags.FirstOrDefault(f => f.Id == AssessmentFlag.SingleBinomialVeryPoorFit.Id);
                if (singlePoorBinomialFlag != null)
                {
                    runResult.AssessmentFlags.Remove(singlePoorBinomialFlag);
                    if (!runResult.AssessmentFlags.Any(f => f.Id == AssessmentFlag.SingleBinomialPoorFit.Id))
                    {
                        runResult.AssessmentFlags.Add(AssessmentFlag.SingleBinomialPoorFit);
                    }
                }
            }
        }

        protected override void UpdateAssessmentFlags(DeuterationResult deuterationResult)
        {
            base.UpdateAssessmentFlags(deuterationResult);
            UpdateReplicateErrorFlag(deuterationResult);
        }

        /// <summary>
        /// Both flags are re-evaluated against MS2-aware values. The standard-deviation flag is
        /// judged on the rescued fitted deuteration, is removed below the maximum, added above it,
        /// and left alone at equality. The replicate flag is removed once NValueFinal exceeds 1 and
        /// added below 2, so N equal to 1 adds it.
        /// </summary>
        private void UpdateReplicateErrorFlag(DeuterationResult deuterationResult)
        {
            var existingFlag = deuterationResult.AssessmentFlags.FirstOrDefault(f => f.Id == AssessmentFlag.LargeStandardDeviation.Id);
            if (existingFlag != null)
            {
                if (deuterationResult.CorrectedPercentRescuedFittedDeuterationStandardDeviation < DeuterationResultGenerator.MaxStandardDeviationInReplicates)
                {
                    deuterationResult.AssessmentFlags.Remove(existingFlag);
                }
            }
            else
            {
                if (deuterationResult.CorrectedPercentRescuedFittedDeuterationStandardDeviation > DeuterationResultGenerator.MaxStandardDeviationInReplicates)
                {
                    deuterationResult.AssessmentFlags.Add(AssessmentFlag.LargeStandardDeviation);
                }
            }

            var existingFlag2 = deuterationResult.AssessmentFlags.FirstOrDefault(f => f.Id == AssessmentFlag.NotEnoughReplicates.Id);
            if (existingFlag2 != null)
            {
                if (deuterationResult.NValueFinal > 1)
                {
                    deuterationResult.AssessmentFlags.Remove(existingFlag2);
                }
            }
            else
            {
                if (deuterationResult.NValueFinal < 2)
                {
                    deuterationResult.AssessmentFlags?.Add(AssessmentFlag.NotEnoughReplicates);
                }
            }
        }
    }
}
