using System.Windows;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// Edits the browsable properties of a settings object in a property grid. Edits go straight
    /// into the object; the caller persists them.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(object settings)
        {
            InitializeComponent();
            DataContext = settings;
            propertyGrid.SelectedObject = settings;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
