/*
 * Writes one self-closing occurence XML line that names a protein id and its C-side and N-side
 * flank values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class OccurenceXMLInput : IInputXMLElement
    {
        public string FlankC { get; set; }
        public string FlankN { get; set; }
        public string ProteinId { get; set; }
        public IEnumerable<string> ToXML(int level)
        {
            // Null or empty flanks are written as "-" so both attributes always hold a value.
            // ProteinId is written as given, and a null becomes an empty attribute.
            var flankC = FlankC;
            if (string.IsNullOrEmpty(FlankC))
            {
                flankC = "-";
            }

            var flankN = FlankN;
            if (string.IsNullOrEmpty(FlankN))
            {
                flankN = "-";
            }

            yield return string.Concat(Enumerable.Repeat("  ", level)) + "<occurence flankC=\"" + flankC +
                         "\" flankN=\"" + flankN + "\" proteinId=\"" + ProteinId + "\"/>";
        }
    }
}
