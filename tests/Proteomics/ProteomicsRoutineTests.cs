/*
 * Builds a synthetic proteomics data set and runs the processing routines against it. WriteRun
 * turns peptide sequences into a centroid mzML file with computed precursor and fragment masses.
 * NewExperiment places that run, together with a two-protein FASTA built from the same peptides,
 * in a fresh experiment. RoutineSteps and NewRoutine then assemble routines by constructor. The
 * tests run library search, RT indexing, transition reprocessing, MS-GF+, the middle-down
 * routines, transition export and Percolator on this data, and check the results and the views
 * built on them. NewExperiment also sets the process-wide service locator and SavedRoutines
 * directory, so this state is shared by every test that uses it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Modules.Results.Views;
using Proteomics.Processing;
using Proteomics.Processing.PostProcessing;
using Proteomics.Processing.Steps;
using Proteowizard.SelvaTor.DataProvider;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using Xunit;
using Sample = SelvaTor.Core.Domain.Sample;

namespace SelvaTor.Tests.Proteomics
{
    public class ProteomicsRoutineTests
    {
        /// <summary>
        /// All twelve sequences end in K or R and contain no internal K or R. None begins with P,
        /// so a tryptic digest of the FASTA releases each of them intact.
        /// </summary>
        internal static readonly string[] Peptides =
        {
            "DLGEEHFK", "SEIAHR", "AGFAGDDAPR", "TLVGEFSK", "GIDLSHFR", "VAPEDLTK",
            "HEIDFSTR", "LAGDVFSK", "FTDGAIVK", "EISHLDTR", "SAVLDGFK", "TGEHLIDR"
        };

        /// <summary>
        /// Each protein is MK followed by six peptides back to back: P1 holds Peptides[0..5] and P2
        /// holds Peptides[6..11]. The MK prefix is cut off as its own two-residue piece.
        /// </summary>
        internal static readonly string Fasta = ">P1 first\nMK" + string.Concat(Peptides.Take(6)) + "\n>P2 second\nMK" + string.Concat(Peptides.Skip(6)) + "\n";
        private const double Proton = 1.00727646688, Water = 18.0105646837;

        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            { 'G', 57.02146 }, { 'A', 71.03711 }, { 'S', 87.03203 }, { 'P', 97.05276 }, { 'V', 99.06841 },
            { 'T', 101.04768 }, { 'L', 113.08406 }, { 'I', 113.08406 }, { 'D', 115.02694 }, { 'K', 128.09496 },
            { 'E', 129.04259 }, { 'H', 137.05891 }, { 'F', 147.06841 }, { 'R', 156.10111 },
            { 'N', 114.04293 }, { 'M', 131.04049 }, { 'W', 186.07931 }, { 'm', 147.03540 } // m: oxidised M
        };

        /// <summary>
        /// Centroid mzML: for each peptide (2+), three MS2 scans holding its b and y ions 0.1 min
        /// apart, between MS1 scans holding its precursor isotopes; the peptides elute 2 min apart
        /// (RT normalisation fits at least ten peptides).
        /// </summary>
        internal static string WriteRun(string directory, IList<string> peptides = null, string name = "run.mzML")
        {
            // A null list falls back to the twelve built-in peptides. Passing a list replaces them
            // entirely.
            peptides = peptides ?? Peptides;
            // Precursor is left at 0 for MS1 entries and is only written out for MS2 entries.
            var spectra = new List<(int Level, double RT, IList<double> MZ, IList<double> Intensity, double Precursor)>();
            for (var k = 0; k < peptides.Count; k++)
            {
                var masses = peptides[k].Select(c => Residues[c]).ToArray();
                // The neutral peptide mass is the sum of the residues plus one water.
                var neutral = masses.Sum() + Water;
                // This is the 2+ precursor m/z. For example, a neutral mass of 1000.0 gives
                // (1000.0 + 2 × 1.00728) / 2 ≈ 501.007.
                var precursor = (neutral + 2 * Proton) / 2;
                var fragments = new List<double>();
                // Each of the n−1 backbone cleavages adds one b ion (prefix + proton) and one y
                // ion (rest of neutral + proton). SEIAHR, with 6 residues, therefore gets 10
                // fragments.
                for (var i = 1; i < masses.Length; i++)
                {
                    fragments.Add(masses.Take(i).Sum() + Proton);
                    fragments.Add(neutral - masses.Take(i).Sum() + Proton);
                }

                // There are seven scans per peptide, 0.05 min apart. Offsets 0, 0.1 and 0.2 become
                // MS2 scans, and −0.05, 0.05, 0.15 and 0.25 become the MS1 scans on either side of
                // them.
                foreach (var offset in new[] { -0.05, 0.0, 0.05, 0.1, 0.15, 0.2, 0.25 })
                {
                    // Peptide k elutes at 10 + 2k minutes: the first at 10, the twelfth at 32.
                    var rt = 10 + 2 * k + offset;
                    // Rounding clears float error before the modulo: 0.15 × 100 is
                    // 15.000000000000002, which becomes 15, so % 10 gives 5 and the scan is MS1.
                    // For −0.05 the value is −5, and C# % keeps the sign, giving −5, which is also
                    // MS1.
                    if (Math.Round(offset * 100) % 10 != 0)
                        spectra.Add((1, rt, new[] { precursor, precursor + 1.00335 / 2, precursor + 2 * 1.00335 / 2, 1612.3 }, new[] { 1e6, 5.2e5, 1.6e5, 2e4 }, 0));
                    else
                    {
                        // m/z values are sorted ascending because each array is written in index
                        // order, paired with its intensities.
                        var mz = fragments.Concat(new[] { 233.7, 811.2 }).OrderBy(m => m).ToList();
                        // Intensities cycle by position through 1000, 1150, 1300, 1450 and 1600,
                        // so they do not depend on the ion type.
                        spectra.Add((2, rt, mz, mz.Select((m, i) => 1000.0 + 150 * (i % 5)).ToList(), precursor));
                    }
                }
            }

            // Each double becomes 8 bytes in the machine's byte order and is then base64-encoded
            // without compression, matching the cvParams declared on each binaryDataArray.
            string Binary(IEnumerable<double> values) => Convert.ToBase64String(values.SelectMany(BitConverter.GetBytes).ToArray());
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\"><run id=\"run\"><spectrumList count=\"" + spectra.Count + "\">\n");
            for (var i = 0; i < spectra.Count; i++)
            {
                var (level, rt, mz, intensity, precursor) = spectra[i];
                // Only MS2 spectra get a precursor list, carrying the selected ion m/z and charge
                // 2.
                var precursorList = level == 2
                    ? string.Format(CultureInfo.InvariantCulture, "<precursorList count=\"1\"><precursor><selectedIonList count=\"1\"><selectedIon><cvParam cvRef=\"MS\" accession=\"MS:1000744\" name=\"selected ion m/z\" value=\"{0}\"/><cvParam cvRef=\"MS\" accession=\"MS:1000041\" name=\"charge state\" value=\"2\"/></selectedIon></selectedIonList><activation><cvParam cvRef=\"MS\" accession=\"MS:1000422\" name=\"beam-type collision-induced dissociation\" value=\"\"/></activation></precursor></precursorList>", precursor)
                    : string.Empty;
                // The index is 0-based and the scan id is 1-based. The encodedLength attributes
                // repeat the length of the base64 text placed in each binary element.
                xml.AppendFormat(CultureInfo.InvariantCulture,
                    "<spectrum index=\"{0}\" id=\"scan={1}\" defaultArrayLength=\"{2}\"><cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"{3}\"/><cvParam cvRef=\"MS\" accession=\"MS:1000127\" name=\"centroid spectrum\" value=\"\"/>" +
                    "<scanList count=\"1\"><scan><cvParam cvRef=\"MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"{4}\" unitCvRef=\"UO\" unitAccession=\"UO:0000031\" unitName=\"minute\"/></scan></scanList>{5}<binaryDataArrayList count=\"2\">" +
                    "<binaryDataArray encodedLength=\"{8}\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000576\" name=\"no compression\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000514\" name=\"m/z array\" value=\"\"/><binary>{6}</binary></binaryDataArray>" +
                    "<binaryDataArray encodedLength=\"{9}\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000576\" name=\"no compression\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000515\" name=\"intensity array\" value=\"\"/><binary>{7}</binary></binaryDataArray></binaryDataArrayList></spectrum>\n",
                    i, i + 1, mz.Count, level, rt, precursorList, Binary(mz), Binary(intensity), Binary(mz).Length, Binary(intensity).Length);
            }

            var path = Path.Combine(directory, name);
            // With a name that already exists, the file is overwritten. This is how a test can
            // replace run.mzML after NewExperiment.
            File.WriteAllText(path, xml.Append("</spectrumList></run></mzML>\n").ToString());
            return path;
        }

        /// <summary>
        /// One static locator over the assembly that defines Digestion, shared by every test in the
        /// class. The true argument makes the container thread-safe.
        /// </summary>
        private static readonly MefServiceLocatorAdapter Locator = new MefServiceLocatorAdapter(new CompositionContainer(new AssemblyCatalog(typeof(Digestion).Assembly), true));

        /// <summary>
        /// An experiment with the run and FASTA in its Data folder; the service locator gives the
        /// exported digestions.
        /// </summary>
        internal static Experiment NewExperiment()
        {
            // Sets the process-wide locator and saved-routines directory. Every call overwrites
            // them, and the directory is new each time.
            ServiceLocator.SetLocatorProvider(() => Locator);
            SavedRoutines.Directory = ProteowizardDataProviderTests.NewDirectory();

            // The experiment gets a new directory on each call, so tests do not share files.
            var experiment = new Experiment("Exp", null, null) { Directory = ProteowizardDataProviderTests.NewDirectory(), FASTAFileName = "db.fasta" };
            experiment.CreateDirectoryStructure();
            File.WriteAllText(Path.Combine(experiment.DataLocation, "db.fasta"), Fasta);
            var path = WriteRun(experiment.DataLocation);
            // The run is registered under the name run.mzML.
            experiment.Runs.Add(new Run(new Sample("run.mzML", path, new PwizDataProvider()), experiment));
            return experiment;
        }

        /// <summary>
        /// The routine's steps as MEF would hand them in: one of each kind.
        /// </summary>
        internal static object[] RoutineSteps(IEventAggregator ea)
        {
            // Activator.CreateInstance picks the constructor by the runtime types of these
            // arguments in this exact order. Reordering them, or dropping one of the repeated
            // AccurateMassSelector, ISmoothing[0] or ISpectralPeakDetection entries, leaves no
            // constructor to match. TransitionGroupIdentificationRoutine and
            // PickTransitionsRoutine both take this list.
            return new object[]
            {
                new AccurateMassSelector(), new AccurateMassSelector(), new RetentionTimeSettings(), new PeptideConflictResolutionSettings(),
                new PeptideIdentificationParameters(), new MS1FeatureDetector(), new HXSpectralComplexityCalculator(ea),
                new ITransitionGroupIdentificationStep[] { new TransitionGroupIdentificationStep() },
                new IPeptideIdentificationStep[] { new OMSSAPeptideIdentificationStep() },
                new IXicExtractor[] { new BasicXicExtractor(ea) },
                new ISmoothing[0],
                new IChromatographicPeakDetection[] { new ChromatographicPeakDetection(ea) },
                new ISpectrumSelection[] { new BasicSpectrumSelection() },
                new ISmoothing[0],
                new ISpectralPeakDetection[] { new BasicSpectralPeakDetection(ea) },
                new ISmoothing[0],
                new ISpectralPeakDetection[] { new BasicSpectralPeakDetection(ea) }
            };
        }

        /// <summary>
        /// Builds a routine of type T from RoutineSteps, then assigns the event aggregator, which
        /// is a property and not a constructor argument.
        /// </summary>
        internal static T NewRoutine<T>(IEventAggregator ea) where T : ProcessingRoutineBase
        {
            var routine = (T)Activator.CreateInstance(typeof(T), RoutineSteps(ea));
            routine.EventAggregator = ea;
            return routine;
        }

        /// <summary>
        /// The library search finds the peptide behind the MS2 scans, picks its transitions and
        /// saves the result with the experiment.
        /// </summary>
        [Fact]
        public void TransitionLibrarySearch_IdentifiesPeptideAndSavesResult()
        {
            var experiment = NewExperiment();
            var ea = new EventAggregator();
            var errors = new List<string>();
            // Error output is collected only so that it can appear in the failure message below.
            ea.GetEvent<SelvaTor.Core.Events.OutputEvent>().Subscribe(errors.Add);

            NewRoutine<TransitionGroupIdentificationRoutine>(ea).Execute(new BackgroundWorker { WorkerReportsProgress = true }, experiment);

            Assert.True(experiment.Results.Count == 1, string.Join("\n", errors));
            var result = experiment.Results[0];
            // First throws if Peptides[0] was not identified.
            var identification = result.PeptideIdentifications.First(pid => pid.Peptide.Sequence == Peptides[0]);
            Assert.Equal(2, identification.Charge);
            Assert.NotEmpty(identification.Transitions);
            // Every identification must come from the synthetic set, so the search reports nothing
            // outside these twelve sequences.
            Assert.All(result.PeptideIdentifications, pid => Assert.Contains(pid.Peptide.Sequence, Peptides));
            // Reopening from the saved location must return the same primary keys in the same
            // order, since Assert.Equal compares the sequences element by element.
            Assert.Equal(result.PeptideIdentifications.Select(pid => pid.PrimaryKey), Result.Open(experiment, result.Location).PeptideIdentifications.Select(pid => pid.PrimaryKey));
        }

        /// <summary>
        /// The RT standards file anchors the indexed RTs of two runs: its transitions come with the
        /// result and every peptide takes its indexed RT on the file's scale (three times RT):
        /// a standard exactly, another peptide by the fit.
        /// </summary>
        [Fact]
        public void TransitionLibrarySearch_IndexesRTsOnTheStandardsFile()
        {
            var experiment = NewExperiment();
            // A second run, identical to the first but written as run2.mzML, gives the RT fit two
            // runs to index.
            experiment.Runs.Add(new Run(new Sample("run2.mzML", WriteRun(experiment.DataLocation, null, "run2.mzML"), new PwizDataProvider()), experiment));
            var standards = Path.Combine(experiment.DataLocation, "irt.tsv");
            // The standards are the first six peptides, each with an indexed RT three times its
            // run RT. Peptide k = 2, eluting at 14 min, is given 42.
            TransitionGroup.WriteToTSV(Peptides.Take(6).Select((p, k) => new TransitionGroup { ModifiedPeptideSequence = p, PrecursorCharge = 2, IndexedRT = 3 * (10 + 2 * k) }), standards);
            var routine = NewRoutine<TransitionGroupIdentificationRoutine>(new EventAggregator());
            routine.RoutineParameters.RTStandardTSV = standards;

            routine.Execute(new BackgroundWorker { WorkerReportsProgress = true }, experiment);

            var result = experiment.Results[0];
            // All six standards come back as given reference transitions.
            Assert.Equal(6, result.GivenRTReferenceTransitions.Count);
            // k = 0 is a standard (RT 10, expected 30). k = 8 is not in the file (RT 26), so the
            // fit must place it near 78. Both must land within ±1.
            Assert.All(new[] { 0, 8 }, k => Assert.InRange(result.PeptideIdentifications.First(pid => pid.Peptide.Sequence == Peptides[k]).IndexedRT, 3 * (10 + 2 * k) - 1, 3 * (10 + 2 * k) + 1));
        }

        /// <summary>
        /// Reprocessing picks the transitions of the result's identifications again and reports
        /// completion with that result.
        /// </summary>
        [Fact]
        public void ReprocessTransitions_PicksTransitionsAgain()
        {
            var experiment = NewExperiment();
            var ea = new EventAggregator();
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            NewRoutine<TransitionGroupIdentificationRoutine>(ea).Execute(worker, experiment);
            var result = experiment.Results[0];
            // Clearing every match's transitions ensures the non-empty check below can only pass
            // if reprocessing picks them again.
            foreach (var psm in result.PeptideIdentifications.SelectMany(pid => pid.PeptideSpectrumMatches))
                psm.Transitions = new List<TransitionGroupMatch>();
            var completed = new List<(bool, Result)>();
            ea.GetEvent<TransitionGroupReProcessingCompleted>().Subscribe(completed.Add);

            NewRoutine<PickTransitionsRoutine>(ea).Execute(worker, experiment, new PickTransitionsData { Result = result });

            // Exactly one completion event must arrive, and it must carry this same result object.
            Assert.Same(result, Assert.Single(completed).Item2);
            Assert.NotEmpty(result.PeptideIdentifications.First(pid => pid.Peptide.Sequence == Peptides[0]).Transitions);
        }
    
        /// <summary>
        /// A library-search result opens in the views: the first protein list already applies the
        /// protein FDR, the peptide detail marks the transitions, and the trimmed profile needs no
        /// stored profile.
        /// </summary>
        [Fact]
        public void TransitionResult_OpensInProteinTableAndPeptideDetail()
        {
            var experiment = NewExperiment();
            var ea = new EventAggregator();
            var routine = NewRoutine<TransitionGroupIdentificationRoutine>(ea);
            routine.Execute(new BackgroundWorker { WorkerReportsProgress = true }, experiment);
            var result = experiment.Results[0];
            var identification = result.PeptideIdentifications.First(pid => pid.Peptide.Sequence == Peptides[0]);
            // Setting P2's q-value to 1 puts it above any protein FDR threshold, so the first
            // protein list must leave it out.
            result.RunResults.First(pr => pr.Protein.Name.StartsWith("P2")).Q = 1;

            Assert.NotNull(new HXSpectralComplexityCalculator(ea).GetTrimmedIsotopicProfile(identification));
            Assert.DoesNotContain(new ProteinRunResultsViewModel(result, ea).RunResults, pr => pr.ProteinResult.Protein.Name.StartsWith("P2"));
            identification.Run.Sample.OpenDataProvider();
            // The first transition of the best match must be recognised as a transition fragment
            // by the detail view.
            Assert.True(new PeptideDetailViewModel(identification, routine).IsTransition(identification.BestPeptideSpectrumMatch.Transitions.First().Fragment));
        }

        /// <summary>
        /// Without deuterium the target does not shift, so an overlapping neighbour gives no
        /// deuteration error to relate to it: the overlap error is zero, not infinite or NaN.
        /// </summary>
        [Fact]
        public void OverlapError_IsZeroWithoutDeuterium()
        {
            var calculator = new HXSpectralComplexityCalculator(new EventAggregator());
            // Builds a 2+ feature at the given m/z whose observed peaks are the predicted
            // averagine peaks, with intensities scaled by 1e5.
            FeatureResult Feature(double mz)
            {
                var profile = new global::SelvaTor.Processing.Steps.Algorithms.AveragineIsotopicDistributionPredictor().GetIsotopicDistribution(mz, 2, 0.001);
                var observed = new global::SelvaTor.Core.Domain.IsotopicProfile(mz, 2, profile.Peaks.Select(p => new global::SelvaTor.Core.Domain.MSPeak(p.MZ, 1e5 * p.Intensity, 0.02, 0, 0)));
                return new FeatureResult(null, observed, profile);
            }

            // At charge 2 the isotope peaks are about 0.5 apart, so the neighbour at 601.1 falls
            // inside the target's envelope starting at 600.3.
            var error = calculator.CalculateDeuterationOverlapErrorForTimePoint(Feature(600.3), new global::HXApp.Core.Domain.Labeling(10, 0),
                new List<IFeature> { Feature(601.1) }, new AccurateMassSelector());

            Assert.Equal(0, error);
        }

        /// <summary>
        /// The MS-GF+ routine searches the run against the FASTA and saves protein results.
        /// </summary>
        [Fact]
        public void MSGFPlusProteinIdentification_FindsTheProteins()
        {
            var experiment = NewExperiment();
            var result = RunMSGFPlus(experiment);

            var proteins = result.RunResults.Where(pr => !pr.IsDecoy).ToList();
            Assert.Contains(proteins, pr => pr.Protein.Name.StartsWith("P1"));
            Assert.Contains(proteins.SelectMany(pr => pr.PeptideSpectrumMatches), psm => psm.Peptide.Sequence == Peptides[0]);
            Assert.True(File.Exists(experiment.Results[0].Location));
        }

        /// <summary>
        /// Runs MS-GF+ on the experiment and returns its only result. If the count is not one,
        /// collected error output goes into the failure message.
        /// </summary>
        private static Result RunMSGFPlus(Experiment experiment)
        {
            var ea = new EventAggregator();
            var errors = new List<string>();
            ea.GetEvent<SelvaTor.Core.Events.OutputEvent>().Subscribe(errors.Add);
            var step = new MSGFPlusPeptideIdentificationStep(ea);
            // A minimum length of 5 keeps all twelve peptides (the shortest, SEIAHR, has 6) and
            // drops the two-residue MK.
            step.Parameters.MinPepLength = 5;

            new MSGFPlusProteinIdentificationRoutine(step) { EventAggregator = ea }.Execute(new BackgroundWorker { WorkerReportsProgress = true }, experiment);

            Assert.True(experiment.Results.Count == 1, string.Join("\n", errors));
            return experiment.Results[0];
        }

        /// <summary>
        /// MS-GF+ finds the oxidised peptide, and the oxidation lands on its M.
        /// </summary>
        [Fact]
        public void MSGFPlusProteinIdentification_PutsModificationsOnTheirResidue()
        {
            var experiment = NewExperiment();
            // P3 adds a methionine-containing peptide after the usual MK prefix.
            File.AppendAllText(experiment.FullFASTAFilePath, ">P3 third\nMKSVGDMFNWEK\n");
            // run.mzML is rewritten with thirteen peptides. The last is SVGDMFNWEK, with its M
            // written as m so that its masses use the oxidised residue.
            WriteRun(experiment.DataLocation, Peptides.Concat(new[] { "SVGDmFNWEK" }).ToList());
            // The oxidation is variable, so the search considers the peptide both with and without
            // it.
            experiment.AminoAcidModifications.Add(new AminoAcidModificationRule("Oxidation", "M", "O", AminoAcidModificationRuleType.Variable));

            var psms = RunMSGFPlus(experiment).RunResults.SelectMany(pr => pr.PeptideSpectrumMatches);

            // The modification must be written right after the M it sits on.
            Assert.Contains(psms, psm => psm.Peptide.ModifiedSequence == "SVGDM[Oxidation]FNWEK");
        }

        /// <summary>
        /// The protein table lists what MS-GF+ found: the proteins with their peptides.
        /// </summary>
        [Fact]
        public void MSGFPlusResult_ProteinTableListsProteinsWithTheirPeptides()
        {
            var table = new ProteinRunResultsViewModel(RunMSGFPlus(NewExperiment()), new EventAggregator());

            Assert.Contains(table.RunResults, pr => pr.ProteinResult.Protein.Name.StartsWith("P1") && pr.PeptideIdentifications.Any(pid => pid.Sequence == Peptides[0]));
        }
    
        /// <summary>
        /// Both middle-down routines search the run's spectra against the digested FASTA and save
        /// protein results.
        /// </summary>
        [Theory]
        [InlineData(typeof(MiddleDownProteinIdentificationRoutine))]
        [InlineData(typeof(MiddleDownProteinIdentificationRoutine2))]
        public void MiddleDownProteinIdentification_FindsTheProteins(Type routineType)
        {
            var experiment = NewExperiment();
            var ea = new EventAggregator();
            var errors = new List<string>();
            ea.GetEvent<SelvaTor.Core.Events.OutputEvent>().Subscribe(errors.Add);
            var generator = new global::ObriRia.Processing.Steps.PeptideGenerator(Locator, ea);
            // With PeakToBackgroundRatio set to 1, the picker keeps peaks only as strong as the
            // background.
            var pickers = new ISpectralPeakDetection[] { new BasicSpectralPeakDetection(ea) { PeakToBackgroundRatio = 1 } };
            // The two routines differ in their constructors. The second takes two smoothing arrays
            // and two picker arrays, and here both picker arguments get the same array.
            var routine = (ProcessingRoutineBase)(routineType == typeof(MiddleDownProteinIdentificationRoutine)
                ? new MiddleDownProteinIdentificationRoutine(Locator, generator, new AccurateMassSelector(), new AccurateMassSelector(), new ISmoothing[0], pickers)
                : (object)new MiddleDownProteinIdentificationRoutine2(Locator, generator, new AccurateMassSelector(), new AccurateMassSelector(), new ISmoothing[0], new ISmoothing[0], pickers, pickers));
            routine.EventAggregator = ea;
            // The sample holds short tryptic peptides at 2+.
            generator.Digestion = new TrypsinDigestion();

            routine.Execute(new BackgroundWorker { WorkerReportsProgress = true }, experiment);

            Assert.True(experiment.Results.Count == 1, string.Join("\n", errors));
            Assert.True(experiment.Results[0].RunResults.Any(pr => !pr.IsDecoy && pr.Protein.Name.StartsWith("P")), string.Join("\n", errors));
            Assert.True(File.Exists(experiment.Results[0].Location));
        }

        /// <summary>
        /// The transition list export writes one row per distinct transition and reads back with
        /// the precursor's modified sequence and charge.
        /// </summary>
        [Fact]
        public void TransitionExport_WritesDistinctTransitionsThatReadBack()
        {
            var experiment = NewExperiment();
            NewRoutine<TransitionGroupIdentificationRoutine>(new EventAggregator()).Execute(new BackgroundWorker { WorkerReportsProgress = true }, experiment);
            // Records are deduplicated by PrimaryKey, keeping the first, because the same
            // transition can belong to more than one identification.
            var records = experiment.Results[0].PeptideIdentifications.SelectMany(pid => pid.Transitions)
                .Select(tgm => new TransitionGroupRecord(tgm)).GroupBy(r => r.PrimaryKey).Select(g => g.First()).ToList();
            var file = Path.Combine(ProteowizardDataProviderTests.NewDirectory(), "transitions.tsv");

            TransitionGroup.WriteToTSV(records, file);

            var read = TransitionGroup.ReadFromTSV(file);
            // Reading back must return exactly one group per written record.
            Assert.Equal(records.Count, read.Count);
            Assert.Contains(read, tg => tg.ModifiedPeptideSequence == Peptides[0] && tg.PrecursorCharge == 2);
        }

        /// <summary>
        /// Percolator's rescoring reaches the matches: they get its q-values and come back grouped
        /// by protein.
        /// </summary>
        [Fact]
        public void Percolator_RescoredMatchesComeBackByProtein()
        {
            var experiment = NewExperiment();
            var run = experiment.Runs[0];
            // The data provider is opened here because this test calls the identification step
            // directly instead of going through a routine.
            run.Sample.OpenDataProvider();
            var ea = new EventAggregator();
            var psms = new OMSSAPeptideIdentificationStep().Execute(new BackgroundWorker { WorkerReportsProgress = true }, run, new AccurateMassSelector(), new AccurateMassSelector(),
                null, new BasicSpectralPeakDetection(ea), experiment.Proteins);
            // Every q-value starts as NaN, so any non-NaN value afterwards must have come from
            // Percolator.
            foreach (var psm in psms)
                psm.Q = double.NaN;

            var rescored = global::Proteomics.Processing.Utility.PercolatorUtility.RunPercolator(psms);

            Assert.NotEmpty(rescored);
            // The values of the returned dictionary are collections of matches, and every match in
            // them must have a q-value.
            Assert.All(rescored.Values.SelectMany(v => v), psm => Assert.False(double.IsNaN(psm.Q)));
        }
    }
}
