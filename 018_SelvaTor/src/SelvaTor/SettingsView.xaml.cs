using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using SelvaTor.Core.Settings;

namespace SelvaTor
{
    /// <summary>
    /// Lists the settings pages every part exports as <see cref="ISettings"/> and edits the chosen
    /// one; Save has every page write its values.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class SettingsView : Window
    {
        private readonly IList<ISettings> _settings;

        [ImportingConstructor]
        public SettingsView([ImportMany] IEnumerable<ISettings> settings)
        {
            _settings = settings.OrderBy(s => s.Category).ToList();
            InitializeComponent();
            settingsList.ItemsSource = _settings;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            foreach (var settings in _settings)
            {
                settings.OnSaveEvent();
            }

            Close();
        }
    }
}
