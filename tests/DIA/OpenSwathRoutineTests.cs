/*
 * Builds a complete OpenDIA project on disk: a peptide library with decoys, a SWATH windows file
 * and two simulated mzML runs. It then runs the OpenSWATH routine once through the processing
 * dialog. The fixture captures the output events and the result the routine asks to show. The
 * tests read the finished result from the experiment, from a results list and from a reopened
 * copy. They check retention times, q-values, SWATH windows, chromatogram apexes and spectra
 * against the values the fixture simulated.
 */
namespace SelvaTor.Tests.DIA
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Microsoft.Practices.Prism.MefExtensions;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.ServiceLocation;
    using OpenDIA.Core.Domain;
    using OpenDIA.Core.Events;
    using OpenDIA.Modules.Results.Views;
    using OpenDIA.Processing.Data;
    using OpenDIA.Processing.Routines;
    using Proteowizard.SelvaTor.DataProvider;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Events;
    using SelvaTor.Core.Processing;
    using SelvaTor.Processing.Steps;
    using SelvaTor.Processing.Views;
    using SelvaTor.Tests.Processing;
    using Xunit;

    /// <summary>
    /// A project with one OpenDIA experiment: a TSV library of three target peptides (2+, four y
    /// ions each) and their reversed decoys, a SWATH windows file (400-500, 500-600, 600-700) and
    /// two runs (an MS1 scan and the three windows every 3 s; the targets elute at their library
    /// times in run1 and 30 s later in run2, decoy fragments are noise only). The OpenSWATH routine
    /// is chosen in the processing dialog and run once, as the dialog's worker runs it.
    /// </summary>
    public class OpenSwathFixture : IDisposable
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Target peptides with their retention times in seconds. The library, the simulated runs
        /// and the assertions all read this table.
        /// </summary>
        public static readonly (string Sequence, double Rt)[] Peptides = { ("PEPTIDEK", 1260), ("LVNELTEFAK", 1500), ("ELVISLIVESK", 1800) };
        /// <summary>
        /// Run names with their elution shift in seconds. The shift also seeds each run's noise, so
        /// the two runs differ but every build writes the same data.
        /// </summary>
        public static readonly (string Name, double Shift)[] Runs = { ("run1", 0), ("run2", 30) };
        /// <summary>
        /// Monoisotopic residue masses by one-letter code, parsed with the invariant culture so a
        /// comma-decimal locale cannot break them.
        /// </summary>
        private static readonly Dictionary<char, double> Residues = "P97.05276 E129.04259 T101.04768 I113.08406 D115.02694 K128.09496 L113.08406 V99.06841 N114.04293 F147.06841 A71.03711 S87.03203"
            .Split(' ').ToDictionary(r => r[0], r => double.Parse(r.Substring(1), Inv));

        /// <summary>
        /// Writes every file and runs the routine. xUnit builds a class fixture once per test
        /// class, so both tests inspect the same finished result.
        /// </summary>
        public OpenSwathFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "dia-" + Guid.NewGuid().ToString("N"));
            // Saved routines go under the temporary root. This setting is static and shared, and
            // the test class therefore sits in SavedRoutinesCollection.
            SavedRoutines.Directory = Path.Combine(Root, "Routines");
            Project = new ProjectBase(Path.Combine(Root, "p" + ProjectBase.FileExtension));
            Experiment = new Experiment("exp", Project, new OpenDIAExperimentType()) { TransitionsFileName = "lib.tsv", SwathWindowsFileName = "windows.tsv" };
            Project.Experiments.Add(Experiment);
            Experiment.CreateDirectoryStructure();
            File.WriteAllText(Experiment.SwathWindowsPath, "lower\tupper\n400\t500\n500\t600\n600\t700\n");
            var library = new List<string> { "PrecursorMz\tProductMz\tLibraryIntensity\tNormalizedRetentionTime\tPeptideSequence\tModifiedPeptideSequence\tPrecursorCharge\tProductCharge\tFragmentType\tFragmentSeriesNumber\tProteinId\tTransitionGroupId\tTransitionId\tDecoy" };
            // Each target is followed by its decoy at the same library time. The decoy has Decoy
            // set to 1 and DECOY_-prefixed protein and group IDs.
            foreach (var (sequence, rt, decoy) in Peptides.SelectMany(p => new[] { (p.Sequence, p.Rt, 0), (Decoy(p.Sequence), p.Rt, 1) }))
                library.AddRange(YIons(sequence).Select((y, i) => string.Format(Inv, "{0}\t{1}\t{2}\t{3}\t{4}\t{4}\t2\t1\ty\t{5}\t{6}P_{4}\t{6}{4}\t{6}{4}_{5}\t{7}",
                    PrecursorMz(sequence), y.Mz, 100 - 15 * i, rt, sequence, y.Number, decoy == 1 ? "DECOY_" : "", decoy)));
            File.WriteAllLines(Experiment.TransitionsFilePath, library);
            foreach (var (name, shift) in Runs)
            {
                var path = Path.Combine(Experiment.Directory, name + ".mzML");
                // Each run file is written before its Run is created. The Run reads the file
                // through a pwiz data provider.
                WriteSwathRun(path, shift, new Random((int)shift));
                Experiment.Runs.Add(new Run(name + ".mzML", path, Experiment, new PwizDataProvider()));
            }

            // Output lines are collected to serve as an assertion message. ViewResultEvent records
            // which result was sent to be shown.
            Events = new EventAggregator();
            Events.GetEvent<OutputEvent>().Subscribe(t => Output.AppendLine(t));
            Events.GetEvent<OutputDetailedEvent>().Subscribe(t => Output.AppendLine(t));
            Events.GetEvent<ViewResultEvent>().Subscribe(r => Shown = r);
            // The catalog holds the OpenDIA routine assembly plus three named step and provider
            // types. The event aggregator is exported into it, and so is the locator, which can
            // only be exported once it wraps the container.
            var container = new CompositionContainer(new AggregateCatalog(new AssemblyCatalog(typeof(OpenDIARoutine).Assembly),
                new TypeCatalog(typeof(ChromatographicPeakDetection), typeof(BasicSpectralPeakDetection), typeof(PwizDataProvider))));
            container.ComposeExportedValue<IEventAggregator>(Events);
            Locator = new MefServiceLocatorAdapter(container);
            container.ComposeExportedValue<IServiceLocator>(Locator);

            var dialog = new ProcessingDialogViewModel(Project, Locator);
            // Selects the only routine under the DIA tag. CanProcess must accept the project and
            // selection before the routine is executed.
            dialog.SelectedTreeItem = dialog.Tags.Single(tag => tag.Name == OpenDIA.Core.Constants.DataIndependentAcquisitionTag.Name).Children.Single();
            Assert.True(dialog.CanProcess);
            // Runs the routine on the dialog's selected experiment with a new BackgroundWorker.
            // The tests rely on its result, report and events when the constructor returns.
            dialog.SelectedProcessingRoutineViewModel.ProcessingRoutine.Execute(new BackgroundWorker(), dialog.SelectedExperiment);
        }

        public string Root { get; }
        public ProjectBase Project { get; }
        public Experiment Experiment { get; }
        public EventAggregator Events { get; }
        public IServiceLocator Locator { get; }
        public StringBuilder Output { get; } = new StringBuilder();
        public object Shown { get; private set; }

        /// <summary>
        /// Reverses all but the last residue, so PEPTIDEK becomes EDITPEPK. The decoy keeps the
        /// same composition and precursor m/z, but its y ions differ.
        /// </summary>
        public static string Decoy(string sequence) => new string(sequence.Take(sequence.Length - 1).Reverse().ToArray()) + sequence.Last();

        /// <summary>
        /// Doubly charged precursor m/z is the residue sum plus water plus two protons, halved. For
        /// PEPTIDEK, (909.44434 + 18.010565 + 2.014552) / 2 = 464.7347.
        /// </summary>
        public static double PrecursorMz(string sequence) => (sequence.Sum(r => Residues[r]) + 18.010565 + 2 * 1.007276) / 2;

        /// <summary>
        /// Singly charged y3 to y6, since Range(3, 4) yields 3, 4, 5, 6. Each ion is the last n
        /// residues plus water and a proton, so PEPTIDEK's y3 (DEK) is 372.16449 + 19.017841 =
        /// 391.182331.
        /// </summary>
        public static IEnumerable<(int Number, double Mz)> YIons(string sequence) =>
            Enumerable.Range(3, 4).Select(n => (n, sequence.Skip(sequence.Length - n).Sum(r => Residues[r]) + 18.010565 + 1.007276));

        public void Dispose()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        /// <summary>
        /// The run in mzML: cycles of an MS1 scan (the targets' isotopes) and the three SWATH
        /// windows (the y ions of the peptides in the window) from 1100 s to 1960 s; peptides elute
        /// as Gaussians, every listed m/z carries noise.
        /// </summary>
        private static void WriteSwathRun(string path, double shift, Random random)
        {
            // One PSI-MS cvParam, with the value in invariant culture. When seconds is set, the
            // unit attributes that scan start time needs are added.
            string Cv(string accession, string name, object value = null, bool seconds = false) =>
                $"<cvParam cvRef=\"MS\" accession=\"{accession}\" name=\"{name}\" value=\"{Convert.ToString(value, Inv)}\"" +
                (seconds ? " unitCvRef=\"UO\" unitAccession=\"UO:0000010\" unitName=\"second\"" : "") + "/>";
            // Base64 of the raw 64-bit values, uncompressed, with the encoded length declared on
            // the element.
            string Array(IEnumerable<double> values, string accession, string name)
            {
                var text = Convert.ToBase64String(values.SelectMany(BitConverter.GetBytes).ToArray());
                return $"<binaryDataArray encodedLength=\"{text.Length}\">" + Cv("MS:1000523", "64-bit float") + Cv("MS:1000576", "no compression") + Cv(accession, name) + $"<binary>{text}</binary></binaryDataArray>";
            }

            var spectra = new List<string>();
            // 287 cycles of 3 s from 1100 s put the last spectrum at 1100 + 858 + 1.5 = 1959.5 s.
            // Every peptide, up to 1830 s in run2, elutes well inside that span.
            for (var cycle = 0; cycle < 287; cycle++)
            {
                // Window 0 is the MS1 scan and windows 1 to 3 are the SWATH scans, each half a
                // second after the previous one.
                for (var window = 0; window < 4; window++)
                {
                    var rt = 1100 + 3.0 * cycle + 0.5 * window;
                    // Sorting keeps both arrays in ascending m/z. A repeated m/z overwrites its
                    // peak instead of adding a second one.
                    var peaks = new SortedDictionary<double, double>();
                    foreach (var (sequence, peptideRt) in Peptides)
                    {
                        // A Gaussian centred on the library time plus the shift, with 8 s as its
                        // scale. A scan 8 s off the centre gets exp(-1), about 0.37.
                        var elution = Math.Exp(-Math.Pow((rt - peptideRt - shift) / 8, 2));
                        var mz = PrecursorMz(sequence);
                        if (window == 0)
                        {
                            // Three isotopes spaced for charge 2, each 0.6 of the one before, plus
                            // noise from 20 to 79.
                            for (var isotope = 0; isotope < 3; isotope++)
                                peaks[mz + isotope * 1.00335 / 2] = 1e5 * elution * Math.Pow(0.6, isotope) + random.Next(20, 80);
                        }
                        else if (mz >= 300 + 100 * window && mz < 400 + 100 * window)
                        {
                            // Fragments appear only in the window holding the precursor, since
                            // window w covers 300 + 100w to 400 + 100w. PEPTIDEK at 464.73
                            // therefore lands in window 1 (400-500), with y-ion intensity falling
                            // by 15 % per ion.
                            foreach (var (y, i) in YIons(sequence).Select((y, i) => (y, i)))
                                peaks[y.Mz] = 1e4 * elution * (1 - 0.15 * i) + random.Next(20, 200);
                            // Decoy y ions carry noise alone. Any decoy ion whose m/z equals a
                            // target ion's is skipped, so the target peak keeps its signal.
                            foreach (var y in YIons(Decoy(sequence)).Where(y => !peaks.ContainsKey(y.Mz)))
                                peaks[y.Mz] = random.Next(20, 200);
                        }
                    }

                    // The scan id counts from 1 while the index counts from 0. Window 0 gets MS
                    // level 1 and the others level 2.
                    var s = new StringBuilder($"<spectrum index=\"{spectra.Count}\" id=\"scan={spectra.Count + 1}\" defaultArrayLength=\"{peaks.Count}\">")
                        .Append(Cv("MS:1000511", "ms level", window == 0 ? 1 : 2)).Append(Cv("MS:1000127", "centroid spectrum"))
                        .Append("<scanList count=\"1\">").Append(Cv("MS:1000795", "no combination")).Append("<scan>")
                        .Append(Cv("MS:1000016", "scan start time", rt, true)).Append("</scan></scanList>");
                    // The isolation window is 350 + 100w with 50 on either side, the same bounds
                    // as the windows file.
                    if (window > 0)
                        s.Append("<precursorList count=\"1\"><precursor><isolationWindow>").Append(Cv("MS:1000827", "isolation window target m/z", 350 + 100 * window))
                         .Append(Cv("MS:1000828", "isolation window lower offset", 50)).Append(Cv("MS:1000829", "isolation window upper offset", 50))
                         .Append("</isolationWindow><selectedIonList count=\"1\"><selectedIon>").Append(Cv("MS:1000744", "selected ion m/z", 350 + 100 * window))
                         .Append("</selectedIon></selectedIonList><activation>").Append(Cv("MS:1000133", "collision-induced dissociation")).Append("</activation></precursor></precursorList>");
                    // Both arrays are read from one sorted dictionary, so m/z and intensity
                    // entries stay paired.
                    s.Append("<binaryDataArrayList count=\"2\">").Append(Array(peaks.Keys, "MS:1000514", "m/z array")).Append(Array(peaks.Values, "MS:1000515", "intensity array")).Append("</binaryDataArrayList></spectrum>");
                    spectra.Add(s.ToString());
                }
            }

            // A minimal mzML wrapper around the spectra. Its spectrumList count is the number of
            // spectra written.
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

    /// <summary>
    /// The collection keeps these tests from running alongside other classes in it while the
    /// fixture changes the static SavedRoutines.Directory.
    /// </summary>
    [Collection(nameof(SavedRoutinesCollection))]
    public class OpenSwathRoutineTests : IClassFixture<OpenSwathFixture>
    {
        private readonly OpenSwathFixture _fixture;

        public OpenSwathRoutineTests(OpenSwathFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The routine ends in a shown result whose results list gives each target peptide in each
        /// run at its retention time with an m_score under 1 %, and no decoy; the report is there
        /// and the next dialog lists the routine as recently used.
        /// </summary>
        [Fact]
        public void RoutineScoresEachRunAndTheResultsListShowsTheTargets()
        {
            // The fixture ran the routine once, so a single result is expected, and it must be the
            // object that was shown.
            var result = Assert.Single(_fixture.Experiment.Results);
            Assert.Same(result, _fixture.Shown);
            // The collected log is the failure message, so a missing report shows the routine's
            // output.
            Assert.True(File.Exists(result.OpenSWATHPdfReportFilePath), _fixture.Output.ToString());
            // A new dialog reads the recently used routines, and the routine just run has to come
            // first.
            Assert.Equal(OpenDIARoutine.StaticTypeId, new ProcessingDialogViewModel(_fixture.Project, _fixture.Locator).RecentRoutinesUsed.First().Routine.TypeId);

            var list = new ScoredTransitionResultsViewModel(new EventAggregator()) { Result = result };
            Assert.All(list.TransitionResults, row => Assert.Equal(0, row.TransitionResult.Decoy));
            foreach (var (sequence, rt) in OpenSwathFixture.Peptides)
                foreach (var (run, shift) in OpenSwathFixture.Runs)
                {
                    // List RT is in minutes. PEPTIDEK in run2 must lie within 0.05 min (3 s) of
                    // (1260 + 30) / 60 = 21.5, and Single also fails on a duplicate.
                    var row = list.TransitionResults.Single(r => r.Sequence == sequence && r.FileName == run + ".mzML" && Math.Abs(r.RT - (rt + shift) / 60) < 0.05);
                    Assert.InRange(row.MScore, 0, 0.01);
                }
        }

        /// <summary>
        /// Reopened through its experiment type, each row of the result has its SWATH window; the
        /// chromatograms, from the run's own sqMass file and (with none) from the run, peak inside
        /// the listed bounds in minutes; the parent and fragment spectra hold the precursor and the
        /// y ions.
        /// </summary>
        [Fact]
        public void RowsGetTheirWindowChromatogramsInMinutesAndSpectra()
        {
            // Opens the saved experiment through its type and loads the rows of its single result.
            Result Reopen()
            {
                var experiment = (Experiment)new OpenDIAExperimentType().Open(_fixture.Experiment.Location, _fixture.Project);
                var reopened = Assert.Single(experiment.Results);
                reopened.LoadTransitionResults();
                return reopened;
            }

            // Each target row needs four chromatograms. Their apexes, and the parent's, must lie
            // between the row's bounds in minutes, so traces left in seconds would fall outside.
            void AssertPeaksInside(ScoredTransitionResult row)
            {
                Assert.Equal(4, row.CachedTransitionXICs.Count);
                foreach (var xic in row.CachedTransitionXICs.Values.Concat(new[] { row.CachedParentXIC }))
                    Assert.InRange(xic.XValues[xic.YValues.IndexOf(xic.YValues.Max())], row.LeftWidthMinutes, row.RightWidthMinutes);
            }

            // The experiment is saved so that Reopen reads the result from disk.
            _fixture.Experiment.Save();
            var result = Reopen();
            var rows = result.TransitionResults.Where(r => r.Decoy == 0 && r.PeakGroupRank == 1).ToList();
            // Three peptides in two runs give six rank-one target rows.
            Assert.Equal(6, rows.Count);
            using (var extractor = new OpenDIADataExtractor(result, _fixture.Locator))
            {
                foreach (var row in rows)
                {
                    // The window follows from the precursor m/z: 464.73 gives floor(4.647) * 100 =
                    // 400.
                    Assert.Equal(Math.Floor(row.MZ / 100) * 100, row.SwathWindow.Minimum);
                    extractor.ExtractChromatograms(null, row);
                    AssertPeaksInside(row);
                }

                var first = rows.First(r => r.Sequence == "PEPTIDEK");
                extractor.ExtractSpectrum(null, first);
                Assert.Contains(first.CachedParentSpectrumPeaks, p => Math.Abs(p.MZ - first.MZ) < 0.01);
                var fragments = OpenSwathFixture.YIons(first.Sequence).Select(y => y.Mz).ToList();
                // The tallest fragment peak must sit within 0.01 of one of the peptide's y ions.
                Assert.Contains(fragments, mz => Math.Abs(first.CachedFragmentSpectrum.XValues[first.CachedFragmentSpectrum.YValues.IndexOf(first.CachedFragmentSpectrum.YValues.Max())] - mz) < 0.01);
            }

            // With the sqMass files deleted, the reopened result has to take its chromatograms
            // from the run itself.
            foreach (var file in Directory.GetFiles(result.Directory, "*.sqMass"))
                File.Delete(file);
            result = Reopen();
            using (var extractor = new OpenDIADataExtractor(result, _fixture.Locator))
            {
                // A run2 row checks that the 30 s shift is kept on this path as well.
                var row = result.TransitionResults.First(r => r.Decoy == 0 && r.PeakGroupRank == 1 && r.Run.Name == "run2");
                extractor.ExtractChromatograms(null, row);
                AssertPeaksInside(row);
            }
        }
    }
}
