using System;
using System.Windows;
using HXApp.Modules.Project.ExportWizardViews.ExportData;

namespace HXApp.Modules.Project
{
    /// <summary>
    /// The choices of an export (result, target and control state, folder) and its start.
    /// </summary>
    public partial class ExportView : Window
    {
        public ExportView(ExportDataViewModel export)
        {
            DataContext = export;
            InitializeComponent();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var export = (ExportDataViewModel)DataContext;
            try
            {
                // A result listed but not open is read first.
                if (export.Container.SelectedResult?.IsOpen == false)
                {
                    export.Container.SelectedResult.Open();
                }

                export.DoExport();
                MessageBox.Show(this, "Exported to " + export.Container.ExportLocation, export.Name);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, export.Name);
            }
        }
    }
}
