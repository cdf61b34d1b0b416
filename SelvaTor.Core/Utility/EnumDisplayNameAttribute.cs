using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SelvaTor.Core.Utility
{
    /// <summary>
    /// The text shown for an enum member in place of its name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayNameAttribute : Attribute
    {
        public EnumDisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }

        /// <summary>
        /// The display name of an enum value, or its name when it has none.
        /// </summary>
        public static string GetDisplayName(object value)
        {
            if (value == null) return string.Empty;
            var field = value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
            var attribute = field?.GetCustomAttribute<EnumDisplayNameAttribute>();
            return attribute?.DisplayName ?? value.ToString();
        }
    }

    /// <summary>
    /// Converts enum values to and from the text of their <see cref="EnumDisplayNameAttribute"/>
    /// (the member name where there is none), for property grids and combo boxes.
    /// </summary>
    public class SelvaTorEnumTypeConverter : EnumConverter
    {
        public SelvaTorEnumTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType() == EnumType)
                return EnumDisplayNameAttribute.GetDisplayName(value);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                var match = Enum.GetValues(EnumType).Cast<object>()
                    .FirstOrDefault(v => EnumDisplayNameAttribute.GetDisplayName(v) == text);
                if (match != null)
                    return match;
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
