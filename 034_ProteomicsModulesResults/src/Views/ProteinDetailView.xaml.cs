/*
 * Code-behind for the protein detail view: it forwards clicks on sequence fragments to the view
 * model and saves the sequence viewer as an image file. Clicks are routed by the concrete fragment
 * type to the matching PeptideClicked overload, which publishes a selection event. While
 * DataContext is not a ProteinDetailViewModel, clicks do nothing.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Practices.Prism.Regions;
using Ookii.Dialogs.Wpf;
using Proteomics.Modules.Results.ViewModels;
using ObriRia.UI.Controls;
using ISequenceFragment = ObriRia.UI.Controls.ISequenceFragment;

namespace Proteomics.Modules.Results.Views
{
    [Export]
    public partial class ProteinDetailView
    {
        public ProteinDetailView()
        {
            InitializeComponent();
            sequenceViewer.SequenceFragmentClicked += OnSequenceFragmentClicked;
        }

        /// <summary>
        /// Null when DataContext is unset or holds another type.
        /// </summary>
        public ProteinDetailViewModel ViewModel => DataContext as ProteinDetailViewModel;

        public override string ToString() => "Protein Inspector";

        private void OnSaveImage(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaSaveFileDialog
            {
                DefaultExt = ".tif",
                Filter = "Tagged Image File Format (.tif)|*.tif|" +
                         "Bitmap Image File (.bmp)|*.bmp|" +
                         "Graphics Interchange Format (.gif)|*.gif|" +
                         "JPEG (.jpeg)|*.jpeg|" +
                         "Portable Network Graphics (.png)|*.png|" +
                         "Windows Media Photo (.wmp)|*.wmp"
            };

            var result = dialog.ShowDialog();

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog saves nothing.
            if (result == true)
            {
                var filename = dialog.FileName;
                var info = new FileInfo(filename);
                // The extension is lowercased without culture rules, so "Protein.PNG" gives
                // ".png". The viewer's rendered size is truncated to int, so a width of 412.6
                // becomes 412.
                var extension = info.Extension.ToLower(CultureInfo.InvariantCulture);

                sequenceViewer.SaveImage(filename, extension, (int)sequenceViewer.ActualWidth, (int)sequenceViewer.ActualHeight, 300);
            }
        }

        private void OnSequenceFragmentClicked(object sender, SequenceFragmentClickedEventArgs e)
        {
            // A fragment of any other type matches no case and is ignored.
            switch (e.Fragment)
            {
                case ProteinDetailViewModel.IdentificationSequenceFragment f:
                    ViewModel?.PeptideClicked(f.Identification);
                    break;
                case ProteinDetailViewModel.PSMSequenceFragment f:
                    ViewModel?.PeptideClicked(f.PSM);
                    break;
            }
        }
    }
}
