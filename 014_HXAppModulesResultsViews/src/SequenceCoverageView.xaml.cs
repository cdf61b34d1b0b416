/*
 * Code-behind for the sequence coverage view: it receives its view model through MEF, makes it the
 * DataContext and forwards clicks on the viewer's fragments to the view model as peptide clicks.
 * It also saves the viewer as an image file, pushes a TextBox's text to its binding source when
 * Return is pressed, and clears the peptide selection on Escape. ToString supplies the viewer's
 * display name.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using ObriRia.Core.Domain;
using ObriRia.UI.Controls;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// UserControl displaying the sequence coverage.
    /// </summary>
    [Export]
    public partial class SequenceCoverageView
    {
        /// <summary>
        /// Creates the SequenceCoverageView.
        /// </summary>
        /// <param name="viewModel">the SequenceCoverageViewModel to use</param>
        [ImportingConstructor]
        public SequenceCoverageView(SequenceCoverageViewModel viewModel)
        {
            InitializeComponent();

            // ViewModel reads back through DataContext, so it yields null if DataContext is later
            // replaced by another type.
            DataContext = viewModel;

            // Subscribing after InitializeComponent is needed because sequenceViewer is created by
            // the XAML loading.
            sequenceViewer.SequenceFragmentClicked += OnSequenceFragmentClicked;
        }

        /// <summary>
        /// Gets the SequenceCoverageViewModel.
        /// </summary>
        public SequenceCoverageViewModel ViewModel => DataContext as SequenceCoverageViewModel;

        /// <summary>
        /// Provides the viewer name.
        /// </summary>
        /// <returns>the viewer name</returns>
        public override string ToString()
        {
            return "Sequence Coverage";
        }

        /// <summary>
        /// Gets the SequenceViewer control.
        /// </summary>
        public SequenceViewer SequenceViewer => sequenceViewer;

        private void OnSaveImage(object sender, RoutedEventArgs e)
        {
            var dlg = new VistaSaveFileDialog()
            {
                DefaultExt = ".tif",
                Filter = "Tagged Image File Format (.tif)|*.tif|" +
                         "Bitmap Image File (.bmp)|*.bmp|" +
                         "Graphics Interchange Format (.gif)|*.gif|" +
                         "JPEG (.jpeg)|*.jpeg|" +
                         "Portable Network Graphics (.png)|*.png|" +
                         "Windows Media Photo (.wmp)|*.wmp"
            };
            
            if (dlg.ShowDialog() == true)
            {
                var filename = dlg.FileName;
                // The extension keeps its leading dot and is lower-cased with the invariant
                // culture, so "Plot.PNG" gives ".png", which is passed to SaveImage.
                var extension = new System.IO.FileInfo(filename).Extension
                    .ToLower(System.Globalization.CultureInfo.InvariantCulture);

                var selectedPeptide = ViewModel.SelectedPeptide;
                // The selection is cleared for the save and restored afterwards, so the image is
                // taken with no peptide selected and the user's selection survives.
                ViewModel.SelectedPeptide = null;
                // The image uses the viewer's current on-screen size, truncated to whole pixels,
                // with 300 as the last argument.
                sequenceViewer.SaveImage(filename, extension,
                    (int)sequenceViewer.ActualWidth, (int)sequenceViewer.ActualHeight, 300);
                ViewModel.SelectedPeptide = selectedPeptide;
            }
        }

        private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var textBox = (TextBox)sender;
                var property = System.Windows.Controls.TextBox.TextProperty;
                // A TextBox with no binding on Text returns null here, and the null-conditional
                // then skips the update.
                textBox.GetBindingExpression(property)?.UpdateSource();
            }
        }

        private void OnSequenceFragmentClicked(object sender, SequenceFragmentClickedEventArgs e)
        {
            // A fragment that is not a SequenceFragment passes null to PeptideClicked.
            ViewModel.PeptideClicked((e.Fragment as SequenceFragment)?.Peptide);
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // The null-conditional covers a DataContext that is not a
                // SequenceCoverageViewModel.
                ViewModel?.ClearPeptideSelection();
            }
        }
    }
}
