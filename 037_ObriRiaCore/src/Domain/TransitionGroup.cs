/*
 * Holds one transition-list row and converts lists of rows to and from tab-separated text.
 * WriteToTSV writes the header from _columns, then one line per row in the same column order.
 * ReadFromTSV maps header names to positions and fills each row by name, so the column order of
 * the input does not matter. CleanHeaderForImport is a separate pass that strips spaces and quotes
 * from header names so that the exact-name matching can find them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// One row of a tab-separated transition list (one product ion of one precursor), with the
    /// column names of the OpenSWATH transition format.
    /// </summary>
    public class TransitionGroup
    {
        /// <summary>
        /// This order must match the value array in WriteToTSV: the header is written from this
        /// list while the values are written by position.
        /// </summary>
        private static readonly string[] _columns =
        {
            "PrecursorMz", "ProductMz", "LibraryIntensity", "NormalizedRetentionTime", "ProteinId", "PeptideSequence",
            "ModifiedPeptideSequence", "PrecursorCharge", "ProductCharge", "FragmentType", "FragmentSeriesNumber",
            "TransitionGroupId", "TransitionId", "Decoy"
        };

        public double PrecursorMz { get; set; }
        public double ProductMz { get; set; }
        public double LibraryIntensity { get; set; }

        /// <summary>
        /// Written as the NormalizedRetentionTime column.
        /// </summary>
        public double IndexedRT { get; set; }

        public string ProteinId { get; set; }
        public string PeptideSequence { get; set; }
        public string ModifiedPeptideSequence { get; set; }
        public int PrecursorCharge { get; set; }
        public int ProductCharge { get; set; }
        public string FragmentType { get; set; }
        public int FragmentSeriesNumber { get; set; }
        public string TransitionGroupId { get; set; }
        public string TransitionId { get; set; }
        public bool Decoy { get; set; }

        /// <summary>
        /// Rewrites the file's header line in place: each column name loses surrounding spaces and
        /// quotes, so "\"PrecursorMz \"" becomes "PrecursorMz". The data lines are kept.
        /// </summary>
        public static void CleanHeaderForImport(string path, char delimiter)
        {
            // The whole file is held in memory and then rewritten; an empty file is left
            // untouched.
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0) return;

            // Trim runs both before and after the quote trim, so ' "ProductMz" ' comes out as
            // ProductMz; quotes inside a name stay.
            lines[0] = string.Join(delimiter.ToString(), lines[0].Split(delimiter).Select(name => name.Trim().Trim('"', '\'').Trim()));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Reads a transition list written by WriteToTSV or by other tools using the same column
        /// names; columns are found by name and missing ones keep their defaults.
        /// </summary>
        public static IList<TransitionGroup> ReadFromTSV(string path)
        {
            var result = new List<TransitionGroup>();
            using (var reader = new StreamReader(path))
            {
                var header = reader.ReadLine();
                if (header == null) return result;

                // Maps each header name to its position. Matching is exact and case-sensitive, and
                // when a name appears twice the first column wins.
                var index = header.Split('\t').Select((name, i) => (name, i)).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First().i);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var fields = line.Split('\t');
                    // Returns null when the column is absent or the line is shorter than the
                    // header, so ragged lines do not throw; blank lines are skipped above.
                    string Field(string name) => index.TryGetValue(name, out var i) && i < fields.Length ? fields[i] : null;
                    // Missing or unparsable numbers become 0. The integer columns are then cast,
                    // so "2.7" is truncated to 2.
                    double Number(string name) => double.TryParse(Field(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

                    // Only "1" or "true" in any case marks a decoy; "0", "yes", an empty field or
                    // a missing column all give false.
                    var decoy = Field("Decoy");
                    result.Add(new TransitionGroup
                    {
                        PrecursorMz = Number("PrecursorMz"),
                        ProductMz = Number("ProductMz"),
                        LibraryIntensity = Number("LibraryIntensity"),
                        IndexedRT = Number("NormalizedRetentionTime"),
                        ProteinId = Field("ProteinId"),
                        PeptideSequence = Field("PeptideSequence"),
                        ModifiedPeptideSequence = Field("ModifiedPeptideSequence") ?? Field("PeptideSequence"),
                        PrecursorCharge = (int)Number("PrecursorCharge"),
                        ProductCharge = (int)Number("ProductCharge"),
                        FragmentType = Field("FragmentType"),
                        FragmentSeriesNumber = (int)Number("FragmentSeriesNumber"),
                        TransitionGroupId = Field("TransitionGroupId"),
                        TransitionId = Field("TransitionId"),
                        Decoy = decoy == "1" || string.Equals(decoy, "true", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the header and one line per transition; numbers use the invariant culture.
        /// </summary>
        public static void WriteToTSV(IEnumerable<TransitionGroup> transitions, string path)
        {
            using (var writer = new StreamWriter(path))
            {
                // string.Join writes null strings, such as an unset ProteinId, as empty fields, so
                // reading the file back yields empty strings rather than null.
                writer.WriteLine(string.Join("\t", _columns));
                foreach (var t in transitions)
                {
                    // Decoy is written as 1 or 0, a form ReadFromTSV accepts. Numbers use the
                    // invariant culture, so the decimal separator is '.' whatever the machine's
                    // locale.
                    writer.WriteLine(string.Join("\t", new[]
                    {
                        t.PrecursorMz.ToString(CultureInfo.InvariantCulture), t.ProductMz.ToString(CultureInfo.InvariantCulture),
                        t.LibraryIntensity.ToString(CultureInfo.InvariantCulture), t.IndexedRT.ToString(CultureInfo.InvariantCulture),
                        t.ProteinId, t.PeptideSequence, t.ModifiedPeptideSequence,
                        t.PrecursorCharge.ToString(CultureInfo.InvariantCulture), t.ProductCharge.ToString(CultureInfo.InvariantCulture),
                        t.FragmentType, t.FragmentSeriesNumber.ToString(CultureInfo.InvariantCulture),
                        t.TransitionGroupId, t.TransitionId, t.Decoy ? "1" : "0"
                    }));
                }
            }
        }
    }
}
