using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using OpenDIA.Core;
using OpenDIA.Core.Domain;
using OpenDIA.Core.Events;
using OpenDIA.Processing.Steps;
using OpenMS.TOPP.OpenSwathWorkflow;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace OpenDIA.Processing.Routines
{
    /// <summary>
    /// Runs OpenSWATH (OpenSwathWorkflow) over each run of an OpenDIA experiment with its
    /// transition library (converted to PQP when it is not one), then PyProphet: merges the runs'
    /// .osw files, scores the peak groups at MS2 level and exports the scored table. The table, the
    /// report and each run's chromatograms are kept as a new result.
    /// </summary>
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class OpenDIARoutine : ProcessingRoutineBase
    {
        public const string StaticTypeId = "5d0c8e8a-3f0e-4b8e-9a52-0b6f8f1d2c71";

        /// <summary>
        /// File names of the output in the result's folder: the scored table (PyProphet's export of
        /// the merged .osw file of the same name) and the library in PQP form. Each run's
        /// chromatograms are in a .sqMass file named after the run.
        /// </summary>
        public const string ResultsFileName = "OpenSWATH.tsv";
        public const string LibraryFileName = "library.pqp";

        [ImportingConstructor]
        public OpenDIARoutine(GeneralSettings generalSettings, OpenSWATHStep openSWATHStep, OpenSwathWorkflow openswathWorkflow)
        {
            GeneralSettings = generalSettings;
            OpenSWATHStep = openSWATHStep;
            OpenswathWorkflow = openswathWorkflow;
            RegisterStep(new ProcessingStepSelector("General Settings", generalSettings));
            RegisterStep(new ProcessingStepSelector("OpenSWATH", openSWATHStep));
            RegisterStep(new ProcessingStepSelector("OpenSWATH Workflow", openswathWorkflow));
        }

        public GeneralSettings GeneralSettings { get; }

        public OpenSWATHStep OpenSWATHStep { get; }

        public OpenSwathWorkflow OpenswathWorkflow { get; }

        public override string TypeId => StaticTypeId;

        public override string Name => "OpenSWATH";

        public override string Description => "Extracts and scores the library's transitions in the DIA (SWATH) runs with OpenSWATH and PyProphet.";

        public override IList<Tag> Tags => new List<Tag> { Constants.DataIndependentAcquisitionTag };

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            if (!(experimentBase is Experiment experiment))
            {
                OutputText("------ ERROR: Cannot process the selected experiment type using '" + Name + "' (" + DateTime.Now + ") ------ ");
                return;
            }

            if (GeneralSettings.ProcessingOption != ProcessingOption.Local)
            {
                OutputText("------ ERROR: Generating a NextFlow bundle is not available; choose 'Run locally' (" + DateTime.Now + ") ------ ");
                return;
            }

            OutputText("------ Processing Started (" + DateTime.Now + ") ------ ");
            ResetProgress(worker);
            var timer = Stopwatch.StartNew();
            try
            {
                var result = new Result(experiment);
                Directory.CreateDirectory(result.Directory);

                // The step's choices go onto the workflow's parameters of the same meaning.
                OpenswathWorkflow.BatchSize = OpenSWATHStep.BatchSize;
                OpenswathWorkflow.ReadOptions = OpenSWATHReadOptions.ToArgument(OpenSWATHStep.ReadOption);
                OpenswathWorkflow.SortSwathMaps = OpenSWATHStep.SortSwathMaps;
                OpenswathWorkflow.EnableMs1 = OpenSWATHStep.UseMS1Traces ? "true" : "false";
                OpenswathWorkflow.MzCorrectionFunction = OpenSWATHMassCorrectors.ToArgument(OpenSWATHStep.MassCorrectionMethod);
                OpenswathWorkflow.EnableIpf = OpenSWATHStep.EnableUISScoring ? "true" : "false";

                var engine = new OpenSwathWorkflowEngine();
                OpenswathWorkflow.Tr = experiment.TransitionsFilePath;
                if (!string.Equals(Path.GetExtension(OpenswathWorkflow.Tr), ".pqp", StringComparison.OrdinalIgnoreCase))
                {
                    ReportProgress(worker, "Converting the library...", 5);
                    OpenswathWorkflow.Tr = Path.Combine(result.Directory, LibraryFileName);
                    engine.ConvertLibrary(experiment.TransitionsFilePath, OpenswathWorkflow.Tr, result.Directory, OutputDetailedText);
                }

                OpenswathWorkflow.TrIrt = experiment.iRTTransitionsFilePath;
                OpenswathWorkflow.SwathWindowsFile = experiment.SwathWindowsPath;
                OpenswathWorkflow.TempDirectory = experiment.TempLocation;
                OpenswathWorkflow.OutTsv = null;

                // OpenSwathWorkflow takes one run at a time: several inputs are read as the split
                // SWATH files of one run.
                var runFiles = new List<string>();
                foreach (var run in experiment.Runs)
                {
                    ReportProgress(worker, "Running OpenSWATH on " + run.FileName + "...", 10 + 70 * runFiles.Count / experiment.Runs.Count);
                    OpenswathWorkflow.In = new List<string> { run.FullPath };
                    OpenswathWorkflow.OutOsw = Path.Combine(experiment.TempLocation, run.Name + ".osw");
                    OpenswathWorkflow.OutChrom = Path.Combine(result.Directory, run.Name + ".sqMass");
                    engine.Execute(OpenswathWorkflow, result.Directory, OutputDetailedText);
                    runFiles.Add(OpenswathWorkflow.OutOsw);
                }

                var merged = Path.Combine(result.Directory, Path.ChangeExtension(ResultsFileName, ".osw"));
                ReportProgress(worker, "Scoring with PyProphet...", 80);
                engine.PyProphet("merge", new[] { "--template=" + OpenswathWorkflow.Tr, "--out=" + merged }.Concat(runFiles), result.Directory, OutputDetailedText);
                runFiles.ForEach(File.Delete);
                engine.PyProphet("score", new[] { "--in=" + merged, "--level=ms2" }, result.Directory, OutputDetailedText);
                engine.PyProphet("export", new[] { "--in=" + merged, "--out=" + Path.Combine(result.Directory, ResultsFileName), "--format=legacy_merged" }, result.Directory, OutputDetailedText);

                result.OpenSWATHResultsFileName = ResultsFileName;
                result.ProcessingRoutine = new PersistedProcessingRoutine(this);
                SavedRoutines.Write(result.ProcessingRoutine);
                result.TotalTime = timer.Elapsed;
                result.Save();
                experiment.Results.Add(result);
                result.LoadTransitionResults();
                EventAggregator?.GetEvent<ViewResultEvent>().Publish(result);

                ReportProgress(worker, "Finished", 100);
                OutputText("------ Processing Finished (" + DateTime.Now + ") - Duration = " + timer.Elapsed + " ------");
            }
            catch (Exception exception)
            {
                ReportError(exception, timer.Elapsed);
            }
        }

        /// <summary>
        /// Values that were saved without a text form (the workflow's nodes such as Scoring, and
        /// lists such as the input files) hold only their type names and cannot be read back: they
        /// are left out, so those properties keep their values.
        /// </summary>
        public override void SetParameters(PersistedProcessingRoutine routine)
        {
            foreach (var step in routine?.ProcessingSteps?.Values.Where(s => s?.TypeName != null) ?? Enumerable.Empty<PersistedProcessingStep>())
            {
                var type = GetType().Assembly.GetType(step.TypeName);
                step.Parameters.RemoveAll(p => type?.GetProperty(p.Key) is PropertyInfo property && !IsReadableFromText(property.PropertyType));
            }

            base.SetParameters(routine);
        }

        private static bool IsReadableFromText(Type type)
        {
            return type == typeof(string) || type.GetCustomAttribute<DataContractAttribute>() != null || TypeDescriptor.GetConverter(type).CanConvertFrom(typeof(string));
        }
    }
}
