/*
 * A window that binds to the view model it is given and forwards its button, tree and combo box
 * events to that view model. Processing sets StartProcessing to true before closing, and
 * cancelling closes without touching it, so the caller can read the flag afterwards to tell the
 * two apart.
 */
using SelvaTor.Core;
using System.Windows;
using System.Windows.Controls;

namespace SelvaTor.Processing.Views {
    /// <summary>
    /// Interaction logic for ProcessingDialogView.xaml
    /// </summary>
    public partial class ProcessingDialogView : Window {
        private readonly ProcessingDialogViewModel _viewModel;

        public ProcessingDialogView(ProcessingDialogViewModel viewModel) {
            _viewModel = viewModel;
            DataContext = viewModel;
            // Owning the window by the main window keeps it above that window and closes it along
            // with it.
            Owner = Application.Current.MainWindow;
            InitializeComponent();
        }

        public bool StartProcessing { get; set; }

        public void ResetProcessingProperties() {
            _viewModel.ResetProcessingProperties();
        }

        private void OnProcess(object sender, RoutedEventArgs e) {
            StartProcessing = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) {
            Close();
        }

        private void OnSaveParametersToFile(object sender, RoutedEventArgs e) {
            _viewModel.SaveParametersToFile();
        }

        private void OnLoadParametersFromFile(object sender, RoutedEventArgs e) {
            _viewModel.LoadParametersFromFile();
        }

        private void OnTreeViewSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            // A null or non-ITreeViewItem selection is ignored, so the view model keeps its
            // previous SelectedTreeItem.
            if (e.NewValue != e.OldValue && e.NewValue is ITreeViewItem item) {
                _viewModel.SelectedTreeItem = item;
            }
        }

        private void ComboBox_Selected(object sender, RoutedEventArgs e) {
            // A new combo box choice can change whether processing is allowed, so the view model
            // recomputes it.
            _viewModel.UpdateCanProcess();
        }

        private void OnSaveParameterTemplate(object sender, RoutedEventArgs e) {
            _viewModel.SaveParametersToTemplate();
        }
    }
}
