using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;

namespace SelvaTor.Core.Processing
{
    public enum PersistedProcessingRoutineType
    {
        Unknown,
        ProcessingRoutine,
        IdentificationRoutine,
        RecentlyUsed,
        SavedTemplate
    }

    /// <summary>
    /// One saved parameter: a name and its value.
    /// </summary>
    [DataContract]
    public class PersistedParameter
    {
        [DataMember(Order = 0)] public string Name { get; set; }
        [DataMember(Order = 1)] public object Value { get; set; }
    }

    /// <summary>
    /// The saved state of a step: its type, name, the selector it was chosen in and its parameter
    /// values. Made from a step, it holds the step's [PersistentParameter] properties.
    /// </summary>
    [DataContract]
    public class PersistedProcessingStep
    {
        public PersistedProcessingStep()
        {
        }

        public PersistedProcessingStep(IProcessingStep step, bool enabled = true)
        {
            TypeName = step.GetType().FullName;
            Name = step.Name;
            Enabled = enabled;
            foreach (var (property, name) in PersistentProperties(step.GetType()))
                AddParameter(name, property.GetValue(step));
        }

        [DataMember(Order = 0)] public string TypeName { get; set; }
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public string SelectorKey { get; set; }
        [DataMember(Order = 3)] public bool Enabled { get; set; } = true;
        [DataMember(Order = 4)] public List<PersistedParameter> Parameters { get; set; } = new List<PersistedParameter>();

        /// <summary>
        /// Sets (or replaces) a parameter.
        /// </summary>
        public void AddParameter(string name, object value)
        {
            var existing = Parameters.FirstOrDefault(p => p.Name == name);
            if (existing != null)
                existing.Value = value;
            else
                Parameters.Add(new PersistedParameter { Name = name, Value = value });
        }

        public bool HasParameter(string name)
        {
            return Parameters.Any(p => p.Name == name);
        }

        public object GetParameter(string name)
        {
            return Parameters.FirstOrDefault(p => p.Name == name)?.Value;
        }

        /// <summary>
        /// Sets the step's properties from the parameters (by property name, or by the name given
        /// in [PersistentParameter]); parameters the step has no writable property for are skipped.
        /// </summary>
        public void ApplyTo(IProcessingStep step)
        {
            var type = step.GetType();
            var named = PersistentProperties(type).ToDictionary(t => t.Item2, t => t.Item1);
            foreach (var parameter in Parameters)
            {
                if (!named.TryGetValue(parameter.Name, out var property))
                    property = type.GetProperty(parameter.Name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null || !property.CanWrite || property.GetSetMethod() == null) continue;
                property.SetValue(step, ConvertValue(parameter.Value, property.PropertyType));
            }
        }

