using System.Windows.Controls;

namespace OpenDIA.Modules.Project.Controls
{
    /// <summary>
    /// Interaction logic for SamplesTreeView.xaml
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The System.Windows.Controls.UserControl base class implements IDisposable to remove event handlers.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public partial class SamplesTreeView : TreeView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenDIA.Modules.Project.Controls.SamplesTreeView"/> class.
        /// </summary>
        public SamplesTreeView()
        {
            // Loads SamplesTreeView.xaml, which names this tree projectTree for other views to
            // bind to; without this call the markup and that name are never applied.
            this.InitializeComponent();
        }
    }
}
