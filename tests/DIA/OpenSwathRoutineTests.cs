namespace SelvaTor.Tests.DIA
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Microsoft.Practices.Prism.PubSubEvents;
    using OpenDIA.Core.Domain;
    using OpenDIA.Core.Events;
    using OpenDIA.Processing.Routines;
    using OpenDIA.Processing.Steps;
    using OpenMS.TOPP.OpenSwathWorkflow;
    using SelvaTor.Core.DataProvider.External;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Events;
    using Xunit;

    public class OpenSwathRoutineTests
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // PEPTIDEK, 2+: precursor m/z and the y3..y6 ions (1+).
        private const double PrecursorMz = 464.73473;
        private static readonly (int Number, double Mz)[] YIons = { (3, 391.18233), (4, 504.26639), (5, 605.31407), (6, 702.36683) };

        /// <summary>
        /// The routine runs OpenSwathWorkflow over an experiment's run with its library, and keeps
        /// the scored table and the chromatograms as a saved result.
        /// </summary>
        [Fact]
        public void RoutineRunsOpenSwathAndKeepsTheResult()
        {
            var root = Path.Combine(Path.GetTempPath(), "dia-" + Guid.NewGuid().ToString("N"));
            try
            {
                var experiment = new Experiment("exp", new ProjectBase(Path.Combine(root, "p" + ProjectBase.FileExtension)), null);
                experiment.CreateDirectoryStructure();
                var runPath = Path.Combine(experiment.DataLocation, "run1.mzML");
                WriteSwathRun(runPath);
                experiment.TransitionsFileName = "lib.tsv";
                WriteLibrary(experiment.TransitionsFilePath);
                experiment.Runs.Add(new Run("run1.mzML", runPath, experiment, null));

                var events = new EventAggregator();
                var output = new StringBuilder();
                events.GetEvent<OutputEvent>().Subscribe(t => output.AppendLine(t));
                events.GetEvent<OutputDetailedEvent>().Subscribe(t => output.AppendLine(t));
                object shown = null;
                events.GetEvent<ViewResultEvent>().Subscribe(r => shown = r);
                var routine = new OpenDIARoutine(new GeneralSettings(), new OpenSWATHStep(), new OpenSwathWorkflow()) { EventAggregator = events };

                routine.Execute(new BackgroundWorker(), experiment);

                var result = Assert.Single(experiment.Results);
                Assert.Same(result, shown);
                Assert.True(File.Exists(result.OpenSWATHResultsFilePath), output.ToString());
                var table = File.ReadAllLines(result.OpenSWATHResultsFilePath);
                Assert.True(table.Length == 2, output.ToString());
                var header = table[0].Split('\t');
                var row = table[1].Split('\t');
                Assert.Equal("PEPTIDEK", row[Array.IndexOf(header, "Sequence")]);
                Assert.InRange(double.Parse(row[Array.IndexOf(header, "RT")], Inv), 1250, 1270);

                using (var chromatograms = new SqMassReader(result.AvailableChromatogramFile))
                {
                    var xic = chromatograms.GetChromatogramById("11");
                    Assert.Equal(1260, xic.XValues[xic.YValues.IndexOf(xic.YValues.Max())], 0);
                }

                var reopened = Result.Open(experiment, Path.Combine(result.Directory, result.Name + Result.FileExtension));
                Assert.Equal(OpenDIARoutine.StaticTypeId, reopened.ProcessingRoutine.TypeId);
                Assert.Equal(OpenDIARoutine.ResultsFileName, reopened.OpenSWATHResultsFileName);
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        private static void WriteLibrary(string path)
        {
            var lines = new List<string> { "PrecursorMz\tProductMz\tLibraryIntensity\tNormalizedRetentionTime\tPeptideSequence\tModifiedPeptideSequence\tPrecursorCharge\tProductCharge\tFragmentType\tFragmentSeriesNumber\tProteinId\tTransitionGroupId\tTransitionId\tDecoy" };
            lines.AddRange(YIons.Select((y, i) => string.Format(Inv, "{0}\t{1}\t{2}\t1260\tPEPTIDEK\tPEPTIDEK\t2\t1\ty\t{3}\tPROT1\t1\t{4}\t0", PrecursorMz, y.Mz, 100 - 10 * i, y.Number, 10 + i)));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// A DIA run in mzML: 60 cycles of an MS1 scan and one MS2 scan over the 400-600 window,
        /// the peptide eluting as a Gaussian at 1260 s.
        /// </summary>
        private static void WriteSwathRun(string path)
        {
            string Cv(string accession, string name, object value = null, string unit = null) =>
                $"<cvParam cvRef=\"MS\" accession=\"{accession}\" name=\"{name}\" value=\"{Convert.ToString(value, Inv)}\"" +
                (unit == null ? "" : $" unitCvRef=\"UO\" unitAccession=\"{unit}\" unitName=\"second\"") + "/>";
            string Array(double[] values, string accession, string name)
            {
                var text = Convert.ToBase64String(values.SelectMany(BitConverter.GetBytes).ToArray());
                return $"<binaryDataArray encodedLength=\"{text.Length}\">" + Cv("MS:1000523", "64-bit float") + Cv("MS:1000576", "no compression") + Cv(accession, name) + $"<binary>{text}</binary></binaryDataArray>";
            }

            var spectra = new List<string>();
            for (var cycle = 0; cycle < 60; cycle++)
            {
                var rt = 1200 + 2.0 * cycle;
                var g = Math.Exp(-Math.Pow((rt - 1260) / 8, 2));
                foreach (var level in new[] { 1, 2 })
                {
                    var mz = level == 1 ? new[] { PrecursorMz, PrecursorMz + 0.5017, 600 } : YIons.Select(y => y.Mz).Concat(new[] { 700.0 }).ToArray();
                    var intensity = mz.Select((m, i) => (level == 1 ? 1e5 : 1e4 * (1 + 0.1 * i)) * g + 5).ToArray();
                    var s = new StringBuilder($"<spectrum index=\"{spectra.Count}\" id=\"scan={spectra.Count + 1}\" defaultArrayLength=\"{mz.Length}\">")
                        .Append(Cv("MS:1000511", "ms level", level)).Append(Cv("MS:1000127", "centroid spectrum"))
                        .Append("<scanList count=\"1\">").Append(Cv("MS:1000795", "no combination")).Append("<scan>")
                        .Append(Cv("MS:1000016", "scan start time", rt, "UO:0000010")).Append("</scan></scanList>");
                    if (level == 2)
                        s.Append("<precursorList count=\"1\"><precursor><isolationWindow>").Append(Cv("MS:1000827", "isolation window target m/z", 500))
                         .Append(Cv("MS:1000828", "isolation window lower offset", 100)).Append(Cv("MS:1000829", "isolation window upper offset", 100))
                         .Append("</isolationWindow><selectedIonList count=\"1\"><selectedIon>").Append(Cv("MS:1000744", "selected ion m/z", 500))
                         .Append("</selectedIon></selectedIonList><activation>").Append(Cv("MS:1000133", "collision-induced dissociation")).Append("</activation></precursor></precursorList>");
                    s.Append("<binaryDataArrayList count=\"2\">").Append(Array(mz, "MS:1000514", "m/z array")).Append(Array(intensity, "MS:1000515", "intensity array")).Append("</binaryDataArrayList></spectrum>");
                    spectra.Add(s.ToString());
                }
            }

            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\">" +
                "<cvList count=\"2\"><cv id=\"MS\" fullName=\"PSI-MS\" URI=\"ms\"/><cv id=\"UO\" fullName=\"UO\" URI=\"uo\"/></cvList>" +
                "<fileDescription><fileContent>" + Cv("MS:1000579", "MS1 spectrum") + "</fileContent></fileDescription>" +
                "<softwareList count=\"1\"><software id=\"s\" version=\"1\">" + Cv("MS:1000799", "custom unreleased software tool") + "</software></softwareList>" +
                "<instrumentConfigurationList count=\"1\"><instrumentConfiguration id=\"ic\">" + Cv("MS:1000031", "instrument model") + "</instrumentConfiguration></instrumentConfigurationList>" +
                "<dataProcessingList count=\"1\"><dataProcessing id=\"dp\"><processingMethod order=\"0\" softwareRef=\"s\">" + Cv("MS:1000544", "Conversion to mzML") + "</processingMethod></dataProcessing></dataProcessingList>" +
                $"<run id=\"r\" defaultInstrumentConfigurationRef=\"ic\"><spectrumList count=\"{spectra.Count}\" defaultDataProcessingRef=\"dp\">" +
                string.Concat(spectra) + "</spectrumList></run></mzML>");
        }
    }
}
