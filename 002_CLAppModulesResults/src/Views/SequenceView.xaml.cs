/*
 * Code-behind for a shared, single-instance MEF-exported view that shows a peptide sequence viewer
 * control. It forwards fragment clicks to its SequenceViewModel, which is whatever sits in
 * DataContext. It also lets the user save the viewer's current rendering as an image file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using ObriRia.UI.Controls;

namespace CLApp.Modules.Results.Views
{
    /// <summary>
    /// Interaction logic for SequenceView.xaml
    /// </summary>
    [System.ComponentModel.Composition.Export]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public partial class SequenceView : UserControl
    {
        public SequenceView()
        {
            InitializeComponent();

            sequenceViewer.SequenceFragmentClicked += OnSequenceFragmentClicked;
        }


        /// <summary>
        /// Returns null when DataContext holds anything other than a SequenceViewModel.
        /// </summary>
        public SequenceViewModel ViewModel
        {
            get { return DataContext as SequenceViewModel; }
            set { DataContext = value; }
        }

        public override string ToString()
        {
            return "Peptide Sequence Viewer";
        }

        private void OnSaveImage(object sender, RoutedEventArgs e)
        {
            VistaSaveFileDialog dlg = new VistaSaveFileDialog();
            dlg.DefaultExt = ".tif";
            dlg.Filter =
                    "Tagged Image File Format (.tif)|*.tif|Bitmap Image File (.bmp)|*.bmp|Graphics Interchange Format (.gif)|*.gif|JPEG (.jpeg)|*.jpeg|Portable Network Graphics (.png)|*.png|Windows Media Photo (.wmp)|*.wmp";
            bool? result = dlg.ShowDialog();
            if ( result == true )
            {
                string filename = dlg.FileName;
                // The extension is taken from the chosen name and lower-cased, so "Plot.PNG" gives
                // ".png". The image size is the viewer's current on-screen size truncated to whole
                // numbers.
                string extension = new FileInfo( filename ).Extension.ToLower( CultureInfo.InvariantCulture );
                sequenceViewer.SaveImage( filename, extension, (int) sequenceViewer.ActualWidth,
                                          (int) sequenceViewer.ActualHeight, 300 );
            }
        }

        private void OnSequenceFragmentClicked( object sender, SequenceFragmentClickedEventArgs e )
        {
            // A fragment that isn't a SequenceFragment passes null to PeptideClicked.
            ViewModel.PeptideClicked( (e.Fragment as SequenceFragment)?.Peptide );
        }
    }
}
