/*
 * Re-exports a cross-linking result after manual validation has changed match states. The
 * parameters step holds the export settings. The item source maps the integration level between
 * its display string and the `IntegrationTarget` enum. `Execute` copies the source result into a
 * new `Result` and loads the original search parameters into the search routine. It then runs each
 * optional stage in turn: XIC extraction, re-aggregation at the chosen level, ground-truth
 * labelling and summarising. Finally it saves this routine's parameters and publishes an
 * `AggregationUpdateCompleteEvent` with the new result.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Core.Export;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.EntrapmentAndTruth;
using CrossLink.Processing.Steps.Scoring;
using CrossLink.Processing.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.Prism.PubSubEvents;
using Newtonsoft.Json;
using ObriRia.Core.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CrossLink.Processing.Routines.PostProcessing
{
    /// <summary>
    /// MEF export of the parameter step; NonShared creation gives each importer its own instance,
    /// so settings edited here do not leak into other routines.
    /// </summary>
    [Export(typeof(IProcessingStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class UpdateAggregationPostProcessingParameters : ProcessingStepBase
    {
        /// <summary>
        /// Backing fields hold the defaults: 0.05 is a 5% FDR, and the integration level starts at
        /// State_Group.
        /// </summary>
        private double _fdr = 0.05;
        private bool _exportDecoys = false;
        private bool _exportRejected = false;
        private bool _assignXICs = false;
        private IntegrationTarget _target = IntegrationTarget.State_Group;
        public override string Name { get; set; } = "Aggregation Routine Parameters";

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*Parameters for controlling the data aggregation/integration before exports are generated (i.e. CSMs -> UPPs -> PPIs, etc.).*

---

### **Expected FDR:** ###
The expected False Discovery Rate (FDR) threshold for classification of exported results, based on their estimated FDR (q).

### **[Advanced] Extract XIC & Areas:** ###
Enable to extract XICs and calculate their areas. The XIC areas will be added to the exports. This step can take a few minutes, depending on the size of the results.

### **[Advanced] Include Decoy Matches:** ###
Enable this option to export decoys in addition to the target matches (default is OFF). Decoys are exported as separate entries and are marked in the 'Decoy' column as well as with a prefix in the protein name (i.e. DECOY_ + original protein name).

### **[Advanced] Include Rejected Matches:** ###
Enable this option to export rejected matches in addition to the accepted matches (default is OFF). Rejected matches are labelled as 'Rejected' in the Decision column.

### **[Advanced] Integration Type:** ###
The level at which to integrate the data. The option depends on the structure of your CRIMP project on how you group biological and/or technical replicates. In general, we recommend using 'Dataset' for most cases, where all results from across all runs are integrated. If you want to integrate entire biological replicates separately, then 'State Group' is the best option. If you wish to integrate sets of technical replicates separately, then 'Run Group' is the best option (note that if technical replicates are sub-grouped separately under states which represent biological replicates, then 'State+Run Group' should be used). Finally, it you want to integrate each run separately, then select the 'Run' option.
Options:
* __Dataset__: All data from all runs across all groups and states will be aggregated together (multiple run group, multiple state groups).
* __State Group__: Data from each state group will be aggregated separately (multiple run group, single state group).
* __State+Run Group__: Data from each state group and run group will be aggregated separately (single run group, single state group).
* __Run Group__: Data from each run group is aggregated across different state groups (single run group, multiple state groups).
* __Run__: Data from each run is aggregated individually.
";
            }
        }

        /// <summary>
        /// The routine reads this value twice: as the CrimpFDR threshold for re-aggregation and,
        /// cast to an integer percent, in the exported result's name.
        /// </summary>
        [DisplayName("Expected FDR")]
        [Category("Exports")]
        [PersistentParameter]
        public double ExpectedFDR
        {
            get => _fdr; set
            {
                _fdr = value;
                NotifyPropertyChanged(() => ExpectedFDR);
            }
        }

        /// <summary>
        /// Hidden from the property grid by Browsable(false) but still persisted. When true,
        /// `Execute` extracts XICs only if some valid run result still has an area below 1.
        /// </summary>
        [DisplayName("Extract XICs & Areas")]
        [Category("Exports")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [PersistentParameter]
        public bool AssignXICs
        {
            get => _assignXICs;
            set
            {
                _assignXICs = value;
                NotifyPropertyChanged(() => AssignXICs);
            }
        }

        /// <summary>
        /// Not used by the routine itself; it is forwarded unchanged as ExportDecoys in the
        /// published completion event.
        /// </summary>
        [DisplayName("Include Decoy Matches")]
        [Category("Exports")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [PersistentParameter]
        public bool ExportDecoyMatches
        {
            get => _exportDecoys;
            set
            {
                _exportDecoys = value;
                NotifyPropertyChanged(() => ExportDecoyMatches);
            }
        }

        /// <summary>
        /// Forwarded as ExportRejects in the published completion event; nothing else here reads
        /// it.
        /// </summary>
        [DisplayName("Include Rejected Matches")]
        [Category("Exports")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [PersistentParameter]
        public bool ExportRejectedMatches
        {
            get => _exportRejected;
            set
            {
                _exportRejected = value;
                NotifyPropertyChanged(() => ExportRejectedMatches);
            }
        }

        /// <summary>
        /// The enum is exposed as its display string so the property grid can offer the item
        /// source's list. Both accessors go through the dictionary indexers, so setting a string
        /// that is not a key in Convert throws KeyNotFoundException.
        /// </summary>
        [DisplayName("Integration Type")]
        [Category("Exports")]
        [ItemsSource(typeof(IntegrationTargetItemSource))]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [PersistentParameter]
        public string IntegrationTargetKey
        {
            get => IntegrationTargetItemSource.ConvertFrom[_target];
            set
            {
                _target = IntegrationTargetItemSource.Convert[value];
                NotifyPropertyChanged(() => IntegrationTargetKey);
            }
        }
    }

    /// <summary>
    /// Supplies the Integration Type choices and the string/enum lookups shared by the parameter
    /// step and the routine.
    /// </summary>
    public class IntegrationTargetItemSource : IItemsSource
    {
        /// <summary>
        /// Convert and ConvertFrom are exact inverses over the same six pairs. Adding a level means
        /// adding it to both, or the getter or setter of IntegrationTargetKey will throw for it.
        /// </summary>
        public static Dictionary<string, IntegrationTarget> Convert { get; } = new Dictionary<string, IntegrationTarget>()
        {
            {"None", IntegrationTarget.None },
            {"Run", IntegrationTarget.Run },
            {"Run Group", IntegrationTarget.Run_Group },
            {"State+Run Group", IntegrationTarget.State_Run_Group },
            {"State Group", IntegrationTarget.State_Group },
            {"Dataset", IntegrationTarget.Dataset }
        };

        public static Dictionary<IntegrationTarget, string> ConvertFrom { get; } = new Dictionary<IntegrationTarget, string>()
        {
            {IntegrationTarget.None, "None" },
            {IntegrationTarget.Run, "Run" },
            {IntegrationTarget.Run_Group, "Run Group" },
            {IntegrationTarget.State_Run_Group, "State+Run Group" },
            {IntegrationTarget.State_Group, "State Group" },
            {IntegrationTarget.Dataset, "Dataset" }
        };

        /// <summary>
        /// Lists five of the six keys, leaving out "None", so the picker cannot select None even
        /// though Convert accepts it.
        /// </summary>
        public ItemCollection GetValues()
        {
            ItemCollection items = new ItemCollection();
            items.Add("Run");
            items.Add("Run Group");
            items.Add("State Group");
            items.Add("State+Run Group");
            items.Add("Dataset");
            return items;
        }
    }

    /// <summary>
    /// Exported as the post-processing routine for UpdateAggregationEventParameters.
    /// CreationPolicy.Any lets the importer decide whether the instance is shared.
    /// </summary>
    [Export(typeof(IPostProcessingRoutine<UpdateAggregationEventParameters>))]
    [PartCreationPolicy(CreationPolicy.Any)]
    public class UpdateAggregationRoutine : PostProcessingRoutineBase<UpdateAggregationEventParameters>
    {
        public override string Name { get; } = "Aggregated Export Routine";

        public override string Description { get; } = "Routine for exporting data after state-changes from manual validation.";

        public override string TypeId { get; } = "export_xlinks_urps_ppis_ppr";

        public override IList<Tag> Tags { get; } = new List<Tag>()
        {
            CrossLink.Core.Constants.CrossLinkingTag
        };

        [ImportingConstructor]
        public UpdateAggregationRoutine(AccurateMassSelector ms2Selector)
        {
            // The parameters step is registered first and the ground-truth selector second;
            // `Execute` reads both through the properties below.
            ParametersSelector = new ProcessingStepSelector("Aggregation Parameters", new UpdateAggregationPostProcessingParameters());
            RegisterStep(ParametersSelector);

            // allowNull lets the user pick no annotator, in which case GroundTruther is null and
            // labelling is skipped.
            GroundTruthStepSelector = new ProcessingStepSelector(
                "Entrapment/Ground-Truth Annotator",
                new IProcessingStep[]
                {
                    new PeptideSequenceGroundTruthChecker(),
                    new ProteinBasedTruthAnnotator()
                },
                allowNull: true);
            RegisterStep(GroundTruthStepSelector);
        }

        protected IProcessingStepSelector ParametersSelector { get; }
        /// <summary>
        /// Uses an `as` cast, so this is null if the selector ever holds a step of another type.
        /// </summary>
        protected UpdateAggregationPostProcessingParameters Parameters => ParametersSelector.SelectedProcessingStep as UpdateAggregationPostProcessingParameters;

        protected IProcessingStepSelector GroundTruthStepSelector { get; set; }
        /// <summary>
        /// Resolves to whichever annotator is selected, or null when the selector is empty.
        /// </summary>
        protected IEntrapmentDatabaseAnnotator GroundTruther => GroundTruthStepSelector.SelectedProcessingStep as IEntrapmentDatabaseAnnotator;

        /// <summary>
        /// Stores the event payload in Data before running, because the parameterless overload
        /// reads everything from Data.
        /// </summary>
        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase, UpdateAggregationEventParameters data)
        {
            Data = data;
            Execute(worker, experimentBase);
        }

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            // A placeholder that has not been loaded yet is opened first, so its Result is
            // available on the next line.
            if (Data.NeedsOpen)
            {
                worker.ReportProgress(10, "Loading result...");
                Data.ResultPlaceholder.Open();
            }

            Data.Result = Data.ResultPlaceholder.Result;

            worker.ReportProgress(50, "Preparing export...");
            // The new result is built from the source result under a new name. For example, with
            // an ExpectedFDR of 0.05, the cast gives 5 and the suffix becomes " E[FDR]=5 Export".
            // The cast truncates, so 0.29 * 100 evaluates to 28.999999999999996 and gives 28.
            var res = new Result(Data.Result, Data.Result.Name + $" E[FDR]={(int)(Parameters.ExpectedFDR * 100)} Export");
            // Finds the registered search routine and loads the result's saved parameters into it.
            // The XIC tools and the digestion settings used below then match the original search.
            var routine = ServiceLocator.GetAllInstances<IProcessingRoutine>().First(item => item is CrossLinkSearchRoutine) as CrossLinkSearchRoutine;
            routine.SetParameters(res.ProcessingRoutine);

            if (Parameters.AssignXICs)
            {
                // Extraction is skipped when every valid run result already has an XIC area of at
                // least 1.
                if (res.RunResults.Any(x => x.IsValid && x.XICArea < 1))
                {
                    AssignXICsUsingSearchParameterization(worker, res, routine);
                }
            }

            if (Data.RequiresReAggregation)
            {
                var target = IntegrationTargetItemSource.Convert[Parameters.IntegrationTargetKey];
                // Run results are rebuilt as copies of the source result's entries, replacing
                // whatever res currently holds.
                var runResults = Data.Result.RunResults.Select(x => new RunResult(x)).ToList();

                res.RunResults.Clear();
                res.RunResults.AddRange(runResults);

                // All aggregate levels are reset to empty lists so the integrator builds them from
                // scratch rather than adding to the copied ones.
                res.UniqueLinkedResiduePairs = new List<UniqueResiduePair>();
                res.UniqueResiduePeptidePairs = new List<CrossLinkSite>();
                res.UniqueProteins = new List<UniqueProtein>();
                res.UniquePeptidePairs = new List<RunResultGroup>();
                res.ProteinProteinInteractions = new List<PPI>();
                res.HomoProteinInteractions = new List<PPI>();
                res.HeteroProteinInteractions = new List<PPI>();

                // Groups the spectrum matches at the selected level and applies the FDR threshold
                // through CrimpFDR.
                var integrationRoutine = new HierarchicalIntegrator(new CrimpFDR() { FalseDiscoveryRate = Parameters.ExpectedFDR });
                integrationRoutine.AggregateSpectrumMatches(worker, res, target);
            }

            if (GroundTruther != null)
            {
                // The digestion is matched by the name stored in the search's database reducer.
                // Its peptide size limits are then set from the same reducer, so the annotator
                // digests with the search's settings. The sizes are written onto the instance
                // returned by the service locator.
                var digestion = ServiceLocator.GetAllInstances<Digestion>().FirstOrDefault(d => d.Name == routine.DatabaseReducer.DigestionName);
                if (digestion != null)
                {
                    digestion.MaxPeptideSize = routine.DatabaseReducer.MaxSize;
                    digestion.MinPeptideSize = routine.DatabaseReducer.MinSize;
                    GroundTruther.Load(res.Experiment.CrossLinker, digestion);
                }
                else
                {
                    // With no matching digestion, the annotator is loaded without cross-linker or
                    // digestion information.
                    GroundTruther.Load();
                }

                // Labelling runs after any re-aggregation, so it sees the rebuilt aggregates.
                GroundTruther.LabelResults(res);
            }

            // A summary is computed only when an enabled ResultSummaryExport formatter is
            // registered; otherwise res.Summary stays as copied.
            if (ServiceLocator.GetAllInstances<IExportFormatter>().Any(x => x.Enabled && x is ResultSummaryExport))
            {
                worker.ReportProgress(95, "Summarizing results...");

                // Uses the same integration level as the aggregation, together with the global
                // parallel-loop options.
                var summarizerRoutine = new ResultSummarizer(IntegrationTargetItemSource.Convert[Parameters.IntegrationTargetKey], GlobalPerformanceSettings.Default.PForOptions);
                res.Summary = summarizerRoutine.Summarize(res);
            }

            worker.ReportProgress(99, "Writing exports...");
            try
            {
                // This routine is saved as the result's processing routine; a failure to write
                // only produces a message and does not stop the export.
                res.ProcessingRoutine = new PersistedProcessingRoutine(this);
                SavedRoutines.Write(res.ProcessingRoutine);
            }
            catch (Exception ex)
            {
                OutputText("Search parameters were not saved.");
            }
            // After saving, the result takes back the source result's processing routine, so the
            // export records the original search parameters rather than this post-processing
            // routine.
            res.ProcessingRoutine = Data.Result.ProcessingRoutine;
            var rp = new ResultPlaceholder(Data.Result.Experiment, res);

            // NeedsOpen and RequiresReAggregation are set to false because res is already loaded
            // and aggregated. A handler receiving this payload can use it as is.
            EventAggregator.GetEvent<AggregationUpdateCompleteEvent>().Publish(new UpdateAggregationEventParameters
            {
                Directory = Data.Directory,
                ExperimentBase = Data.ExperimentBase,
                NamePrefix = Data.NamePrefix,
                Result = res,
                ResultPlaceholder = rp,
                NeedsOpen = false,
                ExportDecoys = Parameters.ExportDecoyMatches,
                ExportRejects = Parameters.ExportRejectedMatches,
                RequiresReAggregation = false
            });

            OutputText("------ Post-Processing Completed (" + DateTime.Now.ToString() + ") - Duration =  ------");
        }

        /// <summary>
        /// Builds the precursor tools from the search routine's MS and XIC components, groups run
        /// results by raw source, and assigns precursor XICs one source at a time.
        /// </summary>
        private void AssignXICsUsingSearchParameterization(BackgroundWorker worker, Result res, CrossLinkSearchRoutine routine)
        {
            try
            {
                var pdt = new PrecursorDataTools
                {
                    MassSelector = routine.MSMassSelector,
                    Smoother = routine.MsSmoother,
                    PeakPicker = routine.MsPeakDetector,
                    XicExtractor = routine.XICExtractor,
                    XicPeakPicker = routine.XicPeakPicker,
                    XicSmoother = routine.XicSmoother,
                    TimeSelector = routine.ElutionTimeSelector,
                    Extractor = routine.MsExtractor,
                };
                var xicUtility = new XICAssignmentUtility(pdt);

                // Grouping by source identifier lets each raw data source be opened once for all
                // its run results.
                var groupedResults = res.RunResults.ParallelGroupByToDictionary(x => x.Run.Source.Identifier);
                foreach (var kvp in groupedResults)
                {
                    var run = kvp.Value.First().Run;
                    // The data provider is held open for the whole assignment pass over that
                    // source and released by the using block afterwards.
                    using (var sdp = run.Source.UseDataProvider())
                    {
                        // The relative intensity floor is fixed at 25 here. It is not taken from
                        // the search parameters.
                        xicUtility.AssignPrecursors(worker, run.Source, kvp.Value, relativeIntensityFloor: 25);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends extraction without rethrowing, so `Execute` continues and
                // exports with whatever XIC areas were assigned before the failure.
                OutputText($"Could not extract XICs -- exports will have incomplete XIC data");
                OutputText("Reason: " + ex.Message);
                if (ex.InnerException != null)
                {
                    OutputText("\tCaused by: " + ex.InnerException.Message + "\n");
                }
                OutputText("\nTrace: " + ex.StackTrace + "\n");
                if (ex.InnerException != null)
                {
                    OutputText("\nInner Trace: " + ex.InnerException.StackTrace + "\n");
                }
            }
        }

        /// <summary>
        /// Splits run results into groups keyed by the integration level. For example, a run in
        /// state "A", run group "G1" and source "s1" is keyed "A_G1_s1" for Run, "A_G1" for
        /// State+Run Group, "G1" for Run Group and "A" for State Group.
        /// </summary>
        private ConcurrentDictionary<string, List<RunResult>> ExtractGroupedSpectrumMatches(
            List<RunResult> startingSet,
            IntegrationTarget target)
        {
            var groupedRunResults = new ConcurrentDictionary<string, List<RunResult>>();
            switch (target)
            {
                // None and Run share the finest key, so each distinct state, run group and source
                // forms its own group.
                case IntegrationTarget.None:
                case IntegrationTarget.Run:
                    {
                        groupedRunResults = startingSet.ParallelGroupByToDictionary(
                            x => x.Run.ProteinState.Name + "_" + x.Run.RunGroup.Name + "_" + x.Run.Source.Identifier);
                        break;
                    }
                case IntegrationTarget.Run_Group:
                    {
                        groupedRunResults = startingSet.ParallelGroupByToDictionary(
                            x => x.Run.RunGroup.Name);
                        break;
                    }
                case IntegrationTarget.State_Run_Group:
                    {
                        groupedRunResults = startingSet.ParallelGroupByToDictionary(
                            x => x.Run.ProteinState.Name + "_" + x.Run.RunGroup.Name);
                        break;
                    }
                case IntegrationTarget.State_Group:
                    {
                        groupedRunResults = startingSet.ParallelGroupByToDictionary(
                            x => x.Run.ProteinState.Name);
                        break;
                    }
                // Dataset puts the starting list itself, not a copy, under the single key
                // "Integrated".
                case IntegrationTarget.Dataset:
                    groupedRunResults.TryAdd("Integrated", startingSet);
                    break;
            }
            return groupedRunResults;
        }
    }
}
