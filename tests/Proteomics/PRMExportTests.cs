/*
 * Tests the PRM export post-processing routine from start to finish. A helper builds an experiment
 * inside a new project and runs the transition-group library routine on the synthetic run. Each
 * test then wraps that result's peptide identifications, sets which are marked for export, hands
 * them to ExportRoutine, and reads back the files written next to the requested file name. One
 * test reaches the routine through a saved and reopened project and the post-processing dialog,
 * which finds it in a MEF container. The other test constructs the routine directly. Output names
 * take the requested file's stem plus the experiment number, so prm.csv yields
 * prm_1_precursors.csv.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Core.Domain;
using Proteomics.Modules.Results;
using Proteomics.Modules.Results.PostProcessing.PRMExport;
using Proteomics.Processing;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Views;
using Xunit;

namespace SelvaTor.Tests.Proteomics
{
    public class PRMExportTests
    {
        /// <summary>
        /// An experiment in a new project, with the library routine's result.
        /// </summary>
        private static Experiment NewLibraryExperiment(ProteomicsExperimentType type, BackgroundWorker worker)
        {
            var experiment = ProteomicsRoutineTests.NewExperiment();
            // The project file lives in its own fresh directory, separate from the experiment
            // directory that NewExperiment created.
            var project = new ProjectBase(Path.Combine(ProteowizardDataProviderTests.NewDirectory(), "p" + ProjectBase.FileExtension));
            // The FASTA name is replaced by the experiment's full FASTA path before the experiment
            // is attached to the project.
            experiment.FASTAFileName = experiment.FullFASTAFilePath;
            experiment.Project = project;
            experiment.ExperimentType = type;
            project.Experiments.Add(experiment);
            // The directory structure is created again after the experiment joins the project, and
            // before the routine runs and saves its result.
            experiment.CreateDirectoryStructure();
            ProteomicsRoutineTests.NewRoutine<TransitionGroupIdentificationRoutine>(new EventAggregator()).Execute(worker, experiment);
            return experiment;
        }

        /// <summary>
        /// The post-processing dialog offers the export for a reopened experiment with a library
        /// result. One precursor per bin cannot cover the proteins, so the export adds experiments
        /// until they reach the coverage their identifications allow; each experiment writes its
        /// precursor (with each peptide's elution window), key point and transition files.
        /// </summary>
        [Fact]
        public void PRMExport_WritesFilesPerExperimentUntilProteinsAreCovered()
        {
            var type = new ProteomicsExperimentType();
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            var project = NewLibraryExperiment(type, worker).Project;
            project.Save();
            // Reopening passes the same experiment type that the project was created with.
            var reopened = ProjectBase.Open(project.Location, new[] { type }).Experiments.Single();
            var result = ((Experiment)reopened).Results.Single();
            // The null argument is passed as it stands. Every identification is marked for export,
            // so all of them are candidates for binning.
            var peptides = result.PeptideIdentifications.Select(pid => new PeptideIdentificationWrapper(null, pid) { SelectedForExport = true }).ToList();
            var file = Path.Combine(ProteowizardDataProviderTests.NewDirectory(), "prm.csv");
            // The catalog holds only the export routine and its parameters, so the dialog can only
            // offer this routine.
            var container = new CompositionContainer(new TypeCatalog(typeof(ExportRoutine), typeof(ExportParameters)));
            var dialog = new PostProcessingDialogViewModel<ExportData>(reopened.Project, new MefServiceLocatorAdapter(container), new ExportData { PeptideResults = peptides, Result = result, FileName = file }) { SelectedExperiment = reopened };
            // Single throws unless exactly one child across all tags is compatible with the
            // reopened experiment, so this line also asserts that the export is the only routine
            // on offer.
            dialog.SelectedTreeItem = dialog.Tags.SelectMany(tag => tag.Children).Single(item => item.IsCompatible);
            var routine = (ExportRoutine)dialog.SelectedProcessingRoutineViewModel.ProcessingRoutine;
            routine.Parameters.MaxExperiments = 3;
            // A bin depth of 1 allows one precursor per bin. That is why the routine needs more
            // than one experiment to cover the proteins, which the prm_2 file below checks.
            routine.Parameters.BinDepth = 1;
            routine.Parameters.BinWidth = 1000;
            Assert.True(dialog.CanProcess);

            ((IPostProcessingRoutine<ExportData>)routine).Execute(worker, dialog.SelectedExperiment, dialog.Result);

            var directory = Path.GetDirectoryName(file);
            // Experiment 1 must have all four of its files, and experiment 2 must exist. This
            // shows the routine went past one experiment while staying within the limit of three.
            foreach (var name in new[] { "prm_1_precursors.csv", "prm_1_KeyPointPrecursors.tsv", "prm_1_Transitions.tsv", "prm_1_RTKeyPointTransitions.tsv", "prm_2_precursors.csv" })
                Assert.True(File.Exists(Path.Combine(directory, name)), name);
            var precursors = File.ReadAllLines(Path.Combine(directory, "prm_1_precursors.csv"));
            Assert.Equal("iRT,StartRT,RT,EndRT,m/z,z,Sequence,ModifiedSequence", precursors[0]);
            // Skip(1).Take(3) selects StartRT, RT and EndRT from the first data row. double.Parse
            // uses the current culture.
            var rts = precursors[1].Split(',').Skip(1).Take(3).Select(double.Parse).ToList();
            // The window must contain the RT and have nonzero width. For example, 19.5, 20.0, 20.5
            // passes, while 20, 20, 20 fails.
            Assert.True(rts[0] <= rts[1] && rts[1] <= rts[2] && rts[0] < rts[2], precursors[1]);
        }

        /// <summary>
        /// The user leaves one peptide unmarked: the export bins only the identifications marked
        /// for export, so the unmarked peptide is not among the precursors.
        /// </summary>
        [Fact]
        public void PRMExport_BinsOnlyIdentificationsSelectedForExport()
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            var experiment = NewLibraryExperiment(new ProteomicsExperimentType(), worker);
            var result = experiment.Results.Single();
            // The unmarked peptide must not be an RT reference, so only an ordinary identification
            // is excluded.
            var unmarked = result.PeptideIdentifications.First(pid => !pid.IsRTReference).Peptide.Sequence;
            var peptides = result.PeptideIdentifications.Select(pid => new PeptideIdentificationWrapper(null, pid) { SelectedForExport = pid.Peptide.Sequence != unmarked }).ToList();
            var file = Path.Combine(ProteowizardDataProviderTests.NewDirectory(), "prm.csv");
            // A bin depth of 100 leaves room for every marked peptide, and MaxExperiments = 1
            // means only prm_1 files are expected.
            var routine = new ExportRoutine(new ExportParameters { MaxExperiments = 1, BinDepth = 100, BinWidth = 1000 });

            ((IPostProcessingRoutine<ExportData>)routine).Execute(worker, experiment, new ExportData { PeptideResults = peptides, Result = result, FileName = file });

            var precursors = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(file), "prm_1_precursors.csv")).Skip(1).ToList();
            // Without this check, an empty file would make the Assert.All below pass vacuously.
            Assert.NotEmpty(precursors);
            // Column 6 is Sequence in the header
            // iRT,StartRT,RT,EndRT,m/z,z,Sequence,ModifiedSequence.
            Assert.All(precursors, line => Assert.NotEqual(unmarked, line.Split(',')[6]));
        }
    }
}
