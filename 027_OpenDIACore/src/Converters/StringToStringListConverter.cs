/*
 * Turns a semicolon-separated CSV field into a List<string> when reading and joins it back when
 * writing; empty text reads as an empty list.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Collections.Generic;
using System.Linq;

namespace OpenDIA.Core.Converters
{
    public class StringToStringListConverter : DefaultTypeConverter
    {
        public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new List<string>();
            }
            // Segments are neither trimmed nor dropped when empty, so "a;;b" gives ["a", "", "b"].
            return text.Split(';').ToList();
        }

        public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
        {
            // Anything other than a non-empty List<string>, including null, writes as empty text.
            if (value is List<string> list && list.Any())
            {
                return string.Join(";", list);
            }
            return string.Empty;
        }
    }
}
