/*
 * Code-behind for the result-selection wizard page. It is exported for composition as a non-shared
 * part, so each request gets a new instance.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace Proteomics.Modules.Project.ExportWizardViews
{
    /// <summary>
    /// Interaction logic for SelectResultsView.xaml
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class SelectResultsView : UserControl
    {
        public SelectResultsView()
        {
            InitializeComponent();
        }
    }
}
