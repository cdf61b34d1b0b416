/*
 * Wraps one ComponentInfo as a bindable row for the extension list. Error and IsEnabled read and
 * write the wrapped component directly, while Installed, Uninstall and SelectUpdate are flags kept
 * only on the wrapper. Status is worked out on each read from those flags and the component, so
 * every setter that can change it also raises a notification for Status. CanChange and
 * CanWriteToDisk are worked out on each read as well, from this module's own assembly name and the
 * write permissions on the component's folder. The DataContract attributes give the serialized
 * members a fixed order.
 */
using System;
using SelvaTor.Core;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using SelvaTor.Core.Utility;

namespace SelvaTor.Modules.ExtensionManager.Views
{
    [DataContract()]
    public class ComponentInfoWrapper : ViewModelBase
    {
        /// <summary>
        /// Status hands out only these numbers, cast to int; they start at 1, so 0 is never a
        /// status.
        /// </summary>
        private enum StatusCode
        {
            Loaded = 1,
            NotLoaded = 2,
            Disabled = 3,
            Uninstall = 4,
            Installed = 5
        }
        private bool _uninstall;
        private bool _installed;
        private bool _selectUpdate;

        /// <summary>
        /// A new row is not marked for uninstall or install, and it starts out selected for update.
        /// </summary>
        public ComponentInfoWrapper(ComponentInfo component)
        {
            _uninstall = false;
            _selectUpdate = true;
            this.Component = component;
        }

        [DataMember(Order = 1)]
        public ComponentInfo Component { get; private set; }

        [DataMember(Order = 2)]
        public bool Installed
        {
            get
            {
                return _installed;
            }
            set
            {
                _installed = value;
                NotifyPropertyChanged(() => this.Installed);
                // Status reads Installed, so bindings on Status must be told to read it again.
                NotifyPropertyChanged(() => this.Status);
            }
        }

        [DataMember(Order = 3)]
        public bool Uninstall
        {
            get
            {
                return _uninstall;
            }
            set
            {
                _uninstall = value;
                NotifyPropertyChanged(() => this.Uninstall);
                NotifyPropertyChanged(() => this.Status);
            }
        }

        [DataMember(Order = 4)]
        public string Error
        {
            get
            {
                return Component.Error;

            }
            set
            {
                // This writes through to the shared ComponentInfo, so every wrapper of the same
                // component sees the new text. Status reads Component.HasError, so it is notified
                // as well.
                Component.Error = value;
                NotifyPropertyChanged(() => this.Error);
                NotifyPropertyChanged(() => this.Status);
            }
        }

        [DataMember(Order = 5)]
        public bool IsEnabled
        {
            get
            {
                return Component.Enabled;
            }
            set
            {
                Component.Enabled = value;
                NotifyPropertyChanged(() => this.IsEnabled);
                NotifyPropertyChanged(() => this.Status);
            }
        }
    
        [DataMember(Order = 6)]
        public string Name
        {
            get
            {
                return this.Component.Name;
            }
            protected set
            {
                
            }
        }

        [DataMember(Order = 7)]
        public string AppName
        {
            get
            {
                // A null or empty application name becomes "Independent". Because the window
                // groups rows by this property, all such components end up in one group.
                if (string.IsNullOrEmpty(this.Component.AppName))
                {
                    return "Independent";
                }
                return this.Component.AppName;
            }
            protected set
            {
                
            }
        }

        public bool CanChange
        {
            get
            { 
                // The check is a substring test on the full name of this module's assembly. It
                // makes the extension manager itself unchangeable, and it also blocks any
                // component whose name happens to appear inside that string, including an empty
                // name.
                if (System.Reflection.Assembly.GetAssembly(typeof(ExtensionManagerModule)).FullName.Contains(this.Component.Name))
                    return false;

                return this.CanWriteToDisk;
            }
        }

        public bool CanWriteToDisk
        {
            get
            {
                // Permissions are checked again on every read; the result is not cached.
                return UACHelper.HasWritePermissionOnDirectory(Component.Location);
            }
        }

        /// <summary>
        /// The first match decides the status, in this order: uninstall, installed, error,
        /// disabled, loaded. A disabled component that has an error and is marked for uninstall
        /// therefore reports 4.
        /// </summary>
        public int Status
        {
            get
            {
                if (Uninstall)
                {
                    return (int)(StatusCode.Uninstall);
                } 
                else if (Installed) 
                {
                    return (int)(StatusCode.Installed);
                }
                else if (Component.HasError)
                {
                    return (int)(StatusCode.NotLoaded);
                } 
                else if (!Component.Enabled)
                {
                    return (int)(StatusCode.Disabled); 
                }
                else 
                {
                    return (int)(StatusCode.Loaded); 
                }
            }
        }

        [DataMember(Order = 8)]
        public bool SelectUpdate
        {
            get
            {
                return _selectUpdate;
            }
            set
            {
                // SelectUpdate does not affect Status, so only its own change is raised.
                _selectUpdate = value;
                NotifyPropertyChanged(() => this.SelectUpdate);
            }
        }
    }
}
