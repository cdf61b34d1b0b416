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
    /// One saved parameter: its name and its value as invariant text.
    /// </summary>
    [DataContract]
    public class PersistedParameter
    {
        [DataMember(Order = 0)] public string Key { get; set; }
        [DataMember(Order = 1)] public string Value { get; set; }

        /// <summary>
        /// The TypeConverter that made the text, when the value was not written in the default way.
        /// </summary>
        [DataMember(Order = 2)] public string ConverterTypeName { get; set; }
    }

    /// <summary>
    /// The saved state of a step: its type, name and parameter values (as text). Made from a step,
    /// it holds the step's [PersistentParameter] properties.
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
            AddDecoratedProperties(step, false);
        }

        [DataMember(Order = 0)] public string TypeName { get; set; }
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public bool Enabled { get; set; } = true;
        [DataMember(Order = 3)] public List<PersistedParameter> Parameters { get; set; } = new List<PersistedParameter>();

        /// <summary>
        /// Sets (or replaces) a parameter. Simple values and enums are kept as invariant text,
        /// other values as their data contract XML.
        /// </summary>
        public void AddParameter(string name, object value)
        {
            Set(name, ToText(value), null);
        }

        /// <summary>
        /// Sets a parameter kept as the text <paramref name="converter"/> makes of the value; the
        /// same converter turns it back.
        /// </summary>
        public void AddParameter(string name, object value, TypeConverter converter)
        {
            Set(name, converter.ConvertToInvariantString(value), converter.GetType().AssemblyQualifiedName);
        }

        /// <summary>
        /// Adds the step's [PersistentParameter] properties (with
        /// <paramref name="advancedOnly"/>, only those also marked [AdvancedProcessingParameter]).
        /// </summary>
        public void AddDecoratedProperties(IProcessingStep step, bool advancedOnly)
        {
            foreach (var (property, name) in PersistentProperties(step.GetType()))
            {
                if (advancedOnly && property.GetCustomAttribute<AdvancedProcessingParameterAttribute>() == null) continue;
                AddParameter(name, property.GetValue(step));
            }
        }

        public bool HasParameter(string name)
        {
            return Parameters.Any(p => p.Key == name);
        }

        /// <summary>
        /// Sets the step's properties from the parameters (by property name, or by the name given
        /// in [PersistentParameter]); parameters the step has no writable property for are skipped.
        /// </summary>
        public void RefreshInstance(IProcessingStep step)
        {
            var type = step.GetType();
            var named = PersistentProperties(type).GroupBy(t => t.Item2).ToDictionary(g => g.Key, g => g.First().Item1);
            foreach (var parameter in Parameters)
            {
                if (!named.TryGetValue(parameter.Key, out var property))
                    property = type.GetProperty(parameter.Key, BindingFlags.Public | BindingFlags.Instance);
                if (property == null || !property.CanWrite || property.GetSetMethod() == null) continue;
                property.SetValue(step, FromText(parameter, property.PropertyType));
            }
        }

        private void Set(string name, string text, string converterTypeName)
        {
            var existing = Parameters.FirstOrDefault(p => p.Key == name);
            if (existing == null)
                Parameters.Add(existing = new PersistedParameter { Key = name });
            existing.Value = text;
            existing.ConverterTypeName = converterTypeName;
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
            return IsSimple(t) || t.GetCustomAttribute<DataContractAttribute>() != null;
        }

        private static bool IsSimple(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan);
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return text;
                case Enum e:
                    return e.ToString();
                case IFormattable formattable when IsSimple(value.GetType()):
                    return formattable.ToString(value is double || value is float ? "R" : null, CultureInfo.InvariantCulture);
                case IConvertible convertible:
                    return convertible.ToString(CultureInfo.InvariantCulture);
            }

            return value.GetType().GetCustomAttribute<DataContractAttribute>() != null
                ? XmlSerializable.ToXml(value)
                : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        private static object FromText(PersistedParameter parameter, Type target)
        {
            var text = parameter.Value;
            if (parameter.ConverterTypeName != null)
            {
                var converterType = Type.GetType(parameter.ConverterTypeName);
                if (converterType != null)
                    return ((TypeConverter)Activator.CreateInstance(converterType)).ConvertFromInvariantString(text);
            }

            if (text == null) return null;
            var t = Nullable.GetUnderlyingType(target) ?? target;
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (typeof(IConvertible).IsAssignableFrom(t) && IsSimple(t))
                return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            if (t.GetCustomAttribute<DataContractAttribute>() != null)
                return typeof(XmlSerializable).GetMethod(nameof(XmlSerializable.FromXml)).MakeGenericMethod(t).Invoke(null, new object[] { text });
            return TypeDescriptor.GetConverter(t).ConvertFromInvariantString(text);
        }
    }

    /// <summary>
    /// The saved state of a routine: which routine, when, and - by selector key - the selected
    /// step of each of its selectors with the step's parameters (an empty entry for a selector
    /// left empty).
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
                ProcessingSteps[selector.Key] = step == null
                    ? new PersistedProcessingStep()
                    : step.BuildSerializableParameterList() ?? new PersistedProcessingStep(step);
            }
        }

        [DataMember(Order = 0)] public string TypeId { get; set; }
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public DateTime Date { get; set; }
        [DataMember(Order = 3)] public bool IsPermanent { get; set; }
        [DataMember(Order = 4)] public PersistedProcessingRoutineType Type { get; set; }
        [DataMember(Order = 5)] public Dictionary<string, PersistedProcessingStep> ProcessingSteps { get; set; } = new Dictionary<string, PersistedProcessingStep>();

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
