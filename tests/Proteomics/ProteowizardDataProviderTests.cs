/*
 * Writes a small mzML run to disk and reads it back through Sample and the Proteowizard data
 * provider. The checks cover retention times, spectra, precursor and activation data, per-level
 * TICs and multi-window XICs. WriteMzML gives every test the same input: each test wraps the
 * returned path in a Sample, opens the provider, queries it and closes it in finally. The
 * shared-RT test rewrites scan start times in the written text first. The msconvert test reuses
 * the file and does nothing unless an msconvert executable is found on PATH.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Proteowizard.SelvaTor.DataProvider;
using Proteowizard.SelvaTor.DataProvider.Tools.MSConvert;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using Xunit;

namespace SelvaTor.Tests.Proteomics
{
    public class ProteowizardDataProviderTests
    {
        /// <summary>
        /// MS1 scans at 1, 2 and 3 min carry m/z 500 and 600 at rising intensity; MS2 scans of m/z
        /// 500 sit between them.
        /// </summary>
        internal static string WriteMzML(string directory)
        {
            // Each tuple becomes one spectrum in list order, so entry i gets index i and id
            // scan=i+1; every array must hold exactly two values because the template fixes
            // defaultArrayLength at 2 and the list count at 5.
            var spectra = new List<(int Level, double RT, double[] MZ, double[] Intensity)>
            {
                (1, 1.0, new[] { 500.0, 600.0 }, new[] { 100.0, 10.0 }),
                (2, 1.5, new[] { 200.0, 300.0 }, new[] { 50.0, 60.0 }),
                (1, 2.0, new[] { 500.0, 600.0 }, new[] { 200.0, 20.0 }),
                (2, 2.5, new[] { 200.0, 300.0 }, new[] { 70.0, 80.0 }),
                (1, 3.0, new[] { 500.0, 600.0 }, new[] { 300.0, 30.0 })
            };
            // Each double becomes its 8 BitConverter bytes, concatenated and then base64-encoded;
            // two values give 16 bytes, which encode to the 24 characters written into
            // encodedLength.
            string Binary(IEnumerable<double> values) => Convert.ToBase64String(values.SelectMany(BitConverter.GetBytes).ToArray());
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\"><run id=\"run\"><spectrumList count=\"5\">\n");
            for (var i = 0; i < spectra.Count; i++)
            {
                var (level, rt, mz, intensity) = spectra[i];
                // Only level-2 scans get a precursor list: selected ion m/z 500, charge 2 and a
                // collision-induced dissociation activation, read back later as PrecursorMass 500
                // and FragmentationMethod.Cid.
                var precursor = level == 2
                    ? "<precursorList count=\"1\"><precursor><selectedIonList count=\"1\"><selectedIon><cvParam cvRef=\"MS\" accession=\"MS:1000744\" name=\"selected ion m/z\" value=\"500\"/><cvParam cvRef=\"MS\" accession=\"MS:1000041\" name=\"charge state\" value=\"2\"/></selectedIon></selectedIonList><activation><cvParam cvRef=\"MS\" accession=\"MS:1000133\" name=\"collision-induced dissociation\" value=\"\"/></activation></precursor></precursorList>"
                    : string.Empty;
                // Invariant culture writes decimals such as 1.5 with a dot under any machine
                // locale; the total ion current attribute is the plain intensity sum, e.g. 100 +
                // 10 = 110 for the first scan.
                xml.AppendFormat(CultureInfo.InvariantCulture,
                    "<spectrum index=\"{0}\" id=\"scan={1}\" defaultArrayLength=\"2\"><cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"{2}\"/>" +
                    "<cvParam cvRef=\"MS\" accession=\"MS:1000128\" name=\"profile spectrum\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000285\" name=\"total ion current\" value=\"{3}\"/>" +
                    "<scanList count=\"1\"><scan><cvParam cvRef=\"MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"{4}\" unitCvRef=\"UO\" unitAccession=\"UO:0000031\" unitName=\"minute\"/></scan></scanList>{5}" +
                    "<binaryDataArrayList count=\"2\"><binaryDataArray encodedLength=\"{8}\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000576\" name=\"no compression\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000514\" name=\"m/z array\" value=\"\"/><binary>{6}</binary></binaryDataArray>" +
                    "<binaryDataArray encodedLength=\"{9}\"><cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000576\" name=\"no compression\" value=\"\"/><cvParam cvRef=\"MS\" accession=\"MS:1000515\" name=\"intensity array\" value=\"\"/><binary>{7}</binary></binaryDataArray></binaryDataArrayList></spectrum>\n",
                    i, i + 1, level, intensity.Sum(), rt, precursor, Binary(mz), Binary(intensity), Binary(mz).Length, Binary(intensity).Length);
            }

            var path = Path.Combine(directory, "run.mzML");
            File.WriteAllText(path, xml.Append("</spectrumList></run></mzML>\n").ToString());
            return path;
        }

        /// <summary>
        /// A new folder under the temp path named by a fresh GUID, so repeated runs do not write
        /// into each other's files.
        /// </summary>
        internal static string NewDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// A sample opens through the provider and knows the MS2 activation; with two RT windows and two m/z windows the XIC
        /// covers both (the later window's scans and the last window's end m/z).
        /// </summary>
        [Fact]
        public void Sample_OpensMzMLThroughProvider_GivesSpectraTicAndXic()
        {
            var path = WriteMzML(NewDirectory());
            var sample = new Sample("run.mzML", path, new PwizDataProvider());
            sample.OpenDataProvider();
            try
            {
                // One range from 0 to double.MaxValue takes in every scan, so only the MS level
                // filter decides; level 1 yields RTs 1, 2 and 3.
                var all = new List<Range> { new Range(0, double.MaxValue) };
                Assert.Equal(new[] { 1.0, 2.0, 3.0 }, sample.GetRetentionTimes(new DataExtractionSettings { MSLevel = "1", RTRanges = all }));

                var spectrum = sample.GetSpectrum(2.0);
                Assert.Equal(new[] { 500.0, 600.0 }, spectrum.XValues);
                Assert.Equal(new[] { 200.0, 20.0 }, spectrum.YValues);
                // RT 1.5 is the first MS2 scan, so its info carries the precursor m/z written for
                // every level-2 spectrum.
                Assert.Equal(500, sample.GetSpectrumInfo(1.5).PrecursorMass);
                Assert.Equal(new[] { FragmentationMethod.Cid }, sample.MS2FragmentationMethods);

                var tic = sample.GetTic();
                // Per-level totals: the MS1 scans give 100+10, 200+20 and 300+30; the MS2 scans
                // give 50+60 and 70+80.
                Assert.Equal(new[] { 110.0, 220.0, 330.0 }, tic["1"].YValues);
                Assert.Equal(new[] { 110.0, 150.0 }, tic["2"].YValues);

                var xic = sample.GetExtractedIonChromatogram(new DataExtractionSettings
                {
                    MSLevel = "1",
                    RTRanges = new List<Range> { new Range(0.5, 1.2), new Range(2.8, 3.5) },
                    MZRanges = new List<Range> { new Range(499.9, 500.1), new Range(599.9, 600.1) }
                });
                // EndMZ is expected to be the end of the last m/z window. At RT 3.0, which only
                // the second RT window covers, the expected 330 is 300 at m/z 500 plus 30 at m/z
                // 600, so both windows add into one point.
                Assert.Equal(600.1, xic.EndMZ);
                Assert.Contains(3.0, xic.XValues);
                Assert.Equal(330.0, xic.YValues[xic.XValues.IndexOf(3.0)]);
            }
            finally
            {
                sample.CloseDataProvider();
            }
        }

        /// <summary>
        /// The first three scans share RT 2 (as ion mobility frames do); an XIC whose RT range starts there sums both MS1
        /// scans at that RT.
        /// </summary>
        [Fact]
        public void Xic_RangeStartingAtSharedRt_SumsEveryScanAtThatRt()
        {
            var path = WriteMzML(NewDirectory());
            // Only scan start time values are followed by unitCvRef, so these replaces move the
            // scans at RT 1 and 1.5 to RT 2. That leaves two MS1 scans (100 and 200 at m/z 500)
            // and one MS2 scan sharing RT 2.
            File.WriteAllText(path, File.ReadAllText(path).Replace("value=\"1\" unitCvRef", "value=\"2\" unitCvRef").Replace("value=\"1.5\" unitCvRef", "value=\"2\" unitCvRef"));
            var sample = new Sample("run.mzML", path, new PwizDataProvider());
            sample.OpenDataProvider();
            try
            {
                var xic = sample.GetExtractedIonChromatogram(new DataExtractionSettings
                {
                    MSLevel = "1",
                    RTRanges = new List<Range> { new Range(2.0, 3.0) },
                    MZRanges = new List<Range> { new Range(499.9, 500.1) }
                });
                // The range 2.0 to 3.0 includes its start: the first point is 100 + 200 from both
                // MS1 scans at RT 2, the second is the 300 at RT 3, and the MS2 scan at RT 2 adds
                // nothing.
                Assert.Equal(new[] { 300.0, 300.0 }, xic.YValues);
            }
            finally
            {
                sample.CloseDataProvider();
            }
        }

        /// <summary>
        /// The msconvert setting points at Debian's msconvert; the mzML converts to mzXML.
        /// </summary>
        [Fact]
        public void MSConvert_ConvertsMzMLToMzXML()
        {
            // Looks for a file named exactly msconvert in each PATH directory; without one the
            // test returns early and passes.
            var msconvert = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
                .Select(dir => Path.Combine(dir, "msconvert")).FirstOrDefault(File.Exists);
            if (msconvert == null) return;
            // The path goes into the provider's shared settings object, so it stays set for later
            // code in the same process.
            Proteowizard.SelvaTor.DataProvider.Properties.Settings.Default.MSConvertPath = msconvert;

            var directory = NewDirectory();
            var path = WriteMzML(directory);
            var output = Directory.CreateDirectory(Path.Combine(directory, "out")).FullName;
            var result = new MSConvertEngine().Execute(new MSConvertInput { InputFiles = new[] { path }, OutputDirectory = output, FileType = "mzXML" });

            Assert.Equal(new[] { path }, result.SuccessFiles);
            // The output is named after the input's base name with the new extension; the msRun
            // element marks mzXML content.
            Assert.Contains("<msRun", File.ReadAllText(Path.Combine(output, "run.mzXML")));
        }
    }
}
