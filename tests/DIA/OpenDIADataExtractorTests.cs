namespace SelvaTor.Tests.DIA
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using Microsoft.Practices.Prism.MefExtensions;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.ServiceLocation;
    using OpenDIA.Core.Domain;
    using OpenDIA.Processing.Data;
    using OpenDIA.Processing.Routines;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Processing;
    using SelvaTor.Processing.Steps;
    using Xunit;

    public class OpenDIADataExtractorTests
    {
        /// <summary>
        /// For a result made by the routine (found through MEF, its saved settings restored), the
        /// extractor gives the parent chromatogram and one chromatogram per annotated fragment ion
        /// from the result's sqMass file, times in minutes; "y3" is the last three residues.
        /// </summary>
        [Fact]
        public void StoredChromatogramsAreGivenPerFragmentIon()
        {
            var root = Path.Combine(Path.GetTempPath(), "dia-" + Guid.NewGuid().ToString("N"));
            try
            {
                var experiment = new Experiment("exp", new ProjectBase(Path.Combine(root, "p" + ProjectBase.FileExtension)), null);
                experiment.CreateDirectoryStructure();

                var container = new CompositionContainer(new AggregateCatalog(
                    new AssemblyCatalog(typeof(OpenDIARoutine).Assembly), new TypeCatalog(typeof(ChromatographicPeakDetection))));
                container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
                var locator = new MefServiceLocatorAdapter(container);
                container.ComposeExportedValue<IServiceLocator>(locator);
                var routine = locator.GetAllInstances<IProcessingRoutine>().OfType<OpenDIARoutine>().Single();

                var result = new Result(experiment) { ProcessingRoutine = new PersistedProcessingRoutine(routine) };
                Directory.CreateDirectory(result.Directory);
                WriteSqMass(Path.Combine(result.Directory, "run1.sqMass"), "1_Precursor_i0", "10", "13");
                var transition = new ScoredTransitionResult
                {
                    GroupID = 1, Sequence = "PEPTIDEK", Charge = 2,
                    AggrFragmentAnnotation = new List<string> { "10_y3_1", "13_y6_1" },
                    Run = new Run("run1.mzML", null, experiment, null)
                };

                using (var extractor = new OpenDIADataExtractor(result, locator))
                    extractor.ExtractChromatograms(null, transition);

                Assert.Equal(20, transition.CachedParentXIC.Count);
                Assert.Equal(new[] { "DEK", "PTIDEK" }, transition.CachedTransitionXICs.Keys.Select(f => f.Sequence).OrderBy(s => s.Length));
                Assert.All(transition.CachedTransitionXICPeaks.Values, peaks => Assert.Equal(1060 / 60.0, peaks.Single().RT, 2));
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// An sqMass file with a Gaussian chromatogram (apex at 1060 s) under each native id.
        /// </summary>
        private static void WriteSqMass(string path, params string[] nativeIds)
        {
            var rts = Enumerable.Range(0, 20).Select(i => 1000.0 + 6 * i).ToArray();
            var intensities = rts.Select(rt => 1e4 * Math.Exp(-Math.Pow((rt - 1060) / 12, 2))).ToArray();
            using (var connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                foreach (var sql in new[] { "CREATE TABLE CHROMATOGRAM (ID INT PRIMARY KEY, RUN_ID INT, NATIVE_ID TEXT)", "CREATE TABLE DATA (SPECTRUM_ID INT, CHROMATOGRAM_ID INT, COMPRESSION INT, DATA_TYPE INT, DATA BLOB)" })
                    using (var command = new SQLiteCommand(sql, connection))
                        command.ExecuteNonQuery();
                for (var id = 0; id < nativeIds.Length; id++)
                {
                    using (var command = new SQLiteCommand("INSERT INTO CHROMATOGRAM VALUES (@id, 0, @native)", connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@native", nativeIds[id]);
                        command.ExecuteNonQuery();
                    }

                    foreach (var (type, values) in new[] { (2, rts), (1, intensities) })
                        using (var command = new SQLiteCommand("INSERT INTO DATA VALUES (NULL, @id, 0, @type, @data)", connection))
                        {
                            command.Parameters.AddWithValue("@id", id);
                            command.Parameters.AddWithValue("@type", type);
                            command.Parameters.AddWithValue("@data", values.SelectMany(BitConverter.GetBytes).ToArray());
                            command.ExecuteNonQuery();
                        }
                }
            }
        }
    }
}
