/*
 * Normalises a feature value once, at construction, so every later read gets a finite number
 * rounded to five decimals.
 */
using System;
using System.Globalization;

namespace Percolator.Processing
{
    public class FeatureInput
    {
        public FeatureInput(double value)
        {
            // Infinities clamp to float.MaxValue or float.MinValue and NaN becomes 0, so the
            // output never holds non-numeric text.
            if (double.IsPositiveInfinity(value))
                value = float.MaxValue;
            else if (double.IsNegativeInfinity(value))
                value = float.MinValue;
            else if (double.IsNaN(value))
                value = 0.0;

            Value = value;
            // For example, 2.718281828 becomes 2.71828.
            Value = Math.Round(Value, 5);
        }

        public double Value { get; }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
