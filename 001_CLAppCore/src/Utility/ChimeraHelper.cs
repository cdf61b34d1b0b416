/*
 * Builds text in a Chimera attribute-assignment format from residue values: a header that names
 * the sanitized attribute and sets the matching mode, then one tab-separated line per residue with
 * its number, optional chain and value.
 */
using SelvaTor.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CLApp.Core.Utility
{
    public static class ChimeraHelper
    {
        public static string GetChimeraExportText(string attributeName, IEnumerable<Tuple<int, string, double>> residueMap)
        {
            StringBuilder result = new StringBuilder();
            result.AppendLine("attribute: " + SanitizeAttributeName(attributeName));
            result.AppendLine("match mode: 1-to-1");
            result.AppendLine("recipient: residues");
            foreach (var tuple in residueMap)
            {
                int residueNumber = tuple.Item1;
                // A null or empty chain gives ":12", while chain "A" gives ":12.A".
                string chain = string.IsNullOrEmpty(tuple.Item2) ? string.Empty : "." + tuple.Item2;
                // Values are rounded to five decimals, so 0.1234567 becomes 0.12346.
                double value = Math.Round(tuple.Item3, 5);
                result.AppendLine(string.Format("\t:{0}{1}\t{2}", residueNumber, chain, value));
            }
            // A blank line is appended after the last residue to end the block.
            result.AppendLine();
            return result.ToString();
        }

        /// <summary>
        /// Remove any non-alphanumeric characters and convert first letter to lower case
        /// </summary>
        public static string SanitizeAttributeName(string attributeName)
        {
            string sanitized = StringUtility.SanitizeStringAlphanumericWithDashes(attributeName);
            // First() throws if sanitizing leaves an empty string, so the name needs at least one
            // alphanumeric character or dash.
            sanitized = sanitized.First().ToString().ToLower() + sanitized.Substring(1);
            return sanitized;
        }
    }
}
