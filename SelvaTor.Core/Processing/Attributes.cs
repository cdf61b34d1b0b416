using System;

namespace SelvaTor.Core.Processing
{
    /// <summary>
    /// Marks a property of a processing step whose value is saved with the routine (under its
    /// property name, or the given name) and set again when the routine's parameters are restored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PersistentParameterAttribute : Attribute
    {
        public PersistentParameterAttribute()
        {
        }

        public PersistentParameterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Marks a step parameter that the processing dialog shows only among the advanced settings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class AdvancedProcessingParameterAttribute : Attribute
    {
    }
}
