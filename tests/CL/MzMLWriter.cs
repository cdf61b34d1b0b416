/*
 * Builds a small mzML document as one string and writes it to a file, so tests can produce their
 * own mass spectrometry input. Each spectrum gets cvParams for its ms level, centroid or profile
 * mode, total ion current and scan start time. Spectra above ms level 1 also get a precursor with
 * m/z, charge and activation. Each spectrum then gets an m/z array and an intensity array, and
 * each chromatogram gets a time array and an intensity array. Every array goes through the local
 * Array function, which packs the doubles, wraps them in a hand-built zlib stream and encodes them
 * as base64.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SelvaTor.Tests.CL
{
    /// <summary>
    /// Test data: writes mzML files.
    /// </summary>
    public static class MzMLWriter
    {
        // Writes a small mzML file: spectra (ms level, RT in seconds, centroid flag, precursor m/z and
        // charge for MS2) and chromatograms (time in seconds), arrays as zlib-compressed 64-bit floats.
        public static void Write(string path,
            (string Id, int MsLevel, double RtSeconds, bool Centroid, double PrecursorMz, int Charge, double[] Mz, double[] Intensity)[] spectra,
            (string Id, double[] TimeSeconds, double[] Intensity)[] chromatograms)
        {
            // The value attribute is always written, empty when no value is given; the unit
            // attributes appear only when a unit accession is passed, as for scan start time and
            // the chromatogram time array.
            string Cv(string acc, string name, string value = "", string unit = null) =>
                $"<cvParam cvRef=\"MS\" accession=\"{acc}\" name=\"{name}\" value=\"{value}\"" +
                (unit == null ? "" : $" unitCvRef=\"UO\" unitAccession=\"{unit}\"") + "/>";
            string Array(double[] values, string acc, string name, string unit = null)
            {
                // Each double becomes 8 bytes in the machine's byte order, concatenated, so three
                // values give 24 raw bytes.
                var raw = values.SelectMany(BitConverter.GetBytes).ToArray();
                byte[] packed;
                using (var ms = new MemoryStream())
                {
                    // DeflateStream writes raw deflate with no zlib framing, so the two zlib
                    // header bytes go first and the Adler-32 trailer last; together they make a
                    // stream a zlib reader accepts.
                    ms.WriteByte(0x78); ms.WriteByte(0x9C);
                    // leaveOpen keeps ms usable, and disposing here flushes the final deflate
                    // block before the trailer is appended; writing the trailer earlier would
                    // corrupt the stream.
                    using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
                    // Adler-32 over the uncompressed bytes, as zlib requires: a starts at 1, b at
                    // 0, both taken modulo 65521 after each byte.
                    uint a = 1, b = 0;
                    foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
                    var adler = (b << 16) | a;
                    // zlib stores the checksum big-endian, so the high byte is written first.
                    ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
                    packed = ms.ToArray();
                }
                var text = Convert.ToBase64String(packed);
                // encodedLength is the base64 text length. Each array declares its precision and
                // compression before its own array type.
                return $"<binaryDataArray encodedLength=\"{text.Length}\">" + Cv("MS:1000523", "64-bit float") + Cv("MS:1000574", "zlib compression") +
                       Cv(acc, name, "", unit) + "<binary>" + text + "</binary></binaryDataArray>";
            }
            // The cvList declares the MS and UO references that every Cv call and unit attribute
            // points to.
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\">" +
                "<cvList count=\"2\"><cv id=\"MS\" fullName=\"PSI-MS\"/><cv id=\"UO\" fullName=\"Unit Ontology\"/></cvList><run id=\"run1\">");
            sb.Append($"<spectrumList count=\"{spectra.Length}\">");
            for (var i = 0; i < spectra.Length; i++)
            {
                var s = spectra[i];
                // defaultArrayLength is taken from the m/z array, so each intensity array must
                // have the same length. Numbers use the round-trip format with the invariant
                // culture, so the decimal separator is a dot under any locale.
                sb.Append($"<spectrum index=\"{i}\" id=\"{s.Id}\" defaultArrayLength=\"{s.Mz.Length}\">")
                  .Append(Cv("MS:1000511", "ms level", s.MsLevel.ToString()))
                  .Append(s.Centroid ? Cv("MS:1000127", "centroid spectrum") : Cv("MS:1000128", "profile spectrum"))
                  .Append(Cv("MS:1000285", "total ion current", s.Intensity.Sum().ToString("R", System.Globalization.CultureInfo.InvariantCulture)))
                  .Append("<scanList count=\"1\"><scan>").Append(Cv("MS:1000016", "scan start time", s.RtSeconds.ToString("R", System.Globalization.CultureInfo.InvariantCulture), "UO:0000010")).Append("</scan></scanList>");
                // For ms level 1 no precursor is written, so PrecursorMz and Charge are ignored.
                if (s.MsLevel > 1)
                    sb.Append("<precursorList count=\"1\"><precursor><selectedIonList count=\"1\"><selectedIon>")
                      .Append(Cv("MS:1000744", "selected ion m/z", s.PrecursorMz.ToString("R", System.Globalization.CultureInfo.InvariantCulture))).Append(Cv("MS:1000041", "charge state", s.Charge.ToString()))
                      .Append("</selectedIon></selectedIonList><activation>").Append(Cv("MS:1000133", "collision-induced dissociation"))
                      .Append("</activation></precursor></precursorList>");
                sb.Append("<binaryDataArrayList count=\"2\">").Append(Array(s.Mz, "MS:1000514", "m/z array"))
                  .Append(Array(s.Intensity, "MS:1000515", "intensity array")).Append("</binaryDataArrayList></spectrum>");
            }
            sb.Append($"</spectrumList><chromatogramList count=\"{chromatograms.Length}\" defaultDataProcessingRef=\"dp\">");
            for (var i = 0; i < chromatograms.Length; i++)
            {
                var c = chromatograms[i];
                sb.Append($"<chromatogram index=\"{i}\" id=\"{c.Id}\" defaultArrayLength=\"{c.TimeSeconds.Length}\"><binaryDataArrayList count=\"2\">")
                  .Append(Array(c.TimeSeconds, "MS:1000595", "time array", "UO:0000010"))
                  .Append(Array(c.Intensity, "MS:1000515", "intensity array")).Append("</binaryDataArrayList></chromatogram>");
            }
            sb.Append("</chromatogramList></run></mzML>");
            // File.WriteAllText writes UTF-8, matching the encoding in the XML declaration.
            File.WriteAllText(path, sb.ToString());
        }
    }
}
