using ObriRia.Core.Domain;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// A transition-list row built from a picked transition (or taken from a reference file),
    /// marked as an RT reference or not.
    /// </summary>
    public class TransitionGroupRecord : TransitionGroup
    {
        public TransitionGroupRecord(TransitionGroupMatch tgm)
        {
            var pid = tgm.PeptideIdentification;
            PrecursorMz = pid.MonoIsotopicMass;
            ProductMz = tgm.Fragment.MonoIsotopicMass;
            LibraryIntensity = tgm.RelativeIntensity;
            // Unnormalised identifications fall back to their observed RT.
            IndexedRT = pid.IsIndexedRTSet ? pid.IndexedRT : pid.RT;
            ProteinId = pid.Peptide.Protein?.Name;
            PeptideSequence = pid.Peptide.Sequence;
            ModifiedPeptideSequence = pid.Peptide.ModifiedSequence;
            PrecursorCharge = pid.Charge;
            ProductCharge = tgm.Charge;
            FragmentType = tgm.Fragment.Type.ToString();
            FragmentSeriesNumber = tgm.Fragment.Number;
            TransitionGroupId = $"{ModifiedPeptideSequence}_{PrecursorCharge}";
            TransitionId = $"{TransitionGroupId}_{FragmentType}{FragmentSeriesNumber}_{ProductCharge}";
            Decoy = pid.Peptide.IsDecoy;
            IsRTReference = pid.IsRTReference;
        }

        public TransitionGroupRecord(TransitionGroup tg, bool isRTReference)
        {
            PrecursorMz = tg.PrecursorMz;
            ProductMz = tg.ProductMz;
            LibraryIntensity = tg.LibraryIntensity;
            IndexedRT = tg.IndexedRT;
            ProteinId = tg.ProteinId;
            PeptideSequence = tg.PeptideSequence;
            ModifiedPeptideSequence = tg.ModifiedPeptideSequence;
            PrecursorCharge = tg.PrecursorCharge;
            ProductCharge = tg.ProductCharge;
            FragmentType = tg.FragmentType;
            FragmentSeriesNumber = tg.FragmentSeriesNumber;
            TransitionGroupId = tg.TransitionGroupId ?? $"{ModifiedPeptideSequence}_{PrecursorCharge}";
            TransitionId = tg.TransitionId ?? $"{TransitionGroupId}_{FragmentType}{FragmentSeriesNumber}_{ProductCharge}";
            Decoy = tg.Decoy;
            IsRTReference = isRTReference;
        }

        /// <summary>
        /// One key per precursor and product ion, so the same transition from several
        /// identifications is written once.
        /// </summary>
        public string PrimaryKey => TransitionId;

        public bool IsRTReference { get; }
    }
}
