using CLApp.Core.Processing;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace CLApp.Modules.Validation.Converters
{
    /// <summary>
    /// Value converter that converts assessment flag impacts to corresponding colors.
    /// </summary>
    [ValueConversion(sourceType: typeof(AssessmentFlagImpact), targetType: typeof(SolidColorBrush))]
    internal class AssessmentImpactToColorConverter : IValueConverter
    {
        /// <summary>
        /// Converts an assessment flag impact to a brush.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null source gives no brush, so the bound property keeps its default.
            if (value == null)
            {
                return null;
            }

            // The direct cast throws if a binding supplies anything other than an
            // AssessmentFlagImpact.
            var typedValue = (AssessmentFlagImpact)value;

            // Colours run from light grey for None to dark red for Critical, getting darker as
            // severity rises.
            switch (typedValue)
            {
                case AssessmentFlagImpact.None:
                    return new SolidColorBrush(Colors.LightGray);

                case AssessmentFlagImpact.Minor:
                    return new SolidColorBrush(Colors.PaleGoldenrod);

                case AssessmentFlagImpact.Average:
                    return new SolidColorBrush(Colors.Orange);

                case AssessmentFlagImpact.Major:
                    return new SolidColorBrush(Colors.OrangeRed);

                case AssessmentFlagImpact.Critical:
                    return new SolidColorBrush(Colors.DarkRed);

                // Any impact value without a case here yields no brush.
                default:
                    return null;
            }
        }

        /// <summary>
        /// This method is to be implemented but never used.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding is one-way only; a two-way binding to this converter throws.
            throw new NotSupportedException();
        }
    }
}
