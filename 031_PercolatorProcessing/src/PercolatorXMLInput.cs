/*
 * Yields the whole XML input as lines: the XML declaration first, then every experiment at level
 * zero. A null Experiments list yields only the declaration.
 */
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class PercolatorXMLInput
    {
        public List<ExperimentXMLInput> Experiments { get; set; }

        public IEnumerable<string> ToXML()
        {
            yield return $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            if(Experiments == null)
                yield break;
            foreach (var line in Experiments.SelectMany(experiment => experiment.ToXML(0)))
                yield return line;
        }
    }
}
