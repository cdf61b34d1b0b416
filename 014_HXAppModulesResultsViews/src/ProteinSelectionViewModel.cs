/*
 * Wraps one entry of the simulation dialog's protein chooser: either an experiment protein or,
 * when built without one, a FASTA placeholder filled in later. Name shows the protein's name,
 * prefixed for FASTA, or a prompt while empty.
 */
using SelvaTor.Core;
using ObriRia.Core.Domain;

namespace HXApp.Modules.Results.Views
{
    public class ProteinSelectionViewModel : ViewModelBase
    {
        public bool IsFASTA { get; }

        Protein _protein;
        public Protein Protein
        {
            get => _protein;
            set
            {
                _protein = value;
                NotifyPropertyChanged(() => Name);
            }
        }

        public string Name
        {
            get
            {
                if (IsFASTA)
                {
                    if (Protein != null)
                    {
                        return $"(FASTA) {Protein.Name}";
                    }
                    else
                    {
                        return "<Select FASTA file...>";
                    }
                }
                else
                {
                    return Protein.Name;
                }                
            }
        }

        public ProteinSelectionViewModel() : this(null)
        {
        }

        public ProteinSelectionViewModel(Protein protein)
        {
            Protein = protein;
            // Fixed at construction, so a placeholder stays marked as FASTA after its protein is
            // loaded.
            IsFASTA = Protein == null;
        }
    }
}
