/*
 * A WPF user control that MEF exports and builds with its view model injected; the view model
 * becomes the data context for the XAML bindings, and a fixed label names the view.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace OpenDIA.Modules.Results.Views {
    /// <summary>
    /// Interaction logic for ScoredTransitionResultsView.xaml
    /// </summary>
    [Export]
    public partial class ScoredTransitionResultsView : UserControl {
        [ImportingConstructor]
        public ScoredTransitionResultsView(ScoredTransitionResultsViewModel viewModel) {
            InitializeComponent();
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Reads back the data context, so it yields null if that context is later replaced with
        /// another type.
        /// </summary>
        public ScoredTransitionResultsViewModel ViewModel {
            get { return this.DataContext as ScoredTransitionResultsViewModel; }
        }

        public override string ToString() {
            return "Scored Transition Results";
        }

    }
}
