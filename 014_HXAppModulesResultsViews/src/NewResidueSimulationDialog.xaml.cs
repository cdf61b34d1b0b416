/*
 * Code-behind for a dialog window that binds to a given view model and closes with a true dialog
 * result when its button is clicked.
 */
namespace HXApp.Modules.Results.Views
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for NewResidueSimulationDialog.xaml
    /// </summary>
    public partial class NewResidueSimulationDialog : Window
    {
        public NewResidueSimulationDialog(NewResidueSimulationDialogViewModel viewModel)
        {
            // Set before InitializeComponent so bindings resolve against the view model as the
            // XAML loads.
            DataContext = viewModel;
            InitializeComponent();
            
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A true DialogResult is what ShowDialog returns to the caller.
            this.DialogResult = true;
            this.Close();
        }
    }
}
