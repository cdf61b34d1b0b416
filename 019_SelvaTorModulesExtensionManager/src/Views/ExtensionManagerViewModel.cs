/*
 * Holds the one shared list of component wrappers for the extension manager window, built once
 * from ComponentManager.GetComponents when MEF first creates it. It also exposes the UAC shield
 * image, whether the global components folder needs elevation, and five column-visibility flags.
 * Those flags are backed by Settings.Default and written to disk on every change. Because the part
 * is Shared, every window opened later binds to the same wrappers and flags.
 */
using SelvaTor.Core;
using SelvaTor.Core.Utility;
using SelvaTor.Modules.ExtensionManager.Properties;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media;

namespace SelvaTor.Modules.ExtensionManager.Views
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ExtensionManagerViewModel : ViewModelBase
    {
        private readonly ImageSource _shieldImage;
        /// <summary>
        /// Filled only in the constructor, so components that appear later are not listed. Pending
        /// Uninstall flags set in one window are still there when a later window opens.
        /// </summary>
        private ObservableCollection<ComponentInfoWrapper> _allModules;

        [ImportingConstructor]
        public ExtensionManagerViewModel() 
        {
            _allModules = new ObservableCollection<ComponentInfoWrapper>();
            foreach (ComponentInfo componentInfo in ComponentManager.GetComponents())
            {
                var item = new ComponentInfoWrapper(componentInfo);
                _allModules.Add(item);
            }

            // The shield image is made once at the 16-unit height given by
            // ShieldImageSourceHeight.
            _shieldImage = UACHelper.GetUACShieldImage(this.ShieldImageSourceHeight);
        }

        public ObservableCollection<ComponentInfoWrapper> Components { get { return _allModules; } }

        public bool RequestElevated
        {
            get
            {
                // Checked again on each read: true when the global components folder cannot be
                // written by the current process.
                return !UACHelper.HasWritePermissionOnDirectory(Constants.GlobalComponentsFolder);
            }
        }

        public int ShieldImageSourceHeight
        {
            get
            {
                return 16;
            }
        }

        public ImageSource ShieldImageSource
        {
            get
            {
                return _shieldImage;
            }
        }

        /// <summary>
        /// Each column flag setter stores the value, raises the change and then saves
        /// Settings.Default at once. This also writes any unsaved changes made on the module's
        /// settings page, since both use the same settings instance.
        /// </summary>
        public bool ShowAuthor
        {
            get
            {
                return Settings.Default.ShowAuthorColumn;
            }
            set
            {
                Settings.Default.ShowAuthorColumn = value;
                NotifyPropertyChanged(() => this.ShowAuthor);
                Settings.Default.Save();
            }
        }
        
        public bool ShowVersion
        {
            get
            {
                return Settings.Default.ShowVersionColumn;
            }
            set
            {
                Settings.Default.ShowVersionColumn = value;
                NotifyPropertyChanged(() => this.ShowVersion);
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// The window constructor reads these flags to decide which columns to remove at startup.
        /// </summary>
        public bool ShowType
        {
            get
            {
                return Settings.Default.ShowTypeColumn;
            }
            set
            {
                Settings.Default.ShowTypeColumn = value;
                NotifyPropertyChanged(() => this.ShowType);
                Settings.Default.Save();
            }
        }

        public bool ShowDescription
        {
            get
            {
                return Settings.Default.ShowDescriptionColumn;
            }
            set
            {
                Settings.Default.ShowDescriptionColumn = value;
                NotifyPropertyChanged(() => this.ShowDescription);
                Settings.Default.Save();
            }
        }

        public bool ShowError
        {
            get
            {
                return Settings.Default.ShowErrorColumn;
            }
            set
            {
                Settings.Default.ShowErrorColumn = value;
                NotifyPropertyChanged(() => this.ShowError);
                Settings.Default.Save();
            }
        }

    }
}
