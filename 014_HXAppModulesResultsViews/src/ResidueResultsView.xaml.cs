/*
 * MEF builds this control with its view model, which becomes the DataContext; ToString returns a
 * fixed label instead of the type name.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public partial class ResidueResultsView : UserControl
    {
        [ImportingConstructor]
        public ResidueResultsView(ResidueResultsViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }

        public override string ToString()
        {
            return "Residue Results";
        }
    }
}
