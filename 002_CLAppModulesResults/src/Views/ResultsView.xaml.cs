using System.Windows.Controls;

namespace CLApp.Modules.Results.Views
{
    /// <summary>
    /// Interaction logic for ResultsView.xaml: the grid of the peptide results of a Result.
    /// </summary>
    [System.ComponentModel.Composition.Export]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public partial class ResultsView : UserControl
    {
        public ResultsView()
        {
            InitializeComponent();
        }

        public ResultsViewModel ViewModel
        {
            get { return DataContext as ResultsViewModel; }
            set { DataContext = value; }
        }

        public override string ToString()
        {
            return "Peptide Results";
        }
    }
}
