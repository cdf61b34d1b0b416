/*
 * Holds the PyMOL export settings edited in the dialog, a colour and a FASTA start residue number,
 * defaulting to white and 1, and notifies bindings on each change.
 */
using SelvaTor.Core;
using ObriRia.Core.Domain;
using System.Windows.Media;

namespace HXApp.Modules.Results.Views
{
    public class PymolExportDialogViewModel : ViewModelBase
    {
        Color _color = Colors.White;
        public Color Color
        {
            get => _color;
            set
            {
                _color = value;
                NotifyPropertyChanged(() => Color);
            }
        }

        int _fastaStartResidue = 1;
        public int FASTAStartResidue
        {
            get => _fastaStartResidue;
            set
            {
                _fastaStartResidue = value;
                NotifyPropertyChanged(() => FASTAStartResidue);
            }
        }
    }
}
