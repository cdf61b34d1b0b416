using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using Microsoft.Practices.ServiceLocation;
using SelvaTor.Core;
using SelvaTor.Core.Utility;
using Ookii.Dialogs.Wpf;

namespace SelvaTor.Modules.ExtensionManager.Views
{
    /// <summary>
    /// Interaction logic for InstallDialogView.xaml
    /// </summary>
    public partial class InstallDialogView : Window
    {
        private ExtensionManagerViewModel _extensionManagerViewModel;

        public InstallDialogView(ExtensionManagerViewModel extensionManagerViewModel)
        {
            _extensionManagerViewModel = extensionManagerViewModel;
            InitializeComponent();

            // The shield icon is set only when the current user cannot write to the all-users
            // folder, to mark that button as needing elevation.
            if (!UACHelper.HasWritePermissionOnDirectory(Constants.GlobalComponentsFolder))
            {
                var img_size = 32;
                shieldIcon.Source = UACHelper.GetUACShieldImage(img_size);
                shieldIcon.Width = img_size;
            }
        }

        private void OnAllUsers(object sender, RoutedEventArgs e)
        {
            if (UACHelper.HasWritePermissionOnDirectory(Constants.GlobalComponentsFolder))
            {
                this.Install(Constants.GlobalComponentsFolder);
            }
            else
            {
                // If the user lacks write permission on the global target folder
                // then offer to restart the application with elevated permissions
                var dr = MessageBox.Show("This action requires administrator privileges from Windows. " +
                    "If you are not an administrator, you can still perform a local install. Would you like to restart in Administrator Mode?",
                    "Require Aministrator Access", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (dr == MessageBoxResult.Yes)
                {
                    // The "runas" verb asks Windows to start the same executable with
                    // administrator rights. The current instance shuts down only once the new one
                    // has been started.
                    var startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                    startInfo.Verb = "runas";
                    try
                    {
                        Process.Start(startInfo);
                        Application.Current.Shutdown();
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // The elevation prompt was declined; keep running.
                    }
                }
            }
        }

        private void OnLocalUser(object sender, RoutedEventArgs e)
        {
            this.Install(Constants.LocalComponentsFolder);
        }

        private void Install(string targetPath)
        {
            var openFileDialog = new VistaOpenFileDialog();
            openFileDialog.Filter = "SelvaTor Components (*.zip)|*.zip;";
            if (openFileDialog.ShowDialog() == true)
            {
                var selectedFile = openFileDialog.FileName;
                // A fresh GUID folder keeps each install from mixing with files left by earlier
                // installs.
                var tempPath = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());

                var success = false;
                var moreInfo = string.Empty;

                try
                {
                    // Extraction runs inside the try block, so a corrupt or unreadable archive
                    // reaches the failure message.
                    ZipFile.ExtractToDirectory(selectedFile, tempPath);

                    // Check if the extracted directory is a component directory itself
                    if (ComponentManager.IsComponentDirectory(tempPath))
                    {
                        // The whole extracted folder is the component, so the destination folder
                        // name is the random GUID folder name, not a name taken from the archive.
                        this.InstallComponent(tempPath, Path.Combine(targetPath, Path.GetFileName(tempPath)));
                        success = true;
                    }
                    else
                    {
                        // Install everything contained within the extracted directory
                        var directories = Directory.GetDirectories(tempPath);

                        // Folders that are not components are skipped. If none qualify, success
                        // stays false and the failure message shows an empty error text.
                        foreach (var componentPath in directories)
                        {
                            if (ComponentManager.IsComponentDirectory(componentPath))
                            {
                                this.InstallComponent(componentPath, Path.Combine(targetPath, Path.GetFileName(componentPath)));
                                success = true;
                            }
                        }
                    }
                }
                catch(System.Exception ex)
                {
                    success = false;
                    moreInfo = ex.Message;
                }

                if (success)
                {
                    MessageBox.Show("Components successfully installed.", "Success", MessageBoxButton.OK);
                }
                else
                {
                    MessageBox.Show($"Components failed to install properly. Error: {moreInfo}", "Fail", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Close the dialog
                this.Close();
            }
        }

        private void InstallComponent(string componentPath, string destinationPath)
        {
            var componentInfo = ComponentManager.GetComponentInfo(componentPath);

            // Try to find an already installed component with the same name
            var matchingComponent = ComponentManager.GetComponents().Where(item => item.Name == componentInfo.Name).FirstOrDefault();

            // If a matching component is found
            if (matchingComponent != null)
            {
                var newComponentVersion = componentInfo.CurrentVersion;
                var newVersions = from item in componentInfo.Versions select item;

                // If we have a match on version then copy the info over from the new component
                if (newVersions.Contains(newComponentVersion))
                {
                    // Try to import the current version that is being installed
                    matchingComponent.CurrentVersion = componentInfo.CurrentVersion;
                }

                // If the versions of the new component don't exist in the old component, copy that version from the
                // new component over to the old component.
                foreach (var item in newVersions)
                {
                    // Each version lives in a subfolder named by the version's string form, under
                    // the component's versions path, both in the extracted copy and in the
                    // installed one.
                    var sourceDir = Path.Combine(componentInfo.AbsoluteVersionsPath, item.ToString());
                    var destinationDir = Path.Combine(matchingComponent.AbsoluteVersionsPath, item.ToString());
                    // An installed version folder is never overwritten; only versions missing from
                    // the installed component are copied in.
                    if (!Directory.Exists(destinationDir))
                    {
                        FileHelper.DirectoryCopy(sourceDir, destinationDir, true);
                    }
                }

                // Union drops versions already listed, so installing the same archive twice leaves
                // one entry per version.
                matchingComponent.Versions = matchingComponent.Versions.Union(componentInfo.Versions).ToList();

                var wrappedComponent = _extensionManagerViewModel.Components.Where(item => item.Component == matchingComponent).FirstOrDefault();
                if (wrappedComponent != null)
                {
                    wrappedComponent.Installed = true;
                    // Newly copied files are only picked up after the application restarts.
                    wrappedComponent.Error = "Just installed. Requires application restart.";
                }
            }
            else if (!Directory.Exists(destinationPath))
            {
                FileHelper.DirectoryCopy(componentPath, destinationPath, true);

                var wrappedComponent = new ComponentInfoWrapper(componentInfo);
                wrappedComponent.Installed = true;
                wrappedComponent.Error = "Just installed. Requires application restart.";
                _extensionManagerViewModel.Components.Add(wrappedComponent);
            }
        }
    }
}
