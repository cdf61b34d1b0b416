/*
 * Hosts the manual validation view model as its data context. It switches between the fragment
 * plot and the plain spectrum plot whenever that model reports a change to the routine it used.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using HXApp.Processing;

namespace HXApp.Modules.Validation.Views
{
    /// <summary>
    /// Shows the selected run result of the selected peptide; results of the DIA routine also get
    /// the fragment plots.
    /// </summary>
    [Export]
    public partial class ManualValidationView : UserControl
    {
        [ImportingConstructor]
        public ManualValidationView(ManualValidationViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        public ManualValidationViewModel ViewModel => DataContext as ManualValidationViewModel;

        public override string ToString()
        {
            return "Manual Validation";
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed, so the choice is also
            // remade then.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ManualValidationViewModel.RoutineUsed))
            {
                // A missing view model or routine makes the comparison false, so the non-DIA plot
                // is shown. Until a matching change arrives, the visibility set in XAML holds.
                var isDIA = ViewModel?.RoutineUsed?.TypeId == PeptideHXDIARoutine.StaticTypeId;
                xicSpectrumFragmentView.Visibility = isDIA ? Visibility.Visible : Visibility.Collapsed;
                xicSpectrumView.Visibility = isDIA ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