        internal static IEnumerable<(PropertyInfo, string)> PersistentProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (p, attribute: p.GetCustomAttribute<PersistentParameterAttribute>()))
                .Where(t => t.attribute != null && t.p.CanRead && t.p.GetIndexParameters().Length == 0)
                .Select(t => (t.p, t.attribute.Name ?? t.p.Name));
        }

        /// <summary>
        /// Whether values of the type are kept as parameters (simple values, enums, strings and
        /// data contracts).
        /// </summary>
        internal static bool IsStorable(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                   || t == typeof(TimeSpan) || t.GetCustomAttribute<DataContractAttribute>() != null;
        }

        private static object ConvertValue(object value, Type target)
        {
            if (value == null) return null;
            var t = Nullable.GetUnderlyingType(target) ?? target;
            if (t.IsInstanceOfType(value)) return value;
            if (t.IsEnum)
                return value is string s ? Enum.Parse(t, s) : Enum.ToObject(t, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
                return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            var converter = TypeDescriptor.GetConverter(t);
            if (converter.CanConvertFrom(value.GetType()))
                return converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
            return value;
        }
    }

    /// <summary>
    /// The saved state of a routine: which routine, when, and the selected step of each of its
    /// selectors with the step's parameters.
    /// </summary>
    [DataContract]
    public class PersistedProcessingRoutine
    {
        public PersistedProcessingRoutine()
        {
        }

        public PersistedProcessingRoutine(IProcessingRoutine routine)
        {
            TypeId = routine.TypeId;
            Name = routine.Name;
            Date = DateTime.Now;
            foreach (var selector in routine.ProcessingSteps)
            {
                var step = selector.SelectedProcessingStep;
                var persisted = step == null ? new PersistedProcessingStep() : step.BuildSerializableParameterList() ?? new PersistedProcessingStep(step);
                persisted.SelectorKey = selector.Key;
                ProcessingSteps.Add(persisted);
            }
        }

        [DataMember(Order = 0)] public string TypeId { get; set; }
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public DateTime Date { get; set; }
        [DataMember(Order = 3)] public bool IsPermanent { get; set; }
        [DataMember(Order = 4)] public PersistedProcessingRoutineType Type { get; set; }
        [DataMember(Order = 5)] public List<PersistedProcessingStep> ProcessingSteps { get; set; } = new List<PersistedProcessingStep>();

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Routines saved in the user's folder: templates the user saved, and the routines used last.
    /// </summary>
    public static class SavedRoutines
    {
        /// <summary>
        /// How many recently used routines are kept.
        /// </summary>
        public const int RecentlyUsedCount = 10;

        private const string Extension = ".routine";
        private static readonly object Lock = new object();

        public static string Directory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.ApplicationNameSpace, "Routines");

        private static string FolderOf(PersistedProcessingRoutineType type)
        {
            return Path.Combine(Directory, type == PersistedProcessingRoutineType.SavedTemplate ? "Templates" : "RecentlyUsed");
        }

        /// <summary>
        /// Saves a routine: as a template, or (any other type) among the recently used routines,
        /// of which only the newest <see cref="RecentlyUsedCount"/> are kept.
        /// </summary>
        public static void Write(PersistedProcessingRoutine routine, PersistedProcessingRoutineType type = PersistedProcessingRoutineType.RecentlyUsed)
        {
            if (routine == null) return;
            lock (Lock)
            {
                var folder = FolderOf(type);
                System.IO.Directory.CreateDirectory(folder);
                routine.Type = type;
                var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + Extension);
                using (var stream = new FileStream(path, FileMode.Create))
                    new XmlSerializer().Serialize(stream, routine);

                if (type == PersistedProcessingRoutineType.SavedTemplate) return;
                foreach (var old in ReadFolder(folder).Skip(RecentlyUsedCount))
                    File.Delete(old.Item1);
            }
        }

        /// <summary>
        /// The saved routines of that kind, newest first.
        /// </summary>
        public static IList<PersistedProcessingRoutine> Read(PersistedProcessingRoutineType type)
        {
            lock (Lock)
                return ReadFolder(FolderOf(type)).Select(t => t.Item2).ToList();
        }

        /// <summary>
        /// Removes a saved routine (the one with the same type id, name and date).
        /// </summary>
        public static void Delete(PersistedProcessingRoutine routine, PersistedProcessingRoutineType type)
        {
            lock (Lock)
            {
                foreach (var (path, saved) in ReadFolder(FolderOf(type)))
                    if (saved.TypeId == routine.TypeId && saved.Name == routine.Name && saved.Date == routine.Date)
                        File.Delete(path);
            }
        }

        private static List<(string, PersistedProcessingRoutine)> ReadFolder(string folder)
        {
            var result = new List<(string, PersistedProcessingRoutine)>();
            if (!System.IO.Directory.Exists(folder)) return result;
            foreach (var path in System.IO.Directory.GetFiles(folder, "*" + Extension))
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                        result.Add((path, new XmlSerializer().Deserialize<PersistedProcessingRoutine>(stream)));
                }
                catch (Exception)
                {
                    // An unreadable file is left out.
                }
            }

            return result.OrderByDescending(t => t.Item2.Date).ToList();
        }
    }
}
