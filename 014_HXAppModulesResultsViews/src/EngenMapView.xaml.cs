/*
 * A WPF view, created by MEF with its view model as the DataContext, that hosts the engenMap
 * element and exposes it through a read-only property. Pressing Enter in a bound text box commits
 * its text to the source at once. The save handler asks for a file path and writes the map as an
 * image whose format follows the chosen extension.
 */
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using HXApp.Core;
using ObriRia.UI.Controls;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// Interaction logic for EngenMapView.xaml
    /// </summary>
    [Export]
    public partial class EngenMapView : UserControl
    {
        #region Constructors

        /// <summary>
        /// MEF supplies the view model when it composes this exported view.
        /// </summary>
        [ImportingConstructor]
        public EngenMapView(EngenMapViewModel viewModel)
        {
            InitializeComponent();
            // Assigned after InitializeComponent so the XAML bindings resolve against the view
            // model.
            DataContext = viewModel;
        }

        #endregion

        #region Override Methods

        public override string ToString()
        {
            return "Peptide Map";
        }

        #endregion

        #region Public Propeties

        public EngenMap EngenMap
        {
            get { return engenMap; }
        }

        #endregion

        #region Private Routed Methods

        private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox target = (TextBox)sender;
                DependencyProperty prop = TextBox.TextProperty;

                BindingExpression binding = BindingOperations.GetBindingExpression(target, prop);
                // Null when the text box's Text is not bound, so Enter then does nothing.
                if (binding != null)
                {
                    binding.UpdateSource();
                }
            }
        }

        private void OnSaveImage(object sender, RoutedEventArgs e)
        {
            VistaSaveFileDialog dialog = new VistaSaveFileDialog
            {
                DefaultExt = ".tif",
                Filter = "Tagged Image File Format (.tif)|*.tif|Bitmap Image File (.bmp)|*.bmp|Graphics Interchange Format (.gif)|*.gif|JPEG (.jpeg)|*.jpeg|Portable Network Graphics (.png)|*.png|Windows Media Photo (.wmp)|*.wmp"
            };

            bool? result = dialog.ShowDialog();

            // ShowDialog returns a nullable result, and only true means the user confirmed a path;
            // cancel or close saves nothing.
            if (result == true)
            {
                var filePath = dialog.FileName;
                // Lowercased with the invariant culture, so "Map.PNG" yields ".png" whatever the
                // user's locale.
                var extension = new FileInfo(filePath).Extension.ToLower(CultureInfo.InvariantCulture);
                // Uses the element's current rendered size, truncated to whole pixels, so a width
                // of 640.7 becomes 640.
                engenMap.SaveImage(filePath, extension, (int)engenMap.ActualWidth, (int)engenMap.ActualHeight, 300);
            }
        }

        #endregion
    }
}
