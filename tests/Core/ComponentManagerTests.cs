/*
 * Tests component discovery, manifest updates, uninstall and version installs against a temporary
 * folder tree. The static Constants component folders are pointed at that tree for each test and
 * restored in finally, so other tests see the original folders. A component is a folder holding
 * component.xml and a Versions subfolder with one folder per version, each holding the component's
 * DLL. The second test follows the extension manager's call order, from install to Apply.
 */
namespace SelvaTor.Tests.Core
{
    using System;
    using System.IO;
    using System.Linq;
    using SelvaTor.Core;
    using SelvaTor.Core.Utility;
    using Xunit;

    public class ComponentManagerTests
    {
        /// <summary>
        /// Copies the given assembly in as the DLL of each version. The manifest is written last
        /// because the component folder exists only once CreateDirectory has made a version folder;
        /// with no versions the write would fail.
        /// </summary>
        private static void AddComponent(string root, string name, string currentVersion, string assembly, params string[] versions)
        {
            var folder = Path.Combine(root, name);
            foreach (var version in versions)
            {
                var versionFolder = Path.Combine(folder, "Versions", version);
                Directory.CreateDirectory(versionFolder);
                File.Copy(assembly, Path.Combine(versionFolder, name + ".dll"));
            }

            File.WriteAllText(Path.Combine(folder, "component.xml"),
                $"<Component><Name>{name}</Name><AppName>SelvaTor</AppName><Enabled>true</Enabled><CurrentVersion>{currentVersion}</CurrentVersion></Component>");
        }

        [Fact]
        public void ComponentsAreFoundInTheFolderAndUnsignedOnesLoadOnlyInDeveloperMode()
        {
            // A unique root per run keeps parallel or leftover runs from mixing.
            var root = Path.Combine(Path.GetTempPath(), "selvator-components-" + Guid.NewGuid().ToString("N"));
            var (global, local) = (Constants.GlobalComponentsFolder, Constants.LocalComponentsFolder);
            try
            {
                // The global folder does not exist, so only components under root are found.
                Constants.GlobalComponentsFolder = Path.Combine(root, "missing");
                Constants.LocalComponentsFolder = root;
                // A framework assembly serves as the signed DLL, and the assembly holding
                // ComponentManager as the one the test expects to be flagged with an error.
                var signed = typeof(Uri).Assembly.Location;
                var unsigned = typeof(ComponentManager).Assembly.Location;
                AddComponent(root, "Alpha", "1.0", signed, "1.0", "1.1");
                AddComponent(root, "Beta", "2.0", unsigned, "2.0");
                // A folder with no manifest, which must not appear in the results.
                Directory.CreateDirectory(Path.Combine(root, "NotAComponent"));

                var components = ComponentManager.GetComponents().ToList();
                Assert.Equal(new[] { "Alpha", "Beta" }, components.Select(c => c.Name));
                var alpha = components[0];
                Assert.False(alpha.HasError);
                // Versions lists one entry for each version folder, here 1.0 and 1.1.
                Assert.Equal(new[] { new Version(1, 0), new Version(1, 1) }, alpha.Versions);
                Assert.True(components[1].HasError);

                // DeveloperMode is static, so it is reset in finally; once it is on, Beta reads
                // without error.
                ComponentManager.DeveloperMode = true;
                Assert.False(ComponentManager.GetComponentInfo(components[1].Location).HasError);

                // Changes are kept in the manifest.
                alpha.Enabled = false;
                alpha.CurrentVersion = new Version(1, 1);
                // Writes Enabled and CurrentVersion into the manifest; reading it again from
                // Location shows that they reached the disk.
                ComponentManager.ApplyChangesToComponent(alpha);
                var reread = ComponentManager.GetComponentInfo(alpha.Location);
                Assert.False(reread.Enabled);
                Assert.Equal(new Version(1, 1), reread.CurrentVersion);

                // Removes Alpha, so a new scan lists only Beta.
                ComponentManager.UninstallComponent(reread);
                Assert.Equal(new[] { "Beta" }, ComponentManager.GetComponents().Select(c => c.Name));
            }
            finally
            {
                ComponentManager.DeveloperMode = false;
                (Constants.GlobalComponentsFolder, Constants.LocalComponentsFolder) = (global, local);
                // Deletes the whole temporary tree, recursively.
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The extension manager's calls, in its order, when a zip holds a newer version of an
        /// installed component: the install dialog changes the row the manager shows, and Apply
        /// writes that version where the next start reads it.
        /// </summary>
        [Fact]
        public void InstallingANewerVersionMarksTheRowAndMakesItCurrentAfterApply()
        {
            // Alpha 1.0 goes under the installed folder, and an Alpha 2.0 layout goes under
            // root/zip, outside the scanned folders.
            var root = Path.Combine(Path.GetTempPath(), "selvator-components-" + Guid.NewGuid().ToString("N"));
            var (global, local) = (Constants.GlobalComponentsFolder, Constants.LocalComponentsFolder);
            try
            {
                Constants.GlobalComponentsFolder = Path.Combine(root, "missing");
                Constants.LocalComponentsFolder = Path.Combine(root, "installed");
                var signed = typeof(Uri).Assembly.Location;
                AddComponent(Constants.LocalComponentsFolder, "Alpha", "1.0", signed, "1.0");
                AddComponent(Path.Combine(root, "zip"), "Alpha", "2.0", signed, "2.0");
                var row = ComponentManager.GetComponents().Single();

                // InstallDialogView.InstallComponent
                var componentInfo = ComponentManager.GetComponentInfo(Path.Combine(root, "zip", "Alpha"));
                // Matches by name, as the install dialog does.
                var matchingComponent = ComponentManager.GetComponents().Where(item => item.Name == componentInfo.Name).FirstOrDefault();
                matchingComponent.CurrentVersion = componentInfo.CurrentVersion;
                // Copies the 2.0 version folder into the installed component's Versions,
                // overwriting files.
                FileHelper.DirectoryCopy(Path.Combine(componentInfo.AbsoluteVersionsPath, "2.0"), Path.Combine(matchingComponent.AbsoluteVersionsPath, "2.0"), true);
                // The test requires the object found to be the same instance as row, so the
                // CurrentVersion set above is what the manager shows.
                Assert.Same(row, matchingComponent);

                // ExtensionManagerView.OnApply; the next start reads the manifest afresh.
                ComponentManager.ApplyChangesToComponent(row);
                // Reading the manifest again from Location stands for the next start.
                var restarted = ComponentManager.GetComponentInfo(row.Location);
                Assert.Equal(new Version(2, 0), restarted.CurrentVersion);
                // No error, because the copied 2.0 folder holds the signed DLL.
                Assert.False(restarted.HasError);
            }
            finally
            {
                (Constants.GlobalComponentsFolder, Constants.LocalComponentsFolder) = (global, local);
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
