/*
 * Mutable record of one peptide-spectrum match result with no behaviour: id, protein ids, score
 * and statistics, both masses, sequence and both flanks. ProteinIds stays null until assigned.
 */
using System.Collections.Generic;

namespace Percolator.Processing
{
    public class PeptideSpectrumMatchOutput
    {
        public string Id { get; set; }
        public List<string> ProteinIds { get; set; }
        public double SVMScore { get; set; }
        public double QValue { get; set; }
        public double PValue { get; set; }
        public double Pep { get; set; }
        public double ExperimentalMass { get; set; }
        public double CalculatedMass { get; set; }
        public string Sequence { get; set; }
        public string FlankN { get; set; }
        public string FlankC { get; set; }
    }
}
