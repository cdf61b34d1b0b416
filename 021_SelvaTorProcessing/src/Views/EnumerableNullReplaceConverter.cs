/*
 * Turns a bound collection into a list with an extra leading entry, replacing every null with the
 * converter parameter. For items [a, null] and parameter "None", the result is ["None", a,
 * "None"]. The conversion works one way only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace SelvaTor.Processing.Views
{
    public class EnumerableNullReplaceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var items = ((IEnumerable)value).Cast<object>().ToList();
            items.Insert(0, null);
            return items.Select(x => x ?? parameter).ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
