/*
 * Shows the converter parameter in place of null. On the way back, that parameter or null becomes
 * null, so a placeholder such as "None" round-trips as no value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SelvaTor.Processing.Views
{
    public class NullReplaceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value ?? parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && !value.Equals(parameter)) return value;
            return null;
        }
    }
}
