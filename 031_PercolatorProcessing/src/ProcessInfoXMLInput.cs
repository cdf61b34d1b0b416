/*
 * Writes a process_info element with one command_line child per stored command line, each on its
 * own line one level deeper.
 */
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class ProcessInfoXMLInput : IInputXMLElement
    {
        public List<string> CommandLines { get; set; }

        public IEnumerable<string> ToXML(int level)
        {
            var spacing = string.Concat(Enumerable.Repeat("  ", level));
            var innerSpacing = string.Concat(Enumerable.Repeat("  ", level + 1));

            yield return  spacing + "<process_info>";
            // A null or empty list still writes the opening and closing tags, giving an empty
            // element.
            if (CommandLines != null)
            {
                foreach (var line in CommandLines)
                    yield return innerSpacing + "<command_line>" + line + "</command_line>";
            }
            yield return spacing + "</process_info>";
        }
    }
}
