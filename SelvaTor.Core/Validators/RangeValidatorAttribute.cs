/*
 * Attaches a numeric range to a property or field. IsValid converts a value to double and checks
 * it against each bound, inclusive or exclusive as the constructor's strings chose.
 */
using System;
using System.Globalization;

namespace SelvaTor.Core.Validators
{
    /// <summary>
    /// Limits a numeric property to a range; each bound is "inclusive" or "exclusive".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RangeValidatorAttribute : Attribute
    {
        public RangeValidatorAttribute(double minimum, string minimumBoundType, double maximum, string maximumBoundType)
        {
            Minimum = minimum;
            Maximum = maximum;
            MinimumInclusive = IsInclusive(minimumBoundType);
            MaximumInclusive = IsInclusive(maximumBoundType);
        }

        public double Minimum { get; }
        public double Maximum { get; }
        public bool MinimumInclusive { get; }
        public bool MaximumInclusive { get; }

        /// <summary>
        /// Bound names match regardless of case; any other string throws, so a misspelt bound fails
        /// as soon as reflection builds the attribute.
        /// </summary>
        private static bool IsInclusive(string boundType)
        {
            if (string.Equals(boundType, "inclusive", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(boundType, "exclusive", StringComparison.OrdinalIgnoreCase)) return false;
            throw new ArgumentException($"Unknown bound type '{boundType}'.", nameof(boundType));
        }

        public bool IsValid(object value)
        {
            double number;
            try
            {
                // Invariant culture makes "2.5" read as 2.5 under any locale; null converts to 0,
                // and values that cannot convert make the check fail.
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return false;
            }

            // With Minimum 0 inclusive and Maximum 1 exclusive, 0 passes and 1 fails; NaN fails
            // every comparison, so it is never valid.
            var aboveMinimum = MinimumInclusive ? number >= Minimum : number > Minimum;
            var belowMaximum = MaximumInclusive ? number <= Maximum : number < Maximum;
            return aboveMinimum && belowMaximum;
        }
    }
}
