/*
 * Mutable record of one protein result with no behaviour; PeptideSequences stays null until
 * assigned.
 */
using System.Collections.Generic;

namespace Percolator.Processing
{
    public class ProteinOutput
    {
        public string Id { get; set; }
        public string GroupId { get; set; }
        public double Pep { get; set; }
        public double QValue { get; set; }
        public List<string> PeptideSequences { get; set; }
    }
}
