/*
 * Generates synthetic hydrogen-exchange data: DeuteratedPattern spreads a natural isotope pattern
 * over binomial deuterium uptake. WriteMzML writes that pattern as a series of uncompressed mzML
 * profile scans, optionally followed by a DIA fragment scan. Each scan is produced by
 * AppendSpectrum, which samples Gaussian peaks on a fixed m/z lattice and scales them by a
 * Gaussian elution profile. BinaryArray base64-encodes each array. Binomial supplies the
 * coefficients for the uptake distribution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SelvaTor.Tests.HX
{
    /// <summary>
    /// Writes small mzML runs of one eluting peptide whose isotope pattern is the natural one
    /// shifted by a binomial deuterium uptake.
    /// </summary>
    internal static class SyntheticHXData
    {
        /// <summary>
        /// Mass added per incorporated deuteron; the tests multiply it by expected deuteron counts
        /// to get expected deuteration in mass units.
        /// </summary>
        public const double DeuteriumShift = 1.0062775;

        /// <summary>
        /// Natural isotope peaks (m/z, relative intensity) convolved with Binomial(exchangers,
        /// ratio) deuterium incorporation at the given charge.
        /// </summary>
        public static IList<(double Mz, double Intensity)> DeuteratedPattern(IList<(double Mz, double Intensity)> natural, int charge, int exchangers, double ratio)
        {
            var peaks = new List<(double, double)>();
            // One shifted copy of the whole pattern for each deuteron count from 0 to exchangers
            // inclusive.
            for (var d = 0; d <= exchangers; d++)
            {
                // Binomial probability of exactly d deuterons. With 2 exchangers and ratio 0.6
                // this gives 0.16, 0.48 and 0.36 for d = 0, 1, 2.
                var p = Binomial(exchangers, d) * Math.Pow(ratio, d) * Math.Pow(1 - ratio, exchangers - d);
                // Each deuteron moves m/z by DeuteriumShift / charge, about 0.503 at charge 2.
                peaks.AddRange(natural.Select(n => (n.Mz + d * DeuteriumShift / charge, n.Intensity * p)));
            }

            // Peaks whose share falls to 1e-4 or below are dropped. Overlapping peaks from
            // different d stay separate entries; AppendSpectrum sums them when sampling.
            return peaks.Where(p => p.Item2 > 1e-4).ToList();
        }

        /// <summary>
        /// One MS1 profile scan every 0.05 min from 9 to 11 min: Gaussian peaks of 0.01 m/z width,
        /// sampled every 0.002 m/z around each peak, eluting as a Gaussian centred at 10 min.
        /// </summary>
        public static void WriteMzML(string path, IList<(double Mz, double Intensity)> pattern)
        {
            // A null fragment list makes the full overload write MS1 scans only.
            WriteMzML(path, pattern, null, 0, 0);
        }

        /// <summary>
        /// As above; with a fragment pattern, each MS1 scan is followed 0.01 min later by a DIA
        /// MS2 scan isolating the window centred at <paramref name="windowCentre"/>.
        /// </summary>
        public static void WriteMzML(string path, IList<(double Mz, double Intensity)> pattern, IList<(double Mz, double Intensity)> fragments, double windowCentre, double windowHalfWidth)
        {
            var spectra = new StringBuilder();
            var index = 0;
            // 9.0 to 11.0 in steps of 0.05. The 11.0001 bound lets the last step through despite
            // floating-point drift, giving 41 MS1 scans.
            for (var rt = 9.0; rt <= 11.0001; rt += 0.05)
            {
                // Gaussian elution with sigma 0.15 min and height 1 at 10 min; at 9.7 min (two
                // sigma) it is about 0.135.
                var elution = Math.Exp(-Math.Pow(rt - 10.0, 2) / (2 * 0.15 * 0.15));
                // An empty precursor string makes AppendSpectrum write ms level 1 and no precursor
                // element.
                AppendSpectrum(spectra, index++, rt, pattern, elution, "");
                if (fragments != null)
                {
                    // Both isolation offsets equal the half width, so the window is symmetric
                    // around windowCentre ({0}); {1} is the half width.
                    var precursor = string.Format(CultureInfo.InvariantCulture,
                        "<precursorList count=\"1\"><precursor><isolationWindow>" +
                        "<cvParam cvRef=\"MS\" accession=\"MS:1000828\" name=\"isolation window lower offset\" value=\"{1}\"/>" +
                        "<cvParam cvRef=\"MS\" accession=\"MS:1000829\" name=\"isolation window upper offset\" value=\"{1}\"/></isolationWindow>" +
                        "<selectedIonList count=\"1\"><selectedIon><cvParam cvRef=\"MS\" accession=\"MS:1000744\" name=\"selected ion m/z\" value=\"{0}\"/></selectedIon></selectedIonList>" +
                        "<activation><cvParam cvRef=\"MS\" accession=\"MS:1000133\" name=\"collision-induced dissociation\" value=\"\"/></activation></precursor></precursorList>",
                        windowCentre, windowHalfWidth);
                    // The fragment scan is 0.01 min after its MS1 scan and scaled by the same
                    // elution factor.
                    AppendSpectrum(spectra, index++, rt + 0.01, fragments, elution, precursor);
                }
            }

            // After the loop index equals the number of spectra written, which the spectrumList
            // count needs.
            File.WriteAllText(path,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\">" +
                "<run id=\"" + Path.GetFileNameWithoutExtension(path) + "\"><spectrumList count=\"" + index + "\">\n" + spectra + "</spectrumList></run></mzML>\n");
        }

        private static void AppendSpectrum(StringBuilder spectra, int index, double rt, IList<(double Mz, double Intensity)> pattern, double elution, string precursor)
        {
            // Points of a 0.002 m/z lattice within 0.05 of some peak, the same in every scan.
            var grid = pattern.SelectMany(p => Enumerable.Range((int)Math.Round(p.Mz / 0.002) - 25, 51)).Distinct().OrderBy(i => i).Select(i => Math.Round(i * 0.002, 4)).ToList();
            // Baseline 1.0 plus 1e6 × elution × the sum of Gaussians (sigma 0.004) of all peaks
            // within 0.03 m/z. A peak of relative intensity 1 at 10 min therefore reaches about
            // 1e6.
            var intensities = grid.Select(mz => 1.0 + 1e6 * elution * pattern.Where(p => Math.Abs(p.Mz - mz) < 0.03).Sum(p => p.Intensity * Math.Exp(-Math.Pow(mz - p.Mz, 2) / (2 * 0.004 * 0.004)))).ToArray();

            // Index is zero-based and the scan id one-based. The "R" format keeps the retention
            // time exact. Placeholder {6} is the ms level (1 without a precursor, 2 with one), and
            // {7} inserts the precursor element.
            spectra.AppendFormat(CultureInfo.InvariantCulture,
                "<spectrum index=\"{0}\" id=\"scan={1}\" defaultArrayLength=\"{2}\">" +
                "<cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"{6}\"/>" +
                "<cvParam cvRef=\"MS\" accession=\"MS:1000128\" name=\"profile spectrum\" value=\"\"/>" +
                "<scanList count=\"1\"><scan><cvParam cvRef=\"MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"{3}\" unitCvRef=\"UO\" unitAccession=\"UO:0000031\" unitName=\"minute\"/></scan></scanList>" +
                "{7}<binaryDataArrayList count=\"2\">{4}{5}</binaryDataArrayList></spectrum>\n",
                index, index + 1, grid.Count, rt.ToString("R", CultureInfo.InvariantCulture),
                BinaryArray("MS:1000514", "m/z array", grid.ToArray()), BinaryArray("MS:1000515", "intensity array", intensities),
                precursor.Length == 0 ? 1 : 2, precursor);
        }

        private static string BinaryArray(string accession, string name, double[] values)
        {
            // Each double takes 8 bytes; BlockCopy copies them as they are laid out in memory.
            var bytes = new byte[values.Length * 8];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            // encodedLength is the length of the base64 text, and the array is declared
            // uncompressed 64-bit float.
            return "<binaryDataArray encodedLength=\"" + Convert.ToBase64String(bytes).Length + "\">" +
                   "<cvParam cvRef=\"MS\" accession=\"MS:1000523\" name=\"64-bit float\" value=\"\"/>" +
                   "<cvParam cvRef=\"MS\" accession=\"MS:1000576\" name=\"no compression\" value=\"\"/>" +
                   "<cvParam cvRef=\"MS\" accession=\"" + accession + "\" name=\"" + name + "\" value=\"\"/>" +
                   "<binary>" + Convert.ToBase64String(bytes) + "</binary></binaryDataArray>";
        }

        /// <summary>
        /// Multiplicative binomial coefficient. For n = 4, k = 2 it runs 1 × 3 / 1 = 3, then 3 × 4
        /// / 2 = 6; for k = 0 the loop does not run and the result is 1.
        /// </summary>
        private static double Binomial(int n, int k)
        {
            var result = 1.0;
            for (var i = 1; i <= k; i++)
                result = result * (n - k + i) / i;
            return result;
        }
    }
}
