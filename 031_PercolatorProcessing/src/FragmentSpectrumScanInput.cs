/*
 * Emits one fragSpectrumScan element that carries the scan number as an attribute. Its
 * peptide-spectrum matches are written one level deeper, between the opening and closing lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class FragmentSpectrumScanInput : IInputXMLElement
    {
        public int ScanNumber { get; set; }
        public List<PeptideSpectrumMatchXMLInput> PeptideSpectrumMatches { get; set; }
    
        public IEnumerable<string> ToXML(int level)
        {
            var spacing = string.Concat(Enumerable.Repeat("  ", level));

            yield return $"{spacing}<fragSpectrumScan xmlns=\"http://per-colator.com/percolator_in/13\" scanNumber=\"{ScanNumber}\">";

            // A null or empty match list still yields the opening and closing lines, giving an
            // empty scan element.
            if (PeptideSpectrumMatches != null)
            {
                foreach (var line in PeptideSpectrumMatches.SelectMany(psm => psm.ToXML(level + 1)))
                    yield return line;
            }

            yield return spacing + "</fragSpectrumScan>";
        }
    }
}
