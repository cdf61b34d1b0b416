/*
 * Mutable record of run information with no behaviour: two command-line strings, pi0 counts for
 * PSMs and peptides, Alpha, Beta, Gamma and the three q-level counts.
 */
namespace Percolator.Processing
{
    public class ProcessInfoOutput
    {
        public string CommandLine { get; set; }
        public string OtherCommandLine { get; set; }
        public int Pi0PSMS { get; set; }
        public int Pi0Peptides { get; set; }
        public double Alpha { get; set; }
        public double Beta { get; set; }
        public double Gamma { get; set; }
        public int PSMSQLevel { get; set; }
        public int PeptidesQLevel { get; set; }
        public int ProteinsQLevel { get; set; }
    }  
}
