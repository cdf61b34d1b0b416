/*
 * A MEF-exported user control, with one instance shared across imports, that shows feature results
 * and exposes its data context as a typed view model.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace Proteomics.Modules.Results.Views
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class FeatureResultsView : UserControl
    {
        [ImportingConstructor]
        public FeatureResultsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns null when DataContext is unset or holds another type.
        /// </summary>
        public FeatureResultsViewModel ViewModel => DataContext as FeatureResultsViewModel;

        public override string ToString() => "MS1 Features";
    }
}
