/*
 * Builds a search pipeline from MEF-imported step candidates: each kind of step is wrapped in a
 * selector registered with the base routine, and the typed properties read the current choice at
 * the moment of use. Execute checks the experiment type, names the result and wraps Search with
 * saving, export and notification events. Search threads one set of MS tools and one set of MS/MS
 * tools through the generator and processor for each slice of each run, then runs the
 * experiment-wide inspection, FDR and aggregation. ReExecute and ReExecuteAll rescore existing
 * matches with the same MS/MS tools.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch;
using CrossLink.Processing.Steps.Scoring;
using CrossLink.Processing.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;

namespace CrossLink.Processing
{
    /// <summary>
    /// The cross-link search: for each run (or run slice) the linear peptide search reduces the
    /// protein database to peptides seen in the MS2 data, the generator pairs them into linked
    /// candidates that fit the precursors, and the processor scores every candidate against its
    /// spectra. The matches of all runs are then flagged, given q-values and reduced at the FDR,
    /// aggregated at the chosen level (peptide pairs, residue pairs, proteins, interactions),
    /// saved and, if an exporter is chosen, exported. NonShared gives every import its own
    /// instance.
    /// </summary>
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CrossLinkSearchRoutine : CrossLinkRoutineBase
    {
        /// <summary>
        /// Selectors over the imported candidates; the public step properties read their
        /// SelectedProcessingStep, so a change of choice takes effect at the next call.
        /// </summary>
        private readonly IProcessingStepSelector _msExtractors;
        private readonly IProcessingStepSelector _msSmoothers;
        private readonly IProcessingStepSelector _msPeakPickers;
        private readonly IProcessingStepSelector _ms2Smoothers;
        private readonly IProcessingStepSelector _ms2PeakPickers;
        private readonly IProcessingStepSelector _xicExtractors;
        private readonly IProcessingStepSelector _xicSmoothers;
        private readonly IProcessingStepSelector _xicPeakPickers;
        private readonly IProcessingStepSelector _databaseReducers;
        private readonly IProcessingStepSelector _generators;
        private readonly IProcessingStepSelector _processors;
        private readonly IProcessingStepSelector _fdrReducers;
        private readonly IProcessingStepSelector _exporters;

        /// <summary>
        /// MEF fills every argument; each ImportMany list holds all exported implementations of one
        /// interface, and the selector built over it offers them as choices.
        /// </summary>
        [ImportingConstructor]
        public CrossLinkSearchRoutine(CrossLinkRoutineParameters routineParameters, AccurateMassSelector msMassSelector, AccurateMassSelector ms2MassSelector,
            ElutionTimeSelector elutionTimeSelector, RunResultInspector inspector, ResultSettings resultSettings,
            [ImportMany] IEnumerable<ISpectrumSelection> msExtractors, [ImportMany] IEnumerable<ISmoothing> msSmoothers, [ImportMany] IEnumerable<ISpectralPeakDetection> msPeakPickers,
            [ImportMany] IEnumerable<ISmoothing> ms2Smoothers, [ImportMany] IEnumerable<ISpectralPeakDetection> ms2PeakPickers,
            [ImportMany] IEnumerable<IXicExtractor> xicExtractors, [ImportMany] IEnumerable<ISmoothing> xicSmoothers, [ImportMany] IEnumerable<IChromatographicPeakDetection> xicPeakPickers,
            [ImportMany] IEnumerable<IPeptideDatabaseCreator> databaseReducers, [ImportMany] IEnumerable<ICrossLinkPeptideGenerator> generators,
            [ImportMany] IEnumerable<ICrossLinkProcessor> processors, [ImportMany] IEnumerable<IFDRReducer> fdrReducers,
            [ImportMany] IEnumerable<IOptionalFastTrackExportStep> exporters)
        {
            RoutineParameters = routineParameters;
            MSMassSelector = msMassSelector;
            // Both mass selectors have the same type, so these names are what tell the MS and
            // MS/MS selectors apart.
            MSMassSelector.Name = "MS Accurate Mass Selector";
            MS2MassSelector = ms2MassSelector;
            MS2MassSelector.Name = "MS/MS Accurate Mass Selector";
            ElutionTimeSelector = elutionTimeSelector;
            Inspector = inspector;
            ResultSettings = resultSettings;

            _msExtractors = new ProcessingStepSelector("MS Extraction", msExtractors);
            _msSmoothers = new ProcessingStepSelector("MS Smoothing", msSmoothers, true);
            _msPeakPickers = new ProcessingStepSelector("MS Peak Picking", msPeakPickers);
            _ms2Smoothers = new ProcessingStepSelector("MS/MS Smoothing", ms2Smoothers, true);
            _ms2PeakPickers = new ProcessingStepSelector("MS/MS Peak Picking", ms2PeakPickers);
            _xicExtractors = new ProcessingStepSelector("XIC Extraction", xicExtractors);
            _xicSmoothers = new ProcessingStepSelector("XIC Smoothing", xicSmoothers, true);
            _xicPeakPickers = new ProcessingStepSelector("XIC Peak Picking", xicPeakPickers);
            _databaseReducers = new ProcessingStepSelector("Linear Peptide Search", databaseReducers);
            _generators = new ProcessingStepSelector("Cross-linked Peptide DB Creation", generators);
            _processors = new ProcessingStepSelector("Cross-linked Peptide Scoring", processors);
            _fdrReducers = new ProcessingStepSelector("Spectrum Match FDR", fdrReducers);
            _exporters = new ProcessingStepSelector("Fast-Track Export", exporters, true);

            // Single-object steps (parameters, mass selectors, elution time, inspector, result
            // settings) are wrapped in one-item selectors so that every registered step has the
            // same form.
            RegisterStep(new ProcessingStepSelector(RoutineParameters.Name, RoutineParameters));
            RegisterStep(new ProcessingStepSelector("MS Mass Accuracy", MSMassSelector));
            RegisterStep(new ProcessingStepSelector("MS/MS Mass Accuracy", MS2MassSelector));
            RegisterStep(_msExtractors);
            RegisterStep(_msSmoothers);
            RegisterStep(_msPeakPickers);
            RegisterStep(_ms2Smoothers);
            RegisterStep(_ms2PeakPickers);
            RegisterStep(_xicExtractors);
            RegisterStep(_xicSmoothers);
            RegisterStep(_xicPeakPickers);
            RegisterStep(new ProcessingStepSelector("Elution Time", ElutionTimeSelector));
            RegisterStep(_databaseReducers);
            RegisterStep(_generators);
            RegisterStep(_processors);
            RegisterStep(new ProcessingStepSelector(Inspector.Name, Inspector));
            RegisterStep(_fdrReducers);
            RegisterStep(_exporters);
            RegisterStep(new ProcessingStepSelector("Result Settings", ResultSettings));
        }

        /// <summary>
        /// Persisted with each result through PersistedProcessingRoutine; ValidationModule finds
        /// the routine for manual validation by comparing TypeId, so changing this value leaves
        /// saved results without a matching routine.
        /// </summary>
        public static string StaticTypeId => "3f0f6c1e-7d0b-4a0e-9a57-2c61d0c8e6b4";
        public override string TypeId => StaticTypeId;
        public override string Name => "Cross-Link Peptide Search";
        public override string Description => "Identifies cross-linked peptides (spectrum matches, peptide pairs, residue pairs and protein interactions) with target-decoy error estimates.";
        public override IList<Tag> Tags => new List<Tag> { CrossLink.Core.Constants.CrossLinkingTag };

        public CrossLinkRoutineParameters RoutineParameters { get; }
        public AccurateMassSelector MSMassSelector { get; }
        public AccurateMassSelector MS2MassSelector { get; }
        public ElutionTimeSelector ElutionTimeSelector { get; }
        public RunResultInspector Inspector { get; }
        public ResultSettings ResultSettings { get; }
        /// <summary>
        /// Each is cast with as, so the property is null when nothing of that interface is
        /// selected; of these, only Exporter is used with a null check.
        /// </summary>
        public ISpectrumSelection MsExtractor => _msExtractors.SelectedProcessingStep as ISpectrumSelection;
        public ISmoothing MsSmoother => _msSmoothers.SelectedProcessingStep as ISmoothing;
        public ISpectralPeakDetection MsPeakDetector => _msPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;
        public ISmoothing Ms2Smoother => _ms2Smoothers.SelectedProcessingStep as ISmoothing;
        public ISpectralPeakDetection Ms2PeakDetector => _ms2PeakPickers.SelectedProcessingStep as ISpectralPeakDetection;
        public IXicExtractor XICExtractor => _xicExtractors.SelectedProcessingStep as IXicExtractor;
        public ISmoothing XicSmoother => _xicSmoothers.SelectedProcessingStep as ISmoothing;
        public IChromatographicPeakDetection XicPeakPicker => _xicPeakPickers.SelectedProcessingStep as IChromatographicPeakDetection;
        public IPeptideDatabaseCreator DatabaseReducer => _databaseReducers.SelectedProcessingStep as IPeptideDatabaseCreator;
        public ICrossLinkPeptideGenerator Generator => _generators.SelectedProcessingStep as ICrossLinkPeptideGenerator;
        public ICrossLinkProcessor Processor => _processors.SelectedProcessingStep as ICrossLinkProcessor;
        public IFDRReducer FDRReducer => _fdrReducers.SelectedProcessingStep as IFDRReducer;
        public IOptionalFastTrackExportStep Exporter => _exporters.SelectedProcessingStep as IOptionalFastTrackExportStep;

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            // Any other experiment type is reported in the output and skipped; nothing is cleared
            // or reset first.
            if (!(experimentBase is Experiment experiment))
            {
                OutputText("------ ERROR: Cannot process the selected experiment type using '" + Name + "' (" + DateTime.Now + ") ------ ");
                return;
            }

            EventAggregator?.GetEvent<ClearOutputEvent>().Publish(null);
            OutputText("------ Processing Started (" + DateTime.Now + ") ------ ");
            ResetProgress(worker);

            // Without a user-given name the result is named after the routine and the start time,
            // with dots instead of colons between hour, minute and second.
            var name = string.IsNullOrWhiteSpace(ResultSettings.ResultName) ? Name + " Result (" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ")" : ResultSettings.ResultName;
            var timer = Stopwatch.StartNew();
            Result result;
            try
            {
                // Null means Search saw a cancellation: nothing is saved, exported or announced.
                result = Search(worker, experiment, name);
                if (result == null)
                {
                    return;
                }
                // Routine, then result, then exports; an exception in any of them ends in
                // ReportError and skips everything after the catch, so a result whose export
                // failed is already saved but is not added to experiment.Results or announced.
                SavedRoutines.Write(result.ProcessingRoutine);
                result.Save();
                Exporter?.WriteExports(EventAggregator, result);
                OutputText("------ Processing Completed (" + DateTime.Now + ") - Duration = " + timer.Elapsed + " ------");
            }
            catch (Exception ex)
            {
                ReportError(ex, timer.Elapsed);
                return;
            }

            // Reached only after a successful save: the placeholder joins the experiment's result
            // list before ResultAddedEvent, and ViewResultsEvent then asks for the new result to
            // be shown.
            var placeholder = new ResultPlaceholder(result.Experiment, result);
            experiment.Results.Add(placeholder);
            EventAggregator?.GetEvent<ResultAddedEvent>().Publish(placeholder);
            EventAggregator?.GetEvent<ViewResultsEvent>().Publish(result);
            EventAggregator?.GetEvent<StatusUpdateEvent>().Publish("Processing Succeeded");
        }

        /// <summary>
        /// Runs the search over the experiment's runs marked for processing and returns the
        /// aggregated result (not yet saved), or null when cancelled.
        /// </summary>
        public Result Search(BackgroundWorker worker, Experiment experiment, string name)
        {
            // The result keeps the MS and MS/MS tolerances in force and a persisted copy of this
            // routine, which later lets it be matched back to the routine by TypeId.
            var result = new Result(name, experiment)
            {
                ParentMZTolerance = MSMassSelector.MassTolerance,
                ParentMZToleranceMode = MSMassSelector.MassToleranceOption,
                FragmentMZTolerance = MS2MassSelector.MassTolerance,
                FragmentMZToleranceMode = MS2MassSelector.MassToleranceOption,
                ProcessingRoutine = new PersistedProcessingRoutine(this)
            };

            // Built once and shared by every run and slice; the MS/MS tools reuse the MS
            // extractor, as there is no separate MS/MS extraction selector.
            var ms1Tools = new PrecursorDataTools
            {
                MassSelector = MSMassSelector,
                Extractor = MsExtractor,
                Smoother = MsSmoother,
                PeakPicker = MsPeakDetector,
                XicExtractor = XICExtractor,
                XicSmoother = XicSmoother,
                XicPeakPicker = XicPeakPicker,
                TimeSelector = ElutionTimeSelector
            };
            var ms2Tools = new MSDataTools
            {
                MassSelector = MS2MassSelector,
                Extractor = MsExtractor,
                Smoother = Ms2Smoother,
                PeakPicker = Ms2PeakDetector
            };

            // Only runs marked for processing, taken as a list before the loop.
            var runs = experiment.Runs.Where(r => r.MarkedForProcessing).ToList();
            foreach (var run in runs)
            {
                // The provider must be in place before UseDataProvider is called; every data read
                // of the run, including the XIC step, stays inside this using.
                RestoreDataProvider(run.Sample);
                using (run.Sample.UseDataProvider())
                {
                    foreach (var slice in Slice(run))
                    {
                        // Cancellation is checked before each slice and again between database
                        // creation and scoring; either way null is returned and the matches
                        // gathered so far are dropped.
                        if (worker.CancellationPending)
                        {
                            return null;
                        }
                        OutputText($"Searching {run.Sample.FileName} ({slice.StartRTFilter}-{slice.EndRTFilter})");
                        // Only the candidate list of the returned tuple is used here.
                        var (candidates, _, _, _) = Generator.CreateCrossLinkSearchDatabase(worker, experiment, slice, ElutionTimeSelector, DatabaseReducer, ms1Tools, ms2Tools);
                        OutputText($"{candidates.Count} candidate matches");
                        if (worker.CancellationPending)
                        {
                            return null;
                        }
                        var matches = Processor.ProcessXlPeptides(worker, slice, candidates, ElutionTimeSelector, ms2Tools, DatabaseReducer, Generator).ToList();
                        // Matches are stamped with the whole run rather than the slice, so the
                        // matches of every slice of a run compare equal to run in the XIC filter
                        // below.
                        foreach (var rr in matches)
                        {
                            rr.Run = run;
                            rr.Result = result;
                        }
                        result.RunResults.AddRange(matches);
                    }

                    // Runs once per run after all its slices, on that run's matches only, while
                    // the data provider is still in use.
                    if (RoutineParameters.ExtractXICs)
                    {
                        new XICAssignmentUtility(ms1Tools).AssignPrecursors(worker, run.Sample, result.RunResults.Where(rr => rr.Run == run).ToList());
                    }
                }
            }
            OutputText($"{result.RunResults.Count} spectrum matches");

            // Order matters: matches are assessed first, then get q-values, and the FDR reduction
            // follows once the q-values are set.
            Inspector.AssessRunResults(worker, result.RunResults);
            FDRReducer.AddQValues(worker, result.RunResults);
            FDRReducer.Reduce(worker, result.RunResults);

            // Aggregation to the IntegrationTarget level happens only when the FDR reducer is
            // CrimpFDR; any other reducer leaves the result as a flat list of spectrum matches.
            if (FDRReducer is CrimpFDR crimp)
            {
                new HierarchicalIntegrator(crimp).AggregateSpectrumMatches(worker, result, RoutineParameters.IntegrationTarget);
            }
            return result;
        }

        /// <summary>
        /// A run of a reopened experiment gets back a data provider of the type it was made with.
        /// </summary>
        private void RestoreDataProvider(Sample sample)
        {
            // A provider already set is kept. First throws if no exported provider has the stored
            // TypeId; in Execute and ReExecute that exception lands in their catch and is
            // reported.
            if (sample.DataProvider == null)
            {
                sample.DataProvider = ServiceLocator.GetAllInstances<IDataProvider>().First(item => item.TypeId == sample.DataProviderType);
            }
        }

        /// <summary>
        /// The run whole, or cut into as many retention-time slices as the parameters ask for.
        /// </summary>
        private IEnumerable<IRun> Slice(Run run)
        {
            // A split count of zero, one or less means the run is searched whole.
            if (RoutineParameters.TimeSplits <= 1)
            {
                return new IRun[] { run };
            }
            // Retention times of the MS/MS scans; the unbounded precursor tolerance lets every
            // such scan count.
            var rts = run.Sample.GetRetentionTimes(new DataExtractionSettings { MSLevel = "2", PrecursorMassTolerance = double.MaxValue });
            if (rts.Count == 0)
            {
                return new IRun[] { run };
            }
            // Equal-width slices from the first to the last MS/MS time, with the last one left
            // open to double.MaxValue to take everything after its start. For times from 10 to 70
            // and three splits, width is 20 and the slices run 10–30, 30–50 and 50–MaxValue. If
            // every scan has one time, width is 0 and all but the last slice have start equal to
            // end.
            double start = rts.Min(), width = (rts.Max() - start) / RoutineParameters.TimeSplits;
            // Deferred: the slices are made as the search loop enumerates them.
            return Enumerable.Range(0, RoutineParameters.TimeSplits)
                .Select(i => (IRun)new RunSlice(run, start + i * width, i == RoutineParameters.TimeSplits - 1 ? double.MaxValue : start + (i + 1) * width));
        }

        /// <summary>
        /// Rescores one existing match in place against its whole run with the current MS/MS
        /// settings, returning the same object, or null after reporting an error.
        /// </summary>
        public override RunResult ReExecute(BackgroundWorker worker, Result result, RunResult runResult)
        {
            var ms2Tools = new MSDataTools { MassSelector = MS2MassSelector, Extractor = MsExtractor, Smoother = Ms2Smoother, PeakPicker = Ms2PeakDetector };
            var timer = Stopwatch.StartNew();
            try
            {
                RestoreDataProvider(runResult.Run.Sample);
                using (runResult.Run.Sample.UseDataProvider())
                {
                    Processor.Reprocess(runResult.Run, ms2Tools, runResult);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, timer.Elapsed);
                return null;
            }
            return runResult;
        }

        /// <summary>
        /// Walks a copy of the match list and stops at cancellation or at the first failed
        /// rescoring, leaving earlier matches rescored; q-values and aggregation are not recomputed
        /// here.
        /// </summary>
        public override void ReExecuteAll(BackgroundWorker worker, Result result)
        {
            foreach (var rr in result.RunResults.ToList())
            {
                if (worker.CancellationPending || ReExecute(worker, result, rr) == null)
                {
                    return;
                }
            }
        }
    }
}
