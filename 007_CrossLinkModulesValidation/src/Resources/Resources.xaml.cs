using System.ComponentModel.Composition;
using System.Windows;

namespace CrossLink.Modules.Validation.Resources
{
    /// <summary>
    /// The cross-link colours the validation views read from the application resources (XL...Color
    /// and XL...ColorBrush), exported through MEF under the ApplicationResources contract.
    /// </summary>
    [Export("ApplicationResources", typeof(ResourceDictionary))]
    public partial class Resources : ResourceDictionary
    {
        public Resources()
        {
            InitializeComponent();
        }
    }
}
