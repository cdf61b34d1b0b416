using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Modules.Results;
using Proteomics.Modules.Results.PostProcessing.PRMExport;
using Proteomics.Processing;
using Xunit;

namespace SelvaTor.Tests.Proteomics
{
    public class PRMExportTests
    {
        /// <summary>
        /// One precursor per bin cannot cover the proteins, so the export adds experiments until
        /// they reach the coverage their identifications allow; each experiment writes its
        /// precursor (with each peptide's elution window), key point and transition files.
        /// </summary>
        [Fact]
        public void PRMExport_WritesFilesPerExperimentUntilProteinsAreCovered()
        {
            var experiment = ProteomicsRoutineTests.NewExperiment();
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            ProteomicsRoutineTests.NewRoutine<TransitionGroupIdentificationRoutine>(new EventAggregator()).Execute(worker, experiment);
            var result = experiment.Results[0];
            var peptides = result.PeptideIdentifications.Select(pid => new PeptideIdentificationWrapper(null, pid) { SelectedForExport = true }).ToList();
            var file = Path.Combine(ProteowizardDataProviderTests.NewDirectory(), "prm.csv");
            var routine = new ExportRoutine(new ExportParameters { MaxExperiments = 3, BinDepth = 1, BinWidth = 1000 });

            routine.Execute(worker, experiment, new ExportData { PeptideResults = peptides, Result = result, FileName = file });

            var directory = Path.GetDirectoryName(file);
            foreach (var name in new[] { "prm_1_precursors.csv", "prm_1_KeyPointPrecursors.tsv", "prm_1_Transitions.tsv", "prm_1_RTKeyPointTransitions.tsv", "prm_2_precursors.csv" })
                Assert.True(File.Exists(Path.Combine(directory, name)), name);
            var precursors = File.ReadAllLines(Path.Combine(directory, "prm_1_precursors.csv"));
            Assert.Equal("iRT,StartRT,RT,EndRT,m/z,z,Sequence,ModifiedSequence", precursors[0]);
            var rts = precursors[1].Split(',').Skip(1).Take(3).Select(double.Parse).ToList();
            Assert.True(rts[0] <= rts[1] && rts[1] <= rts[2] && rts[0] < rts[2], precursors[1]);
        }
    }
}
