/*
 * Mutable record of one peptide result with no behaviour: ids, SVM score, q, p and PEP values,
 * both masses and PSM ids. PSMIds stays null until assigned.
 */
using System.Collections.Generic;

namespace Percolator.Processing
{
    public class PeptideOutput
    {
        public string Id { get; set; }
        public string ProteinId { get; set; }
        public double SVMScore { get; set; }
        public double QValue { get; set; }
        public double PValue { get; set; }
        public double Pep { get; set; }
        public double ExperimentalMass { get; set; }
        public double CalculatedMass { get; set; }
        public List<string> PSMIds { get; set; }
    }
}
