using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    /// <summary>
    /// Wraps a sequence in peptide and peptideSequence elements.
    /// </summary>
    public class PeptideXMLInput : IInputXMLElement
    {
        public string Sequence { get; set; }

        public IEnumerable<string> ToXML(int level)
        {
            var spacing = string.Concat(Enumerable.Repeat("  ", level));
            var innerSpacing = string.Concat(Enumerable.Repeat("  ", level + 1));

            yield return  spacing + "<peptide>";
            // Sequence is inserted verbatim, and null gives an empty element.
            yield return innerSpacing + "<peptideSequence>" + Sequence + "</peptideSequence>";
            yield return spacing + "</peptide>";
        }
    }
}
