/*
 * One data row of the TSV input. Features must match FeatureDescriptions in count and order, and
 * ProteinIds become trailing tab-separated columns.
 */
using System.Collections.Generic;

namespace Percolator.Processing
{
    public class PeptideSpectrumMatchTSVInput
    {
        public string SpecId { get; set; }
        public int Label { get; set; }
        public int ScanNumber { get; set; }
        public double ExpMass { get; set; }
        public double CalcMass { get; set; }
        public List<FeatureInput> Features { get; set; }
        public string PeptideSequence { get; set; }
        public List<string> ProteinIds { get; set; }
    }
}
