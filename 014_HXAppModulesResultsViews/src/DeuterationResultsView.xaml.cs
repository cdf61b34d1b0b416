/*
 * Hosts the deuteration results table and gets its view model from MEF. The view model becomes the
 * data context before the XAML loads, and ToString gives the panel's title.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public partial class DeuterationResultsView : UserControl
    {
        [ImportingConstructor]
        public DeuterationResultsView(DeuterationResultsViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }

        public override string ToString()
        {
            return "Deuteration Results";
        }
    }
}
