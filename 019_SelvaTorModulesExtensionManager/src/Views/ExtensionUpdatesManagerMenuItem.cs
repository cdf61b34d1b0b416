/*
 * Finds each component whose newest installed version is above its current one, or which has none
 * chosen yet, and lists them for confirmation. It then switches each one to that version through
 * ComponentManager, launches a new instance of the application and shuts this one down.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelvaTor.Core;

namespace SelvaTor.Modules.ExtensionManager.Views
{
    /// <summary>
    /// Tools menu entry that switches every component to the newest of its installed versions,
    /// then restarts the application as the extension manager does.
    /// </summary>
    [Export]
    public class ExtensionUpdatesManagerMenuItem : MenuItem
    {
        public ExtensionUpdatesManagerMenuItem()
        {
            Header = "Extension Updates...";
            Click += OnClick;
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // Components with no installed versions are skipped. With versions 1.0 and 1.2 and
            // current 1.0, the component is listed for 1.2; with no current version, it is listed
            // as well.
            var updates = ComponentManager.GetComponents()
                .Where(c => c.Versions.Count > 0 && (c.CurrentVersion == null || c.Versions.Max() > c.CurrentVersion))
                .ToList();
            if (updates.Count == 0)
            {
                MessageBox.Show("All components are at their newest installed version.", "Extension Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var list = string.Join("\n", updates.Select(c => $"{c.Name}: {c.CurrentVersion} -> {c.Versions.Max()}"));
            if (MessageBox.Show($"Update these components and restart?\n\n{list}", "Extension Updates", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            foreach (var component in updates)
            {
                component.CurrentVersion = component.Versions.Max();
                ComponentManager.ApplyChangesToComponent(component);
            }

            // The new process is started from the resource assembly's location before Shutdown is
            // called.
            System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
            Application.Current.Shutdown();
        }
    }
}
