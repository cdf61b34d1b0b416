/*
 * One-way WPF value converter that turns a double into text, showing NaN as an empty string and
 * applying an optional format string passed as the converter parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CrossLink.Modules.Validation.Converters
{
    [ValueConversion(typeof(double), typeof(string))]
    public class NaNEmptyStringDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and every non-double value, boxed ints included, throw here.
            if (!(value is double))
            {
                throw new ArgumentException("Argument 'value' must be a double.", "value");
            }

            double number = (double)value;
            if (double.IsNaN(number))
            {
                return string.Empty;
            }

            // A string parameter such as "F2" formats 3.14159 as "3.14" in the given culture; any
            // other parameter falls back to the default format.
            string format = parameter as string;
            if (format != null)
            {
                return number.ToString(format, culture);
            }

            return number.ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
