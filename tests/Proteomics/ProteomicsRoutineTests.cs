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
using Proteomics.Processing;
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
        internal const string Fasta = ">P1 first\nMKWVTFISLLLLFSSAYSRGVFRRDTHKSEIAHRFKDLGEEHFK\n";
        internal const string Peptide = "DLGEEHFK";
        private const double Proton = 1.00727646688, Water = 18.0105646837;

        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            { 'G', 57.02146 }, { 'A', 71.03711 }, { 'S', 87.03203 }, { 'P', 97.05276 }, { 'V', 99.06841 },
            { 'T', 101.04768 }, { 'L', 113.08406 }, { 'I', 113.08406 }, { 'D', 115.02694 }, { 'K', 128.09496 },
            { 'E', 129.04259 }, { 'H', 137.05891 }, { 'F', 147.06841 }, { 'R', 156.10111 }
        };

        /// <summary>
        /// Centroid mzML: MS2 scans of DLGEEHFK (2+) at 10.0, 10.1 and 10.2 min holding its b and y
        /// ions, between MS1 scans holding its precursor isotopes.
        /// </summary>
        internal static string WriteRun(string directory)
        {
            var masses = Peptide.Select(c => Residues[c]).ToArray();
            var neutral = masses.Sum() + Water;
            var precursor = (neutral + 2 * Proton) / 2;
            var fragments = new List<double>();
            for (var i = 1; i < masses.Length; i++)
            {
                fragments.Add(masses.Take(i).Sum() + Proton);
                fragments.Add(neutral - masses.Take(i).Sum() + Proton);
            }

            var spectra = new List<(int Level, double RT, IList<double> MZ, IList<double> Intensity)>();
            foreach (var rt in new[] { 9.95, 10.0, 10.05, 10.1, 10.15, 10.2, 10.25 })
            {
                if (Math.Round(rt * 100) % 10 == 5)
                    spectra.Add((1, rt, new[] { precursor, precursor + 1.00335 / 2, precursor + 2 * 1.00335 / 2, 612.3 }, new[] { 1e6, 5.2e5, 1.6e5, 2e4 }));
                else
                {
                    var mz = fragments.Concat(new[] { 233.7, 811.2 }).OrderBy(m => m).ToList();
                    spectra.Add((2, rt, mz, mz.Select((m, i) => 1000.0 + 150 * (i % 5)).ToList()));
                }
            }

            string Binary(IEnumerable<double> values) => Convert.ToBase64String(values.SelectMany(BitConverter.GetBytes).ToArray());
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\"><run id=\"run\"><spectrumList count=\"" + spectra.Count + "\">\n");
            for (var i = 0; i < spectra.Count; i++)
            {
                var (level, rt, mz, intensity) = spectra[i];
                var precursorList = level == 2
                    ? string.Format(CultureInfo.InvariantCulture, "<precursorList count=\"1\"><precursor><selectedIonList count=\"1\"><selectedIon><cvParam cvRef=\"MS\" accession=\"MS:1000744\" name=\"selected ion m/z\" value=\"{0}\"/><cvParam cvRef=\"MS\" accession=\"MS:1000041\" name=\"charge state\" value=\"2\"/></selectedIon></selectedIonList></precursor></precursorList>", precursor)
                    : string.Empty;
                xml.AppendFormat(CultureInfo.InvariantCulture,
                    "<spectrum index=\"{0}\" id=\"scan={1}\" defaultArrayLength=\"{2}\"><cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"{3}\"/><cvParam cvRef=\"MS\" accession=\"MS:1000127\" name=\"centroid spectrum\" value=\"\"/>" +
                    "<scanList count=\"1\"><scan><cvParam cvRef=\"MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"{4}\" unitCvRef=\"UO\" unitAccession=\"UO:0000031\" unitName=\"minute\"/></scan></scanList>{5}<binaryDataArrayList count=\"2\">" +
                    "<binaryDataArray encodedLength=\"{8}\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000576\" name=\"no compression\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000514\" name=\"m/z array\" value=\"\"/><binary>{6}</binary></binaryDataArray>" +
                    "<binaryDataArray encodedLength=\"{9}\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000576\" name=\"no compression\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000515\" name=\"intensity array\" value=\"\"/><binary>{7}</binary></binaryDataArray></binaryDataArrayList></spectrum>\n",
                    i, i + 1, mz.Count, level, rt, precursorList, Binary(mz), Binary(intensity), Binary(mz).Length, Binary(intensity).Length);
            }

            var path = Path.Combine(directory, "run.mzML");
            File.WriteAllText(path, xml.Append("</spectrumList></run></mzML>\n").ToString());
            return path;
        }

        /// <summary>
        /// An experiment with the run and FASTA in its Data folder; the service locator gives the
        /// exported digestions.
        /// </summary>
        internal static Experiment NewExperiment()
        {
            var container = new CompositionContainer(new AssemblyCatalog(typeof(Digestion).Assembly));
            var locator = new MefServiceLocatorAdapter(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            SavedRoutines.Directory = ProteowizardDataProviderTests.NewDirectory();

            var experiment = new Experiment("Exp", null, null) { Directory = ProteowizardDataProviderTests.NewDirectory(), FASTAFileName = "db.fasta" };
            experiment.CreateDirectoryStructure();
            File.WriteAllText(Path.Combine(experiment.DataLocation, "db.fasta"), Fasta);
            var path = WriteRun(experiment.DataLocation);
            experiment.Runs.Add(new Run(new Sample("run.mzML", path, new PwizDataProvider()), experiment));
            return experiment;
        }

        internal static TransitionGroupIdentificationRoutine NewTransitionRoutine(IEventAggregator ea)
        {
            return new TransitionGroupIdentificationRoutine(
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
                new ISpectralPeakDetection[] { new BasicSpectralPeakDetection(ea) })
            { EventAggregator = ea };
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
            ea.GetEvent<SelvaTor.Core.Events.OutputEvent>().Subscribe(errors.Add);

            NewTransitionRoutine(ea).Execute(new BackgroundWorker { WorkerReportsProgress = true }, experiment);

            var result = Assert.Single(experiment.Results);
            Assert.True(result.PeptideIdentifications.Any(), string.Join("\n", errors));
            var identification = Assert.Single(result.PeptideIdentifications, pid => pid.Peptide.Sequence == Peptide);
            Assert.Equal(2, identification.Charge);
            Assert.NotEmpty(identification.Transitions);
            Assert.Equal(Peptide, Assert.Single(Result.Open(experiment, result.Location).PeptideIdentifications, pid => pid.Peptide.Sequence == Peptide).Peptide.Sequence);
        }
    }
}
