using System.Windows;
using System.Windows.Shapes;

namespace ObriRia.UI.Controls.Themes {
    /// <summary>
    /// Project Line: Generic.xaml
    /// </summary>
    public partial class Generic : ResourceDictionary
    {
        /// <summary>
        /// This empty constructor is the only code behind the resource dictionary.
        /// </summary>
        public Generic()
        {
        }
    }
}
