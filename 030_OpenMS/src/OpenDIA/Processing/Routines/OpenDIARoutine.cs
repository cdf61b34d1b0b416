using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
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
    /// Runs OpenSWATH (OpenSwathWorkflow) over the runs of an OpenDIA experiment with its
    /// transition library, and keeps the output table and chromatograms as a new result.
    /// </summary>
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class OpenDIARoutine : ProcessingRoutineBase
    {
        public const string StaticTypeId = "5d0c8e8a-3f0e-4b8e-9a52-0b6f8f1d2c71";

        /// <summary>
        /// File names of the OpenSWATH output in the result's folder.
        /// </summary>
        public const string ResultsFileName = "OpenSWATH.tsv";
        public const string ChromatogramsFileName = "OpenSWATH.sqMass";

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

        public override string Description => "Extracts and scores the library's transitions in the DIA (SWATH) runs with OpenSWATH.";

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

                OpenswathWorkflow.In = experiment.Runs.Select(run => run.FullPath).ToList();
                OpenswathWorkflow.Tr = experiment.TransitionsFilePath;
                OpenswathWorkflow.TrIrt = experiment.iRTTransitionsFilePath;
                OpenswathWorkflow.SwathWindowsFile = experiment.SwathWindowsPath;
                OpenswathWorkflow.TempDirectory = experiment.TempLocation;
                OpenswathWorkflow.OutTsv = Path.Combine(result.Directory, ResultsFileName);
                OpenswathWorkflow.OutChrom = Path.Combine(result.Directory, ChromatogramsFileName);

                ReportProgress(worker, "Running OpenSWATH...", 10);
                new OpenSwathWorkflowEngine().Execute(OpenswathWorkflow, result.Directory, OutputDetailedText);

                result.OpenSWATHResultsFileName = ResultsFileName;
                result.ProcessingRoutine = new PersistedProcessingRoutine(this);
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
