/*
 * Runs the MS-GF+ engine end to end and checks what it reads back. A fresh temp directory gets a
 * two-protein FASTA, a one-line modifications file and an mzML whose spectra WriteMzML computes
 * from the Residues masses. The engine then searches these files. Both search tests go through
 * Search, which returns the engine and directory so a caller can run more jar tools on the same
 * files and delete the directory afterwards. The TSV and argument tests run no search: one parses
 * fixed text under a comma-decimal culture, and the other inspects the argument string built from
 * the parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MSGFPlus.Processing;
using Xunit;

namespace SelvaTor.Tests.MSGF
{
    public class MSGFPlusTests
    {
        /// <summary>
        /// Each searched peptide follows a K or R in one of these proteins, so a tryptic digest
        /// yields it. WriteMzML looks every letter up in Residues, so a peptide added to the
        /// spectra may use only letters present there.
        /// </summary>
        private const string Fasta = ">P1 first\nMKWVTFISLLLLFSSAYSRGVFRRDTHKSEIAHRFKDLGEEHFK\n>P2 second\nMDDDIAALVVDNGSGMCKAGFAGDDAPRAVFPSIVGRPRHQGVMVGMGQK\n";

        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            { 'G', 57.02146 }, { 'A', 71.03711 }, { 'S', 87.03203 }, { 'P', 97.05276 }, { 'V', 99.06841 },
            { 'T', 101.04768 }, { 'L', 113.08406 }, { 'I', 113.08406 }, { 'D', 115.02694 }, { 'K', 128.09496 },
            { 'E', 129.04259 }, { 'H', 137.05891 }, { 'F', 147.06841 }, { 'R', 156.10111 }
        };

        /// <summary>
        /// Searches spectra made from three peptides of the FASTA, one with an N-terminal acetyl,
        /// and reads the mzIdentML back.
        /// </summary>
        [Fact]
        public void Search_IdentifiesThePeptidesBehindTheSpectra()
        {
            // Only non-intermediate events are kept, so the final assertion checks that the last
            // such event reports 100.
            var progress = new List<double>();
            var psms = Search(null, out _, out var dir, e => { if (!e.IsIntermediate) progress.Add(e.PercentProgress); });

            // WriteMzML numbers scans 1, 2, 3 in argument order, so sorting by scan number
            // restores the order the peptides were written in.
            Assert.Equal(new[] { "GVFRRDTHK", "AGFAGDDAPR", "SEIAHRFK" }, psms.OrderBy(p => p.ScanNumber).Select(p => p.PeptideSequence));
            Assert.All(psms, p => Assert.False(p.IsDecoy));
            // The acetylated peptide must carry exactly one modification, at position 0 with a
            // delta matching 42.0106 to three decimals.
            var acetyl = Assert.Single(psms.Single(p => p.PeptideSequence == "AGFAGDDAPR").Modifications);
            Assert.Equal(0, acetyl.Item1);
            Assert.Equal(42.0106, acetyl.Item2, 3);
            Assert.Equal(100, progress.Last());
            // The engine writes a decoy database beside db.fasta, whose entries carry the XXX_
            // prefix on the protein names.
            Assert.Contains(">XXX_P1", File.ReadAllText(Path.Combine(dir, "db.revCat.fasta")));
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The mzIdentML of a search, turned into TSV by the jar, reads back as the same matches.
        /// </summary>
        [Fact]
        public void MzIdToTsv_ReadsBackTheSearchResults()
        {
            var mzid = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mzid");
            // The mzid goes outside dir so it can be converted after the search, which is why it
            // needs its own File.Delete.
            var psms = Search(mzid, out var engine, out var dir, null);
            engine.ExecuteMzIdtoTSV(mzid, Path.Combine(dir, "run.tsv"), true, true, true);

            // The engine's decoy tag is passed so the TSV rows are read with the same decoy naming
            // as the search results.
            var tsv = new MSGFPlusOutputTSV(File.ReadAllText(Path.Combine(dir, "run.tsv")), MSGFPlusEngine.DecoyTag).PeptideSpectrumMatches.ToList();
            // Each match is reduced to one string of scan, peptide, protein, N-side flank and
            // PepQValue. The sequence comparison therefore also requires the TSV rows to come in
            // the same order as the mzid matches.
            Assert.Equal(psms.Select(p => p.ScanNumber + p.PeptideSequence + p.ProteinName + p.FlankNAminoAcid + p.PepQValue),
                tsv.Select(p => p.ScanNumber + p.PeptideSequence + p.ProteinName + p.FlankNAminoAcid + p.PepQValue));
            // Only modification positions are compared across the two formats, not their mass
            // deltas.
            Assert.Equal(psms.SelectMany(p => p.Modifications.Select(m => m.Item1)), tsv.SelectMany(p => p.Modifications.Select(m => m.Item1)));
            File.Delete(mzid);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds a unique temp directory, configures trypsin, the QExactive instrument, peptide
        /// lengths 5 to 20 and two threads, writes the three input files, runs Execute and
        /// materialises its matches into a list.
        /// </summary>
        private static List<PeptideSpectrumMatch> Search(string outputMzid, out MSGFPlusEngine engine, out string dir, Action<MSGFPlus.Processing.Events.MSGFPlusProgressUpdatedEventArgs> progress)
        {
            dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            engine = new MSGFPlusEngine(new MSGFPlusParameters
            {
                EnzymeID = EnzymeID.Trypsin,
                InstrumentID = InstrumentID.QExactive,
                MinPepLength = 5,
                MaxPepLength = 20,
                NumThreads = 2
            }) { JavaRuntimeStackSizeMB = 512 };
            // The handler is attached before Execute, so every progress event of the run reaches
            // the callback.
            if (progress != null)
                engine.ProgressUpdated += (sender, e) => progress(e);
            File.WriteAllText(Path.Combine(dir, "db.fasta"), Fasta);
            // One optional N-terminal acetyl of 42.010565 on any residue, with NumMods=1 allowing
            // at most one modification per peptide.
            File.WriteAllText(Path.Combine(dir, "mods.txt"), "NumMods=1\n\n42.010565,*,opt,N-term,Acetyl\n");
            // Only the middle peptide gets the acetyl delta on its first residue, so only its
            // spectrum needs the modification to match.
            WriteMzML(Path.Combine(dir, "run.mzML"), ("GVFRRDTHK", 0), ("AGFAGDDAPR", 42.010565), ("SEIAHRFK", 0));

            return engine.Execute(new MSGFPlusInput
            {
                SpectrumFile = Path.Combine(dir, "run.mzML"),
                DatabaseFile = Path.Combine(dir, "db.fasta"),
                ModificationsFile = Path.Combine(dir, "mods.txt"),
                OutputMzidPath = outputMzid
            }).PeptideSpectrumMatches.ToList();
        }

        /// <summary>
        /// PepQValue comes from its own column, an N-terminal delta goes on the first residue and
        /// the deltas parse alike under a comma-decimal culture.
        /// </summary>
        [Fact]
        public void TsvOutput_ReadsPepQValueAndNTerminalModification()
        {
            // The peptide column holds flanks K and A outside the dots. The +42.011 before the
            // first residue is the N-terminal delta. The +15.995 follows P, the ninth residue, so
            // it belongs to index 8.
            const string tsv = "#SpecFile\tSpecID\tScanNum\tFragMethod\tPrecursor\tIsotopeError\tPrecursorError(ppm)\tCharge\tPeptide\tProtein\tDeNovoScore\tMSGFScore\tSpecEValue\tEValue\tQValue\tPepQValue\n" +
                               "run.mzML\tscan=2\t2\tHCD\t523.2458\t0\t1.2\t2\tK.+42.011AGFAGDDAP+15.995R.A\tP2\t60\t55\t1.0E-20\t2.0E-18\t0.01\t0.02\n";
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE uses a comma as decimal separator, so culture-sensitive parsing would
                // misread 0.01, 0.02 and the deltas. The assertions hold only if parsing is
                // invariant.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                var psm = new MSGFPlusOutputTSV(tsv).PeptideSpectrumMatches.Single();

                Assert.Equal("AGFAGDDAPR", psm.PeptideSequence);
                Assert.Equal(0.01, psm.QValue);
                Assert.Equal(0.02, psm.PepQValue);
                // Tracing the row: the N-terminal +42.011 lands on index 0, and the +15.995 after
                // P lands on index 8, giving the stripped sequence AGFAGDDAPR.
                Assert.Equal(new[] { Tuple.Create(0, 42.011), Tuple.Create(8, 15.995) }, psm.Modifications);
            }
            finally
            {
                // Restoring the culture in finally keeps de-DE from leaking into later tests that
                // run on this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// The protocol goes to the jar as its own number: 0 automatic, 1 phosphorylation, 3
        /// iTRAQ phosphorylation.
        /// </summary>
        [Fact]
        public void ToArgsString_SendsTheJarsProtocolNumbers()
        {
            // The token after "-protocol " up to the next space is the number sent to the jar,
            // giving 0, 1 and 3 for the three protocols.
            Assert.Equal(new[] { "0", "1", "3" }, new[] { ProtocolID.NoProtocol, ProtocolID.Phosphorylation, ProtocolID.ITRAQPhospho }
                .Select(p => new MSGFPlusParameters { ProtocolID = p }.ToArgsString().Split(new[] { "-protocol " }, StringSplitOptions.None)[1].Split(' ')[0]));
        }

        /// <summary>
        /// Writes one MS2 spectrum per peptide (charge 2) holding its singly charged b and y ions
        /// and a few unrelated peaks.
        /// </summary>
        private static void WriteMzML(string path, params (string Peptide, double NTermDelta)[] peptides)
        {
            // Proton and water masses: water turns the residue sum into the peptide mass, and a
            // proton is added to each fragment and to the precursor.
            const double proton = 1.00727646688, water = 18.0105646837;
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\"><run id=\"run\"><spectrumList count=\"" + peptides.Length + "\">\n");
            for (var scan = 1; scan <= peptides.Length; scan++)
            {
                var (peptide, delta) = peptides[scan - 1];
                var masses = peptide.Select(c => Residues[c]).ToArray();
                // The N-terminal delta is added to the first residue, so it shifts the peptide
                // mass, every b ion and the y ion that spans the whole sequence.
                masses[0] += delta;
                var mass = masses.Sum() + water;
                // Three peaks unrelated to the peptide, offset by the scan number so no two
                // spectra share them.
                var mz = new List<double> { 150.3 + scan, 333.7, 612.9 - scan };
                // Each split after residue i gives a b ion (prefix + proton) and its complementary
                // y ion (mass - prefix + proton). For GVFRRDTHK, i = 1 gives b1 = 57.02146 +
                // proton and y8 = mass - 57.02146 + proton.
                for (var i = 1; i < masses.Length; i++)
                {
                    var prefix = masses.Take(i).Sum();
                    mz.Add(prefix + proton);
                    mz.Add(mass - prefix + proton);
                }

                // The m/z array must ascend; intensities assigned after sorting rise by index as
                // 1000, 1010, 1020 and so on.
                mz.Sort();
                var intensities = mz.Select((m, i) => 1000.0 + 10 * i).ToArray();
                // Each double becomes its eight BitConverter bytes, and the whole array is encoded
                // as one base64 string for the binary element.
                string Binary(IEnumerable<double> values) => Convert.ToBase64String(values.SelectMany(BitConverter.GetBytes).ToArray());
                // Invariant formatting keeps decimal points in the m/z and time values under any
                // culture. For charge 2 the precursor m/z is (mass + 2 × proton) / 2, and the scan
                // number also forms the "scan=N" id and a start time of N.5 minutes.
                xml.AppendFormat(CultureInfo.InvariantCulture,
                    "<spectrum index=\"{0}\" id=\"scan={1}\" defaultArrayLength=\"{2}\"><cvParam accession=\"MS:1000511\" name=\"ms level\" value=\"2\"/>" +
                    "<scanList count=\"1\"><scan><cvParam accession=\"MS:1000016\" name=\"scan start time\" value=\"{1}.5\" unitName=\"minute\"/></scan></scanList>" +
                    "<precursorList count=\"1\"><precursor><selectedIonList count=\"1\"><selectedIon><cvParam accession=\"MS:1000744\" name=\"selected ion m/z\" value=\"{3}\"/>" +
                    "<cvParam accession=\"MS:1000041\" name=\"charge state\" value=\"2\"/></selectedIon></selectedIonList></precursor></precursorList><binaryDataArrayList count=\"2\">" +
                    "<binaryDataArray><cvParam accession=\"MS:1000523\"/><cvParam accession=\"MS:1000514\"/><binary>{4}</binary></binaryDataArray>" +
                    "<binaryDataArray><cvParam accession=\"MS:1000523\"/><cvParam accession=\"MS:1000515\"/><binary>{5}</binary></binaryDataArray></binaryDataArrayList></spectrum>\n",
                    scan - 1, scan, mz.Count, (mass + 2 * proton) / 2, Binary(mz), Binary(intensities));
            }

            File.WriteAllText(path, xml.Append("</spectrumList></run></mzML>\n").ToString());
        }
    }
}
