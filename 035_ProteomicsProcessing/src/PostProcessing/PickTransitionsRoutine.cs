/*
 * Reruns only the MS2 transition-picking part of transition group identification over an existing
 * Result, as a post-processing routine. The constructor trims the inherited step list so that
 * peptide identification, spectral complexity and conflict resolution settings are no longer
 * registered. Execute calls ReProcessTransitions. For each run, that method opens the sample's
 * data provider and picks transitions per peptide, in parallel across protein groups. It then
 * computes nearest-neighbour distances for the HX picker, recalculates transition complexities and
 * closes the provider. A completion event carrying the result is published only when the worker
 * was not cancelled.
 */
namespace Proteomics.Processing.PostProcessing
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.ComponentModel.Composition;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Performance;
    using SelvaTor.Core.Processing;
    using SelvaTor.Processing;
    using SelvaTor.Processing.Steps;
    using Proteomics.Core;
    using Proteomics.Core.Domain;
    using Proteomics.Core.Events;
    using Proteomics.Processing.Steps;
    using ObriRia.Core.Domain;

    /// <summary>
    /// Parameter object handed to Execute; its Result supplies both the experiment runs and the
    /// peptide identifications to reprocess.
    /// </summary>
    public class PickTransitionsData
    {
        public Result Result { get; set; }
    }

    /// <summary>
    /// Exported to MEF both as its concrete type and as a post-processing routine for
    /// PickTransitionsData; NonShared makes each import create its own instance.
    /// </summary>
    [Export]
    [Export(typeof(IPostProcessingRoutine<PickTransitionsData>))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PickTransitionsRoutine : TransitionGroupIdentificationRoutine, IPostProcessingRoutine<PickTransitionsData>
    {

        public override string Name
        {
            get
            {
                return "Reprocess Library Transitions";
            }
        }

        public override string Description
        {
            get
            {
                return "Performs only the MS2 search (and selection of transition fragments)";
            }
        }

        /// <summary>
        /// Builds a fresh one-element list on every read, so a caller changing the returned list
        /// does not affect later reads.
        /// </summary>
        public override IList<Tag> Tags
        {
            get
            {
                return new List<Tag>
                    {
                        Constants.TransitionGroupIdentificationTag
                    };
            }
        }

        public override string TypeId
        {
            get
            {
                return "PickTransitionsRoutine";
            }
        }

        [ImportingConstructor]
        public PickTransitionsRoutine(AccurateMassSelector parentAccurateMassSelector,
                                        AccurateMassSelector fragmentAccurateMassSelector,
                                        RetentionTimeSettings retentionTimeSettings,
                                        PeptideConflictResolutionSettings peptideConflictResolutionSettings,
                                        PeptideIdentificationParameters generalParameters,
                                        MS1FeatureDetector featureDetector,
                                        HXSpectralComplexityCalculator spectralComplexityCalculator,
                                        [ImportMany] IEnumerable<ITransitionGroupIdentificationStep> transitionGroupIdentificationAlgorithms,
                                        [ImportMany] IEnumerable<IPeptideIdentificationStep> peptideIdentificationAlgorithms,
                                        [ImportMany] IEnumerable<IXicExtractor> xicExtractors,
                                        [ImportMany] IEnumerable<ISmoothing> xicSmoothers,
                                        [ImportMany] IEnumerable<IChromatographicPeakDetection> xicPeakPickers,
                                        [ImportMany] IEnumerable<ISpectrumSelection> msExtractors,
                                        [ImportMany] IEnumerable<ISmoothing> msSmoothers,
                                        [ImportMany] IEnumerable<ISpectralPeakDetection> msPeakPickers,
                                        [ImportMany] IEnumerable<ISmoothing> msmsSmoothers,
                                        [ImportMany] IEnumerable<ISpectralPeakDetection> msmsPeakPickers)
            : base(parentAccurateMassSelector, fragmentAccurateMassSelector, retentionTimeSettings, peptideConflictResolutionSettings, generalParameters, featureDetector, spectralComplexityCalculator, transitionGroupIdentificationAlgorithms, peptideIdentificationAlgorithms, xicExtractors, xicSmoothers, xicPeakPickers, msExtractors, msSmoothers, msPeakPickers, msmsSmoothers, msmsPeakPickers)
        {
            // Snapshot the registered steps first, so the loop below does not iterate a collection
            // that DeregisterStep may change.
            var steps = ProcessingSteps.Select(x => x).ToList();
            foreach (var step in steps)
            {
                this.DeregisterStep(step);
            }

            // Re-registers, in snapshot order, every step except peptide identification, spectral
            // complexity and conflict-resolution settings; clearing all steps first is what
            // removes the excluded ones.
            foreach (var step in steps.Where(s => !(s.SelectedProcessingStep is IPeptideIdentificationStep) &&
                            !(s.SelectedProcessingStep is HXSpectralComplexityCalculator) &&
                            !(s.SelectedProcessingStep is PeptideConflictResolutionSettings)))
            {
                this.RegisterStep(step);
            }
        }

        public void Execute(BackgroundWorker worker, ExperimentBase experiment, PickTransitionsData data)
        {
            this.ReProcessTransitions(worker, data.Result);

            // A cancelled run publishes nothing; otherwise the true flag and the result are sent
            // together as one tuple payload.
            if (!worker.CancellationPending)
            {
                this.EventAggregator.GetEvent<TransitionGroupReProcessingCompleted>().Publish((true, data.Result));
            }
        }
        public void ReProcessTransitions(BackgroundWorker worker, Result res)
        {
            var experiment = res.Experiment;

            var progress = 0;
            // The progress total is the count of distinct peptides across all identifications; for
            // example, 5 identifications of 3 peptides give finish = 3.
            var finish = res.PeptideIdentifications.GroupBy(p => p.Peptide).Count();

            var ms2Tools = new MSDataTools
            {
                MassSelector = this.FragmentAccurateMassSelector,
                Smoother = this.MsSmoother,
                PeakPicker = this.MsPeakDetector
            };
            // Logs the fragment mass tolerance in use before any run is processed.
            this.OutputText(string.Format("{0}", this.FragmentAccurateMassSelector.MassTolerance));

            this.ResetProgress(worker);
            worker.ReportProgress(0, $"Initializing... ({0}/{finish})");
            foreach (var run in experiment.Runs)
            {
                this.OpenDataProvider(run.Sample);
                // Retention times of the run's MS2 scans; the largest possible precursor tolerance
                // is passed so that no precursor mass limit is requested.
                var ms2RTs = run.Sample.GetRetentionTimes(new DataExtractionSettings { MSLevel = "2", PrecursorMassTolerance = double.MaxValue });
                // Identifications belonging to this run, matched by sample file name; this list is
                // reused below for the neighbour-distance and complexity passes.
                var subset = res.PeptideIdentifications.Where(pid => pid.Run.Sample.FileName == run.Sample.FileName).ToList();

                // Subtraction binds before |, so this is (cores - 1) | 1: 8 cores give 7, 5 give
                // 5, and 1 gives 1, which keeps the value at least 1, since ParallelOptions
                // rejects 0.
                var options = new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable - 1 | 1 };

                // Work is split by protein, so each parallel body handles all peptides of one
                // protein, and every identification of a peptide stays within one body.
                Parallel.ForEach(subset.GroupBy(i => i.Peptide.Protein), options, (g, state) =>
                {
                    worker.ReportProgress((int)(100.0 * progress / finish), $"Generating Transition Groups ({progress}/{finish})");
                    // Stop only prevents new protein groups from starting; the current group still
                    // finishes all of its peptides.
                    if (worker.CancellationPending)
                        state.Stop();
                    foreach (var pepGroup in g.GroupBy(i => i.Peptide))
                    {
                        // Counts one step per peptide, the same unit that finish counts.
                        progress++;
                        // The peptide's identifications are passed sorted by retention time.
                        this.TransitionGroupIdentificationStep.PickTransitions(run, ms2Tools, ms2RTs, pepGroup.Key, pepGroup.OrderBy(p => p.RT).ToList());
                    }

                    worker.ReportProgress((int)(100.0 * progress / finish), $"Generating Transition Groups ({progress}/{finish})");
                });

                // Nearest-neighbour distances are computed only when the step is the HX picker,
                // after every peptide of the run has been picked, using the RT extraction width.
                if (this.TransitionGroupIdentificationStep is HXTransitionPicker hxTransitionGroupIdentificationStep)
                {
                    hxTransitionGroupIdentificationStep.CalculateNearestNeighborsDistances(subset, this.RetentionTimeSettings.RTExtractionWidth);
                }

                // Complexities are recomputed over every transition of this run's identifications,
                // then the provider opened above is closed before the next run.
                this.CalculateAllTransitionComplexities(worker,
                                                    subset.SelectMany(pid => pid.Transitions).ToList());
                run.Sample.CloseDataProvider();
            }
        }
    }
}
