/*
 * WPF user control exported through MEF as one shared instance, exposing its data context as a
 * typed view model.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace CrossLink.Modules.Results.Views
{
    /// <summary>
    /// Interaction logic for CrossLinkResultsView.xaml
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.Shared)]
    public partial class CrossLinkResultsView : UserControl
    {
        [ImportingConstructor]
        public CrossLinkResultsView()
        {
            InitializeComponent();
        }

        public CrossLinkResultsViewModel ViewModel
        {
            // Yields null when the data context is unset or holds another type.
            get { return this.DataContext as CrossLinkResultsViewModel; }
            set { this.DataContext = value; }
        }

        public override string ToString()
        {
            // Anything formatting this view as a string shows this label instead of the type name.
            return "Cross Link Results";
        }
    }
}
