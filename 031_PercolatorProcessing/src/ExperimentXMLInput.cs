/*
 * Builds one experiment element of the XML input as a lazy sequence of text lines, indented two
 * spaces per nesting level. Process info, feature descriptions and fragment spectrum scans each
 * write their own lines one level deeper, and they are spliced in that fixed order between the
 * opening and closing tags.
 */
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class ExperimentXMLInput : IInputXMLElement
    {
        public string Enzyme { get; set; }
        public ProcessInfoXMLInput ProcessInfo { get; set; }
        public List<FeatureDescriptionXMLInput> FeatureDescriptions { get; set; }
        public List<FragmentSpectrumScanInput> FragmentSpectrumScans { get; set; }

        public IEnumerable<string> ToXML(int level)
        {
            var spacing = string.Concat(Enumerable.Repeat("  ", level));
            var innerSpacing = string.Concat(Enumerable.Repeat("  ", level + 1));

            yield return spacing + "<experiment xmlns=\"http://per-colator.com/percolator_in/13\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://per-colator.com/percolator_in/13 https://github.com/percolator/percolator/raw/pin-1-3/src/xml/percolator_in.xsd\">";
            // A null Enzyme gives an empty element, because string concatenation treats null as
            // empty.
            yield return innerSpacing + "<enzyme>" + Enzyme + "</enzyme>";

            if (ProcessInfo != null)
            {
                foreach (var line in ProcessInfo.ToXML(level + 1))
                    yield return line;
            }

            // A null list leaves out the wrapper, but an empty list still writes an empty
            // featureDescriptions pair. Children sit two levels deeper, so at level 0 each
            // featureDescription is indented four spaces.
            if (FeatureDescriptions != null)
            {
                yield return innerSpacing + "<featureDescriptions xmlns=\"http://per-colator.com/percolator_in/13\">";
                foreach (var line in FeatureDescriptions.SelectMany(featureDescription => featureDescription.ToXML(level + 2)))
                    yield return line;   
                yield return innerSpacing + "</featureDescriptions>";
            }

            if (FragmentSpectrumScans != null)
            {
                foreach (var line in FragmentSpectrumScans.SelectMany(scan => scan.ToXML(level + 1)))
                    yield return line;
            }

            yield return spacing + "</experiment>";
        }
    }
}
