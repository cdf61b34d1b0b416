/*
 * A WPF user control exported through MEF as a shared part, so a container hands out one instance,
 * whose view model is kept in and read back from its DataContext.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace CLApp.Modules.Validation.Views {
    [Export]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public partial class ManualValidationView : UserControl {
        [ImportingConstructorAttribute]
        public ManualValidationView() {
            InitializeComponent();
        }

        public ManualValidationViewModel ViewModel {
            // Yields null when DataContext is unset or holds a different type.
            get { return DataContext as ManualValidationViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Returns a fixed label instead of the type name.
        /// </summary>
        public override string ToString() {
            return "Manual Validation";
        }
    }
}
