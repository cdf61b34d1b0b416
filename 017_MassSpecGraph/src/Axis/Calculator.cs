/*
 * Holds static numeric helpers for axis ticks. They find power-of-ten magnitudes and count
 * fractional digits. They also round to a magnitude, snap steps to multiples of five and test a
 * minimum on-screen line length. In the rounding methods, a zero or positive place value means a
 * power of ten and a negative value means fractional digits.
 */
using System;
using System.Windows;

namespace MassSpecGraph.Axis
{
    internal static class Calculator
    {
        private const int Base10 = 10;
        private const int DecimalBit = 3;
        private const int ExponentBit = 2;
        private const int ScaleFactor = 5;
        private const int MaxPlaces = 15;
        private const double SubPixelThreshold = 2;

        /// <summary>
        /// Rounds log10 to the nearest whole number, so 250 gives 2 and 0.03 gives -2.
        /// </summary>
        public static int GetStepDecimalPlaces(double number)
        {
            return (int)Math.Round(Math.Log10(number));
        }

        public static int GetDecimalPlaces(double value)
        {
            // The fourth GetBits element holds the decimal's scale in its third byte, which is the
            // fractional digit count: 0.25 gives 2 and 100 gives 0.
            int[] bits = decimal.GetBits(Convert.ToDecimal(value));
            return BitConverter.GetBytes(bits[DecimalBit])[ExponentBit];
        }

        public static double RoundToDecimalPlace(double number, int decimalPlaces)
        {
            // A negative place count is passed on one step further from zero, so -2 rounds to
            // three fractional digits.
            if (decimalPlaces < 0)
            {
                return TruncateDecimalPlaces(number, decimalPlaces - 1);
            }

            return Round(number, decimalPlaces);
        }

        public static double TruncateDecimalPlaces(double number, int decimalPlaces)
        {
            decimalPlaces = Math.Abs(decimalPlaces);

            // Capped at 15 because Math.Round throws for more digits; the value is rounded, not
            // cut off.
            decimalPlaces = (decimalPlaces > MaxPlaces) ? MaxPlaces : decimalPlaces;

            return Math.Round(number, decimalPlaces);
        }

        public static double RoundStepIncrementToNearestNeighbour(double stepIncrement, int decimalPlaces)
        {
            // Snaps to the nearest multiple of five times 10^decimalPlaces, so 237 with 1 becomes
            // 4.74 × 50, rounded to 250.
            double scalingFactor = Math.Pow(Base10, decimalPlaces) * ScaleFactor;
            return Math.Round(stepIncrement / scalingFactor, MidpointRounding.AwayFromZero) * scalingFactor;
        }

        public static bool IsLineGreaterThanSubPixel(Point startPoint, Point endPoint)
        {
            // A span of at least two units on either axis is enough.
            return Math.Abs(endPoint.X - startPoint.X) >= SubPixelThreshold ||
                   Math.Abs(endPoint.Y - startPoint.Y) >= SubPixelThreshold;
        }

        private static double Round(double number, int decimalPlaces)
        {
            // Rounds to multiples of 10^(decimalPlaces-1) with banker's rounding: 237 with 2 gives
            // 240, and 25 with 2 gives 20.
            double scalingFactor = Math.Pow(Base10, decimalPlaces - 1);
            return scalingFactor * Math.Round(number / scalingFactor);
        }
    }
}
