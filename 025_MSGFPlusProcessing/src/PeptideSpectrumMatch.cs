/*
 * Holds one peptide-to-spectrum match with its scores and features. It derives the precursor mass
 * error in ppm after removing the isotope shift, and pairs each recorded modification with the
 * first expected modification rule whose site holds the residue at that position and whose mass is
 * within 0.1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace MSGFPlus.Processing
{
    public class PeptideSpectrumMatch
    {
        public Guid Guid { get; set; }

        public bool IsDecoy { get; set; }

        public string SpecFile { get; set; }

        public string SpecID { get; set; }

        public int ScanNumber { get; set; }

        public double RT { get; set; }

        public string RTUnit { get; set; }

        public double ExperimentalPrecursorMZ { get; set; }

        public double CalculatedPrecursorMZ { get; set; }

        public double PrecrusorErrorPPM
        {
            get
            {
                // Subtracts IsotopeError × 1.00335 / charge from the experimental m/z, so
                // PeptideCharge must be nonzero. Example: experimental 500.5067, calculated 500.0,
                // isotope error 1, charge 2 gives a shift of 0.501675 and an error of 0.005025 /
                // 500 × 1e6 ≈ 10.05 ppm.
                return 1e6*(ExperimentalPrecursorMZ - (1.00335*IsotopeError/PeptideCharge) - CalculatedPrecursorMZ)/CalculatedPrecursorMZ;
            }
        }

        public int IsotopeError { get; set; }

        public int PeptideCharge { get; set; }

        /// <summary>
        /// PTM of the peptide in the dataset; postTransModification
        /// </summary>
        public string PeptideSequenceWithMods { get; set; }

        /// <summary>
        /// Peptide sequence without PTM info; without flanking amino acids; bareSequence
        /// </summary>
        public string PeptideSequence { get; set; }

        /// <summary>
        /// These hold the residues just before and just after the peptide, kept apart from
        /// PeptideSequence.
        /// </summary>
        public char FlankNAminoAcid { get; set; }

        public char FlankCAminoAcid { get; set; }

        /// <summary>
        /// Item1 - zero based index; Item2 - mass
        /// </summary>
        public List<Tuple<int, double>> Modifications { get; set; }

        public string ProteinName { get; set; }

        public double DeNovoScore { get; set; }

        public double MSGFScore { get; set; }

        public double SpecEValue { get; set; }

        public double EValue { get; set; }

        public double QValue { get; set; }

        public double PepQValue { get; set; }

        public string FragmentationMethod { get; set; }

        public double ExplainedIonCurrentRatio { get; set; }

        public double NTermIonCurrentRatio { get; set; }

        public double CTermIonCurrentRatio { get; set; }

        public double MS2IonCurrent { get; set; }

        public int NumMatchedMainIons { get; set; }

        public double MeanErrorAll { get; set; }

        public double StdevErrorAll { get; set; }

        public double MeanErrorTop7 { get; set; }

        public double StdevErrorTop7 { get; set; }

        public double MeanRelErrorAll { get; set; }

        public double StdevRelErrorAll { get; set; }

        public double MeanRelErrorTop7 { get; set; }

        public double StdevRelErrorTop7 { get; set; }

        /// <summary>
        /// Integer values match the Zero based index in the Modifications list
        /// </summary>
        public IEnumerable<Tuple<int, AminoAcidModificationRule>> GetMatchingAminoAcidModificationIndexes(IEnumerable<AminoAcidModificationRule> expectedMods)
        {
            if (Modifications == null)
            {
                yield break;
            }

            var expectedModList = expectedMods.ToList();

            foreach (var m in Modifications)
            {
                AminoAcidModificationRule match = null;

                // The index is taken into PeptideSequence, so an index at or past its length
                // throws.
                var aa = PeptideSequence[m.Item1];

                // Rules are tried in the given order and the first match wins. A modification with
                // no matching rule is left out, so the output can have fewer items than
                // Modifications.
                foreach (var e in expectedModList)
                {
                    // Recomputed for each pair of modification and rule.
                    var mass = PeptideUtility.GetMonoIsotopicMassFromMolecularFormula(e.Composition);

                    if (e.Sites.Contains(aa) || e.NTerminalSites.Contains(aa) || e.CTerminalSites.Contains(aa))
                    {
                        // Inclusive ±0.1 window. Example: a mass of 79.9 falls in the window of a
                        // rule whose formula mass is 79.95, because 79.85 ≤ 79.9 ≤ 80.05.
                        if (m.Item2 >= mass - 0.1 && m.Item2 <= mass + 0.1)
                        {
                            match = e;
                            break;
                        }
                    }
                }

                if (match != null)
                {
                    yield return new Tuple<int, AminoAcidModificationRule>(m.Item1, match);
                }
            }
        }
    }
}
