using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace CLApp.Modules.Validation.PropertyGridEditors
{
    /// <summary>
    /// Interaction logic for ExportPSMInfoActionEditor.xaml
    /// </summary>
    public partial class ExportPSMInfoActionEditor : UserControl, ITypeEditor
    {

        public ExportPSMInfoActionEditor()
        {
            InitializeComponent();
        }

        public System.Windows.FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            // Returns this control as the editor, its button bound to the item's command (Value).
            DataContext = propertyItem;
            return this;
        }
    }
}
