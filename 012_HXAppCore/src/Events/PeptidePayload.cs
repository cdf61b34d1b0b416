/*
 * Event payload holding a peptide fixed at construction, plus a run, protein state and labeling
 * that can be set afterwards.
 */
using HXApp.Core.Domain;
using ObriRia.Core.Domain;

namespace HXApp.Core.Events
{
   public class PeptidePayload
    {
        public PeptidePayload(Peptide peptide)
        {
            Peptide = peptide;
        }

        public Peptide Peptide { get; }
        public Run Run { get; set; }
        public ProteinState ProteinState { get; set; }
        public Labeling Labeling { get; set; }
    }
}
