using System.Windows;

namespace Proteomics.Modules.Results.Views
{
    /// <summary>
    /// Asks for the peptide filter settings held by its view model; ShowDialog returns true on OK.
    /// </summary>
    public partial class FilterPeptidesDialog : Window
    {
        public FilterPeptidesDialog(FilterPeptidesDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this)
                Owner = Application.Current.MainWindow;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
