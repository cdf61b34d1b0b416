using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace SelvaTor.Core
{
    /// <summary>
    /// An installed component: a folder holding the manifest (component.xml) and a Versions folder
    /// with one sub-folder per version ("1.2.0.0"); the current version's folder is the one loaded.
    /// </summary>
    [XmlRoot("Component")]
    public class ComponentInfo
    {
        public const string ManifestFileName = "component.xml";
        public const string VersionsFolderName = "Versions";

        public string Name { get; set; }
        public string AppName { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public bool Enabled { get; set; } = true;

        [XmlElement("CurrentVersion")]
        public string CurrentVersionText
        {
            get { return CurrentVersion?.ToString(); }
            set { CurrentVersion = string.IsNullOrEmpty(value) ? null : new Version(value); }
        }

        [XmlIgnore]
        public Version CurrentVersion { get; set; }

        /// <summary>
        /// The current version as text (for display).
        /// </summary>
        [XmlIgnore]
        public string Version => CurrentVersion?.ToString();

        /// <summary>
        /// The versions found in the Versions folder.
        /// </summary>
        [XmlIgnore]
        public List<Version> Versions { get; set; } = new List<Version>();

        /// <summary>
        /// Why the component cannot be loaded (null when it can).
        /// </summary>
        [XmlIgnore]
        public string Error { get; set; }

        [XmlIgnore]
        public bool HasError => !string.IsNullOrEmpty(Error);

        /// <summary>
        /// The component's folder.
        /// </summary>
        [XmlIgnore]
        public string Location { get; set; }

        [XmlIgnore]
        public string AbsoluteVersionsPath => Path.Combine(Location ?? string.Empty, VersionsFolderName);

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Finds, changes and removes the components in the global and local components folders.
    /// Components whose assemblies are not all strong-name signed are refused unless
    /// <see cref="DeveloperMode"/> is on.
    /// </summary>
    public static class ComponentManager
    {
        private static readonly XmlSerializer ManifestSerializer = new XmlSerializer(typeof(ComponentInfo));

        /// <summary>
        /// The components found so far, by folder: the same folder gives the same object, so a
        /// change made to it is seen by every holder until it is applied to the manifest.
        /// </summary>
        private static readonly Dictionary<string, ComponentInfo> Components = new Dictionary<string, ComponentInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Allows loading of unsigned components (the component manager's developer mode).
        /// </summary>
        public static bool DeveloperMode { get; set; }

        /// <summary>
        /// The components of the global folder, then those of the local folder. A component is read
        /// from its manifest once; later calls give the same object.
        /// </summary>
        public static IEnumerable<ComponentInfo> GetComponents()
        {
            var components = new List<ComponentInfo>();
            foreach (var folder in new[] { Constants.GlobalComponentsFolder, Constants.LocalComponentsFolder }.Distinct())
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                components.AddRange(Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal)
                    .Where(IsComponentDirectory).Select(GetKnownComponent));
            }

            return components;
        }

        private static ComponentInfo GetKnownComponent(string path)
        {
            lock (Components)
            {
                var key = Path.GetFullPath(path);
                if (!Components.TryGetValue(key, out var info))
                    Components[key] = info = GetComponentInfo(path);
                return info;
            }
        }

        public static bool IsComponentDirectory(string path)
        {
            return File.Exists(Path.Combine(path, ComponentInfo.ManifestFileName));
        }

        /// <summary>
        /// Reads the manifest of a component folder and checks the component: its versions, that
        /// the current one exists and (outside developer mode) that its assemblies are signed.
        /// </summary>
        public static ComponentInfo GetComponentInfo(string path)
        {
            ComponentInfo info;
            try
            {
                using (var stream = File.OpenRead(Path.Combine(path, ComponentInfo.ManifestFileName)))
                    info = (ComponentInfo)ManifestSerializer.Deserialize(stream);
            }
            catch (Exception ex)
            {
                return new ComponentInfo { Name = Path.GetFileName(path), Location = path, Enabled = false, Error = "Invalid manifest: " + ex.Message };
            }

            info.Location = path;
            if (string.IsNullOrEmpty(info.Name))
                info.Name = Path.GetFileName(path);
            info.Versions = Directory.Exists(info.AbsoluteVersionsPath)
                ? Directory.GetDirectories(info.AbsoluteVersionsPath)
                    .Select(d => System.Version.TryParse(Path.GetFileName(d), out var v) ? v : null)
                    .Where(v => v != null).OrderBy(v => v).ToList()
                : new List<Version>();
            if (info.CurrentVersion == null)
                info.CurrentVersion = info.Versions.LastOrDefault();

            if (info.CurrentVersion == null || !info.Versions.Contains(info.CurrentVersion))
                info.Error = "The current version is not installed.";
            else if (!DeveloperMode && !IsSigned(Path.Combine(info.AbsoluteVersionsPath, info.CurrentVersion.ToString())))
                info.Error = "The component is not signed. Unsigned components load only in developer mode.";
            return info;
        }

        /// <summary>
        /// Whether every assembly of the folder carries a strong-name public key.
        /// </summary>
        private static bool IsSigned(string folder)
        {
            var files = Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories)).ToList();
            foreach (var file in files)
            {
                try
                {
                    var key = AssemblyName.GetAssemblyName(file).GetPublicKey();
                    if (key == null || key.Length == 0) return false;
                }
                catch (BadImageFormatException)
                {
                    // Native libraries beside the assemblies are not .NET assemblies.
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the component's enabled flag and current version to its manifest.
        /// </summary>
        public static void ApplyChangesToComponent(ComponentInfo component)
        {
            using (var stream = File.Create(Path.Combine(component.Location, ComponentInfo.ManifestFileName)))
                ManifestSerializer.Serialize(stream, component);
        }

        /// <summary>
        /// Deletes the component's folder.
        /// </summary>
        public static void UninstallComponent(ComponentInfo component)
        {
            if (Directory.Exists(component.Location))
                Directory.Delete(component.Location, true);
            lock (Components)
                Components.Remove(Path.GetFullPath(component.Location));
        }
    }
}
