/*
 * Adds two menu items to the Tools region of the shell and exposes this module's settings to the
 * shared settings UI. Prism calls Initialize when it loads the module. The region manager creates
 * the two menu-item views once the Tools region is shown. The separately exported settings object
 * reads and writes the project's generated Settings.Default, and writes it to disk only when
 * OnSaveEvent is raised.
 */
using Microsoft.Practices.Prism.Regions;
using SelvaTor.Core;
using SelvaTor.Core.Settings;
using SelvaTor.Modules.ExtensionManager.Views;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using System.ComponentModel;
using System.ComponentModel.Composition;
using Module = SelvaTor.Core.Module;

namespace SelvaTor.Modules.ExtensionManager
{
    /// <summary>
    /// This module is used to view installed modules currently running in SelvaTor. 
    /// </summary>
    [ModuleExport(typeof(ExtensionManagerModule))]
    [ExportMetadata("Title", "Extension Manager")]
    [ExportMetadata("Type", "Module")]
    [ExportMetadata("Author", "SelvaTor")]
    [ExportMetadata("Version", "1.0")]
    [ExportMetadata("Description", "This module allows viewing and management of installed modules within SelvaTor.")]
    public sealed class ExtensionManagerModule : Module
    {
        /// <summary>
        /// RegisterViewWithRegion only registers the view types; the region manager builds them
        /// later through the container, so their constructor imports are resolved at that point.
        /// </summary>
        public override void Initialize()
        {
            this.RegionManager.RegisterViewWithRegion(Regions.Tools.ToString(), typeof(ExtensionManagerMenuItem));
            this.RegionManager.RegisterViewWithRegion(Regions.Tools.ToString(), typeof(ExtensionUpdatesManagerMenuItem));
        }
    }

    /// <summary>
    /// Exported under the ISettings contract so the settings UI can find it through MEF; Category
    /// and ComponentHeader say where it is grouped and labelled there.
    /// </summary>
    [Export(typeof(ISettings))]
    public class ExtensionManagerSettings : SettingBase
    {
        public override string Category
        { get { return "Component Manager"; } }

        public override string ComponentHeader
        { get { return "SelvaTor.Modules.ExtensionManager"; } }
        

        [Category("Updates")]
        [Description("Amount of time in hours in between automated checks for component updates")]
        [DisplayName("Check Update Frequency (Hours)")]
        public int UpdateCheckFrequency
        {
            get
            {
                return Properties.Settings.Default.UpdatesCheckFrequencyHours;
            }
            set
            {
                // A negative value is dropped and the stored interval stays as it was, so setting
                // -3 after 24 still reads 24; zero is accepted.
                if (value >= 0)
                    Properties.Settings.Default.UpdatesCheckFrequencyHours = value;
            }
        }

        [Category("Security")]
        [Description("Developer mode allows loading of unsigned components and extensions.")]
        [DisplayName("Developer Mode")]
        public bool DeveloperMode
        {
            get
            {
                return Properties.Settings.Default.DeveloperMode;
            }
            set
            {
                // The change stays in memory until OnSaveEvent calls Save.
                Properties.Settings.Default.DeveloperMode = value;
            }
        }        

        public override void OnSaveEvent()
        {
            // Save writes the whole Settings.Default instance, so it also stores values changed
            // elsewhere in this module, such as the column flags on the view model.
            Properties.Settings.Default.Save();
        }
    }
}
