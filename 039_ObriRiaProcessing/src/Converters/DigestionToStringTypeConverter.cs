namespace ObriRia.Processing.Converters
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Json;
    using System.Text;

    using Microsoft.Practices.ServiceLocation;
    using ObriRia.Core.Domain;

    /// <summary>
    /// The digestion to string type converter.
    /// </summary>
    public class DigestionToStringTypeConverter : TypeConverter
    {
        /// <summary>
        /// The can convert from.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="sourceType">The source type.</param>
        /// <returns>Bool.</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(Digestion) || base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// The can convert to.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="destinationType">The destination type.</param>
        /// <returns>Bool.</returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || destinationType == typeof(Digestion) || base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// The convert from.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="value">The value.</param>
        /// <returns>The digestion.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // ConvertFrom goes both ways: a string becomes a Digestion and a Digestion becomes its
            // JSON string.
            if (value is string)
            {
                return this.StringToDigestion(value as string);
            }

            if (value is Digestion)
            {
                return this.DigestionToString(value as Digestion);
            }

            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// The convert to.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="value">The value.</param>
        /// <param name="destinationType">The destination type.</param>
        /// <returns>A <see cref="T:System.Object"/> representing the converted value.</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is Digestion && destinationType == typeof(string))
            {
                return this.DigestionToString(value as Digestion);
            }

            // The string-to-Digestion direction is handled here as well as in ConvertFrom, so both
            // entry points can rebuild a digestion.
            if (value is string && destinationType == typeof(Digestion))
            {
                return this.StringToDigestion(value as string);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        private static IEnumerable<Type> KnownTypes => ServiceLocator.Current.GetAllInstances<Digestion>().Select(item => item.GetType()).Distinct();

        /// <summary>
        /// The digestion to string.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The string.
        /// </returns>
        private string DigestionToString(Digestion value)
        {
            string result = string.Empty;
            // Serialised against the base Digestion type; the registered digestions are the known
            // derived types, so a preset round-trips.
            var serializer = new DataContractJsonSerializer(typeof(Digestion), KnownTypes);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                using (var reader = new StreamReader(stream))
                {
                    // The stream has to be rewound after writing, or ReadToEnd starts at the end
                    // and returns an empty string.
                    stream.Position = 0;
                    result = reader.ReadToEnd();
                }
            }

            return result;
        }

        /// <summary>
        /// The string to digestion.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// Thee digestion.
        /// </returns>
        private Digestion StringToDigestion(string value)
        {
            Digestion result = null;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Digestion), KnownTypes);
            // Decoded as ASCII, so non-ASCII characters in the JSON turn into '?' before parsing.
            using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(value)))
            {
                stream.Position = 0;
                // A payload that is not a Digestion gives null through the as cast; malformed JSON
                // throws from ReadObject.
                result = serializer.ReadObject(stream) as Digestion;
            }

            return result;
        }
    }
}
