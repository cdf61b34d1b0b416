/*
 * Turns a semicolon-separated CSV field into a List<double> when reading and joins the list back
 * when writing; empty text and an empty list map to each other.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Collections.Generic;
using System.Linq;

namespace OpenDIA.Core.Converters
{
    public class StringToDoubleListConverter : DefaultTypeConverter
    {
        public override object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new List<double>();
            }
            // double.Parse uses the current culture, so "1.5;2" gives [1.5, 2] only where '.' is
            // the decimal separator, and an empty segment as in "1;;2" throws.
            return text.Split(';').Select(s => double.Parse(s)).ToList();
        }

        public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
        {
            if (value is List<double> list && list.Any())
            {
                return string.Join(";", list);
            }
            return string.Empty;
        }
    }
}
