/*
 * Modal window for PyMOL export settings, owned by the main window and bound to the given view
 * model; its button confirms by setting DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// Interaction logic for PymolExportDialog.xaml
    /// </summary>
    public partial class PymolExportDialog : Window
    {
        public PymolExportDialog(PymolExportDialogViewModel viewModel)
        {
            Owner = Application.Current.MainWindow;
            DataContext = viewModel;
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
