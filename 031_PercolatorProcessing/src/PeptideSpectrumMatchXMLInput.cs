/*
 * Emits one peptideSpectrumMatch element. The opening line holds mass, charge, id, decoy flag and
 * observed time as attributes; then come optional features, peptide and occurrence children, then
 * the closing line. Peptide and occurrences sit one level deeper, while features sit two levels
 * deeper inside a features wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class PeptideSpectrumMatchXMLInput : IInputXMLElement
    {
        public string Id { get; set; }
        public int ChargeState { get; set; }

        public double ExperimentalMass { get; set; }

        public double CalculatedMass { get; set; }

        public bool IsDecoy { get; set; }

        public double ObservedTime { get; set; }

        public PeptideXMLInput PeptideInput { get; set; }
        public List<OccurenceXMLInput> Occurences { get; set; }
        public List<FeatureXMLInput> Features { get; set; }

        public IEnumerable<string> ToXML(int level)
        {
            var spacing = string.Concat(Enumerable.Repeat("  ", level));
            var innerSpacing = string.Concat(Enumerable.Repeat("  ", level + 1));

            // IsDecoy is lowercased to true or false for XML; the numbers use the invariant culture.
            yield return FormattableString.Invariant($"{spacing}<peptideSpectrumMatch calculatedMass=\"{CalculatedMass}\" chargeState=\"{ChargeState}\" experimentalMass=\"{ExperimentalMass}\" id=\"{Id}\" isDecoy=\"{IsDecoy.ToString().ToLower()}\" observedTime=\"{ObservedTime}\">");

            // A null Features list drops the wrapper, but an empty list still writes an empty
            // features pair.
            if (Features != null)
            {
                yield return innerSpacing + "<features>";
                foreach (var line in Features.SelectMany(feature => feature.ToXML(level + 2)))
                    yield return line;
                yield return innerSpacing + "</features>";
            }

            // Children always appear in the order features, peptide, occurrences; a null
            // PeptideInput or Occurences is skipped.
            if (PeptideInput != null)
            {
                foreach (var line in PeptideInput.ToXML(level + 1))
                    yield return line;
            }

            if (Occurences != null)
            {
                foreach (var line in Occurences.SelectMany(occurence => occurence.ToXML(level + 1)))
                    yield return line;
            }
            yield return spacing + "</peptideSpectrumMatch>";
        }
    }
}
