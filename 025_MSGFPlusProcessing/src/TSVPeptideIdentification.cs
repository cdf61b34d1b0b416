/*
 * Maps the column headers of a tab-separated identification file, such as "#SpecFile" and
 * "PrecursorError(ppm)", onto the properties of TSVPeptideIdentification through a CsvHelper
 * ClassMap.
 */
using CsvHelper.Configuration;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// Internal, so only code in this assembly can register it with a CsvHelper reader; unmapped
    /// properties would otherwise fall back to matching by property name.
    /// </summary>
    internal sealed class TSVPeptideIdentificationClassMap : ClassMap<TSVPeptideIdentification>
    {
        public TSVPeptideIdentificationClassMap()
        {
            // The header must include the leading "#" to match.
            Map(m => m.SpecFile).Name("#SpecFile");
            Map(m => m.SpecID).Name("SpecID");
            Map(m => m.ScanNumber).Name("ScanNum");
            Map(m => m.FragmentationMethod).Name("FragMethod");
            Map(m => m.PrecursorMZ).Name("Precursor");
            Map(m => m.IsotopeError).Name("IsotopeError");
            // Read from the file as given, while PeptideSpectrumMatch computes this value from its
            // own fields.
            Map(m => m.PrecrusorErrorPPM).Name("PrecursorError(ppm)");
            Map(m => m.PeptideCharge).Name("Charge");
            Map(m => m.PeptideSequence).Name("Peptide");
            Map(m => m.ProteinName).Name("Protein");
            Map(m => m.DeNovoScore).Name("DeNovoScore");
            Map(m => m.MSGFScore).Name("MSGFScore");
            Map(m => m.SpecEValue).Name("SpecEValue");
            Map(m => m.EValue).Name("EValue");
            Map(m => m.QValue).Name("QValue");
            Map(m => m.PepQValue).Name("PepQValue");
        }
    }

    /// <summary>
    /// Column header strings appear only in the map above. Renaming a property is followed by the
    /// lambda expressions, but a header change in the file needs the Name call updated.
    /// </summary>
    public class TSVPeptideIdentification
    {
        public string SpecFile { get; set; }
        public string SpecID { get; set; }
        public int ScanNumber { get; set; }
        public string FragmentationMethod { get; set; }
        public double PrecursorMZ { get; set; }
        public int IsotopeError { get; set; }
        public double PrecrusorErrorPPM { get; set; }
        public int PeptideCharge { get; set; }
        public string PeptideSequence { get; set; }
        public string ProteinName { get; set; }
        public double DeNovoScore { get; set; }
        public double MSGFScore { get; set; }
        public double SpecEValue { get; set; }
        public double EValue { get; set; }
        public double QValue { get; set; }
        public double PepQValue { get; set; }
    }
}
