/*
 * Writes one feature value as a single feature XML line. The wrapped FeatureInput cleans and
 * rounds the value, so a NaN input is written as <feature>0</feature>.
 */
using System.Collections.Generic;
using System.Linq;

namespace Percolator.Processing
{
    public class FeatureXMLInput : IInputXMLElement
    {
        private readonly FeatureInput _feature;

        public FeatureXMLInput(double value)
        {
            _feature = new FeatureInput(value);
        }

        public double Value => _feature.Value;

        public IEnumerable<string> ToXML(int level)
        {
            // FeatureInput.ToString formats the value with the invariant culture.
            yield return $"{string.Concat(Enumerable.Repeat("  ", level))}<feature>{_feature}</feature>";
        }
    }
}
