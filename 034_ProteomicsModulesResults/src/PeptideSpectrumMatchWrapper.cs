/*
 * Exposes one match's fields as read-only row properties; each value is read from the match on
 * every get, so nothing is cached.
 */
using SelvaTor.Core;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Results
{
    /// <summary>
    /// One row of the spectrum match list.
    /// </summary>
    public class PeptideSpectrumMatchWrapper : ViewModelBase
    {
        public PeptideSpectrumMatchWrapper(PeptideSpectrumMatch psm)
        {
            PSM = psm;
        }

        public PeptideSpectrumMatch PSM { get; }

        public bool IsDecoy => PSM.IsDecoy;

        public double LogScore => PSM.LogScore;

        public double PPM => PSM.PPM;

        public int FragmentHits => PSM.FragmentHits;

        public string Sequence => PSM.Peptide.Sequence;

        public int Start => PSM.Peptide.AminoAcidStart;

        public int Stop => PSM.Peptide.AminoAcidStop;

        /// <summary>
        /// The m/z at this match's charge, derived by the match from its peptide's mass.
        /// </summary>
        public double MonoIsotopicMass => PSM.MonoIsotopicMass;

        public int Charge => PSM.Charge;

        public double RetentionTime => PSM.RT;

        public int ScanNumber => PSM.Scan;

        public string ProteinName => PSM.Peptide.Protein?.Name;
    }
}
