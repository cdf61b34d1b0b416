/*
 * These integration tests build a throwaway experiment under a unique temp folder and compose the
 * OpenDIA routine through a MEF container. They then run chromatogram extraction for one scored
 * transition with two annotated fragments. One test writes a small sqMass SQLite file and checks
 * the parent and per-fragment chromatograms read back from it. The other writes no file, so the
 * run's data provider is asked instead; a recording provider keeps each request, which shows the
 * m/z windows used. Each test deletes its temp root in finally, pass or fail.
 */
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
    using SelvaTor.Core;
    using SelvaTor.Core.DataProvider;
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
            // A GUID-named root keeps repeated or parallel runs from sharing files.
            var root = Path.Combine(Path.GetTempPath(), "dia-" + Guid.NewGuid().ToString("N"));
            try
            {
                var experiment = NewExperiment(root, out var locator, out var routine);
                var result = new Result(experiment) { ProcessingRoutine = new PersistedProcessingRoutine(routine) };
                // The result folder must exist before SQLite creates the sqMass file inside it.
                Directory.CreateDirectory(result.Directory);
                // The ids 10 and 13 match the leading fields of the fragment annotations below,
                // and 1_Precursor_i0 pairs with GroupID 1.
                WriteSqMass(Path.Combine(result.Directory, "run1.sqMass"), "1_Precursor_i0", "10", "13");
                var transition = new ScoredTransitionResult
                {
                    GroupID = 1, Sequence = "PEPTIDEK", Charge = 2,
                    AggrFragmentAnnotation = new List<string> { "10_y3_1", "13_y6_1" },
                    Run = new Run("run1.mzML", null, experiment, null)
                };

                using (var extractor = new OpenDIADataExtractor(result, locator))
                    extractor.ExtractChromatograms(null, transition);

                // There are 20 points, the count WriteSqMass stores per chromatogram.
                Assert.Equal(20, transition.CachedParentXIC.Count);
                // The y3 ion of PEPTIDEK is DEK and y6 is PTIDEK. Sorting by length makes the
                // comparison independent of dictionary order.
                Assert.Equal(new[] { "DEK", "PTIDEK" }, transition.CachedTransitionXICs.Keys.Select(f => f.Sequence).OrderBy(s => s.Length));
                // The apex at 1060 s becomes 1060 / 60 ≈ 17.67 minutes, checked to two decimals.
                Assert.All(transition.CachedTransitionXICPeaks.Values, peaks => Assert.Equal(1060 / 60.0, peaks.Single().RT, 2));
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Without a chromatogram file the extractor reads the run's raw data; a fragment window
        /// set in ppm (the default 50 ppm) is taken around each fragment's own m/z, not the
        /// precursor's.
        /// </summary>
        [Fact]
        public void RawDataFragmentWindowsFollowEachFragmentMass()
        {
            var root = Path.Combine(Path.GetTempPath(), "dia-" + Guid.NewGuid().ToString("N"));
            try
            {
                var experiment = NewExperiment(root, out var locator, out var routine);
                var result = new Result(experiment) { ProcessingRoutine = new PersistedProcessingRoutine(routine) };
                Directory.CreateDirectory(result.Directory);
                var provider = new RecordingDataProvider();
                var transition = new ScoredTransitionResult
                {
                    GroupID = 1, Sequence = "PEPTIDEK", Charge = 2, MZ = 1000, LeftWidth = 1000, RightWidth = 1100,
                    SwathWindow = new Range(990, 1015),
                    AggrFragmentAnnotation = new List<string> { "10_y3_1", "13_y6_1" },
                    Run = new Run("run1.mzML", null, experiment, provider)
                };

                using (var extractor = new OpenDIADataExtractor(result, locator))
                    extractor.ExtractChromatograms(null, transition);

                // MSLevel is compared as a string. Level "2" requests are the fragment
                // extractions, one per annotation.
                var fragmentRanges = provider.Requests.Where(s => s.MSLevel == "2").Select(s => s.MZRanges.Single()).ToList();
                Assert.Equal(2, fragmentRanges.Count);
                // For a 50 ppm window the half-width is center × 50e-6; a fragment at 400 m/z
                // gives ±0.02. Each range is checked against its own center.
                Assert.All(fragmentRanges, r => Assert.Equal(r.Center * 50e-6, r.Length / 2, 9));
                // The precursor window is 1000 × 50e-6 = ±0.05 around MZ.
                Assert.Equal(1000 * 50e-6, provider.Requests.Single(s => s.MSLevel == "1").MZRanges.Single().Length / 2, 9);
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// An experiment under <paramref name="root"/> and the routine, found through MEF, with
        /// the locator that resolves it and the peak detection.
        /// </summary>
        private static Experiment NewExperiment(string root, out MefServiceLocatorAdapter locator, out OpenDIARoutine routine)
        {
            // The project file lies under root, so everything the experiment creates on disk is
            // removed with it.
            var experiment = new Experiment("exp", new ProjectBase(Path.Combine(root, "p" + ProjectBase.FileExtension)), null);
            experiment.CreateDirectoryStructure();

            // The catalog holds only the routine's assembly plus the peak detection type, so the
            // container resolves just these parts.
            var container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(OpenDIARoutine).Assembly), new TypeCatalog(typeof(ChromatographicPeakDetection))));
            container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
            locator = new MefServiceLocatorAdapter(container);
            // The locator is exported into the same container it wraps, so parts importing
            // IServiceLocator get this adapter.
            container.ComposeExportedValue<IServiceLocator>(locator);
            // Single throws unless exactly one exported routine is an OpenDIARoutine.
            routine = locator.GetAllInstances<IProcessingRoutine>().OfType<OpenDIARoutine>().Single();
            return experiment;
        }

        /// <summary>
        /// An open data provider that keeps each chromatogram request and answers with a small
        /// peak.
        /// </summary>
        private class RecordingDataProvider : IDataProvider, IXicGenerator
        {
            /// <summary>
            /// The list keeps every settings object passed in, in call order, for the assertions to
            /// inspect.
            /// </summary>
            public List<DataExtractionSettings> Requests { get; } = new List<DataExtractionSettings>();
            public string TypeId => "recording";
            public string Name => TypeId;
            public bool IsOpen => true;
            public void Open(string path) { }
            public void Close() { }
            /// <summary>
            /// Only the XIC path is served; the spectrum extractor and TIC generator are null.
            /// </summary>
            public ISpectrumExtractor SpectrumExtractor => null;
            public ITicGenerator TicGenerator => null;
            public IXicGenerator XicGenerator => this;

            public IIonChromatogram GetExtractedIonChromatogram(DataExtractionSettings settings)
            {
                Requests.Add(settings);
                // The returned bounds echo the first requested range. The 20 points run from 16.0
                // to 17.9 with a peak of 1e4 at i = 10, time 17.0.
                return new IonChromatogram(settings.MZRanges[0].Minimum, settings.MZRanges[0].Maximum,
                    Enumerable.Range(0, 20).Select(i => new XYPoint(16 + 0.1 * i, 1e4 * Math.Exp(-Math.Pow(i - 10, 2) / 8))));
            }
        }

        /// <summary>
        /// An sqMass file with a Gaussian chromatogram (apex at 1060 s) under each native id.
        /// </summary>
        private static void WriteSqMass(string path, params string[] nativeIds)
        {
            // There are 20 times from 1000 to 1114 s in 6 s steps; i = 10 gives 1060.
            var rts = Enumerable.Range(0, 20).Select(i => 1000.0 + 6 * i).ToArray();
            // This is a Gaussian of height 1e4 centred at 1060 s with a 12 s scale; at 1048 or
            // 1072 s it falls to 1e4·e⁻¹ ≈ 3679.
            var intensities = rts.Select(rt => 1e4 * Math.Exp(-Math.Pow((rt - 1060) / 12, 2))).ToArray();
            using (var connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                // This is a minimal two-table schema: chromatogram ids with native ids, and their
                // data arrays.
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

                    // Each chromatogram gets two DATA rows with compression 0: type 2 holds the
                    // times and type 1 the intensities.
                    foreach (var (type, values) in new[] { (2, rts), (1, intensities) })
                        using (var command = new SQLiteCommand("INSERT INTO DATA VALUES (NULL, @id, 0, @type, @data)", connection))
                        {
                            command.Parameters.AddWithValue("@id", id);
                            command.Parameters.AddWithValue("@type", type);
                            // Each double becomes 8 bytes in the machine's byte order, so an array
                            // is stored as 160 bytes.
                            command.Parameters.AddWithValue("@data", values.SelectMany(BitConverter.GetBytes).ToArray());
                            command.ExecuteNonQuery();
                        }
                }
            }
        }
    }
}
