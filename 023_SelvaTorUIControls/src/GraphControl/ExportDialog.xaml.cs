using System.Windows;
using MassSpecGraph;
using Microsoft.Win32;

namespace SelvaTor.UI.Controls.GraphControl
{
    /// <summary>
    /// Asks for the export settings, then for the file; the file type chosen sets the image format.
    /// </summary>
    public partial class ExportDialog : Window
    {
        private readonly ExportDialogViewModel _viewModel;

        public ExportDialog(ExportDialogViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // The filters are in the order of ImageFileFormat, so FilterIndex - 1 is the format.
            var dialog = new SaveFileDialog
            {
                DefaultExt = ".tif",
                Filter = "Tagged Image File Format (.tif)|*.tif|Portable Network Graphics (.png)|*.png|JPEG (.jpeg)|*.jpeg|Graphics Interchange Format (.gif)|*.gif|Bitmap Image File (.bmp)|*.bmp|Windows Media Photo (.wmp)|*.wmp"
            };

            if (dialog.ShowDialog(this) == true)
            {
                _viewModel.Export(dialog.FileName, (ImageFileFormat)(dialog.FilterIndex - 1));
                Close();
            }
        }
    }
}
