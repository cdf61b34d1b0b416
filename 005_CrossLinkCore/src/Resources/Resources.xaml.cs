/*
 * Exports this resource dictionary through MEF under the contract name ApplicationResources and
 * loads its XAML content on construction.
 */
using System.ComponentModel.Composition;
using System.Windows;

namespace CrossLink.Core.Resources
{
    [Export("ApplicationResources", typeof(ResourceDictionary))]
    public partial class Resources : ResourceDictionary
    {
        public Resources()
        {
            InitializeComponent();
        }
    }
}
