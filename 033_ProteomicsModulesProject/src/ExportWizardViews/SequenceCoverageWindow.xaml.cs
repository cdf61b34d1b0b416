/*
 * A window showing a protein's sequence coverage, owned by the application's main window. When it
 * closes, it tells its view model, if the DataContext is one, so the model drops its reference to
 * the window.
 */
using System.Windows;
using Proteomics.Modules.Project;
using ObriRia.Core.Domain;
using ObriRia.UI.Controls;

namespace Proteomics.Modules.Project.ExportWizardViews
{
    /// <summary>
    /// Interaction logic for SequenceCoverageWindow.xaml
    /// </summary>
    public partial class SequenceCoverageWindow : Window
    {
        public SequenceCoverageWindow()
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();
        }

        public ProteinCoverageResultViewModel ViewModel => DataContext as ProteinCoverageResultViewModel;

        protected override void OnClosed(System.EventArgs e)
        {
            ViewModel?.WindowClosed();
            base.OnClosed(e);
        }
    }
}
