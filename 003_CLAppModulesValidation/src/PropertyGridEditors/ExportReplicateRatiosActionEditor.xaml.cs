using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace CLApp.Modules.Validation.PropertyGridEditors
{
    /// <summary>
    /// Interaction logic for ExportReplicateRatiosActionEditor.xaml
    /// </summary>
    public partial class ExportReplicateRatiosActionEditor : UserControl, ITypeEditor
    {

        public ExportReplicateRatiosActionEditor()
        {
            InitializeComponent();
        }

        public System.Windows.FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            // The control itself is the editor, its button bound to the item's command (Value).
            DataContext = propertyItem;
            return this;
        }
    }
}
