/*
 * Maps a number to a colour by linear blending between two or three colour stops. The three-stop
 * overload clamps the value to the outer range. It then compares the value with the mid value to
 * choose the lower or upper half, and calls the two-stop overload, which blends each ARGB channel
 * by the value's fraction of that half.
 */
using System.Windows.Media;

namespace ObriRia.UI.Controls.Helpers
{
    public static class ColorHelper
    {

        public static Color GetInterpolatedColorForValue(double value, double startValue, double stopValue, Color startColor, Color endColor)
        {
            // Example: value 5 between 0 and 10 gives 0.5, so each channel lands halfway between
            // the two colours.
            double percent = (value - startValue) / (stopValue - startValue);

            double aStep = startColor.A + (endColor.A - startColor.A) * percent;
            double rStep = startColor.R + (endColor.R - startColor.R) * percent;
            double gStep = startColor.G + (endColor.G - startColor.G) * percent;
            double bStep = startColor.B + (endColor.B - startColor.B) * percent;

            // The casts drop fractions; for example, a channel of 127.5 becomes 127.
            return Color.FromArgb((byte)aStep, (byte)rStep, (byte)gStep, (byte)bStep);
        }

        public static Color GetInterpolatedColorForValue(double value, double startValue, double midValue, double stopValue, Color startColor, Color midColor, Color endColor)
        {
            double originalValue = value;
            if (value < startValue)
            {
                originalValue = startValue;
            }
            if (value > stopValue)
            {
                originalValue = stopValue;
            }

            // A value equal to midValue takes the upper half at fraction 0, which yields exactly
            // midColor.
            if (originalValue < midValue)
            {
                return GetInterpolatedColorForValue(originalValue, startValue, midValue, startColor, midColor);
            }
            else
            {
                return GetInterpolatedColorForValue(originalValue, midValue, stopValue, midColor, endColor);
            }
        }
    }
}
