/*
 * Code-behind for a tree view whose content and layout come from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Proteomics.Modules.Project.Controls
{
    public partial class SamplesTreeView : TreeView
    {
        public SamplesTreeView()
        {
            InitializeComponent();
        }
    }
}
