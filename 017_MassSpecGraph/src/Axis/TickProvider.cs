/*
 * Turns a data range and a screen length into major tick values. It fits as many steps as the
 * minimum spacing allows and rounds the step to its power-of-ten magnitude. It then snaps the step
 * to a multiple of five, rounds the start, pads the end by five percent and steps between them.
 */
using MassSpecGraph.Series;

namespace MassSpecGraph.Axis
{
    internal static class TickProvider
    {
        private const double BarSpacer = 10;
        private const double AxisPadding = .05;

        public static int NumberOfTicks(double screenLength, double minimumMajorTickSpace)
        {
            // Truncates, so 500 over 80 yields 6; a zero spacing gives infinity, which
            // Convert.ToInt32 rejects with an overflow.
            return System.Convert.ToInt32(System.Math.Truncate(screenLength / minimumMajorTickSpace));
        }

        /// <summary>
        /// Example: Start 0, End 1000, Delta 1000, length 500 and spacing 80 give 6 ticks and a
        /// step of 166.67 at magnitude 2. The step rounds to 170 and snaps to 150, the end pads to
        /// 1050, and the ticks are 0, 150 up to 900.
        /// </summary>
        public static TickCollection CalculateMajorTicks(DataRange range, double screenLength, double minimumMajorTickSpace)
        {
            int startingStepDecimalPlaces = Calculator.GetStepDecimalPlaces(range.Delta);
            int nTicks = NumberOfTicks(screenLength, minimumMajorTickSpace);

            double stepIncrement = range.Delta / nTicks;

            int initialStepDecimalPlaces = Calculator.GetStepDecimalPlaces(stepIncrement);
            // Pushed one step further from zero; BuildTickCollection keeps its absolute value as
            // the fractional digits of each tick.
            int stepDecimalPlaces = (initialStepDecimalPlaces < 0) ? initialStepDecimalPlaces - 1 : initialStepDecimalPlaces + 1;

            stepIncrement = Calculator.RoundToDecimalPlace(stepIncrement, initialStepDecimalPlaces);
            stepIncrement = Calculator.RoundStepIncrementToNearestNeighbour(stepIncrement, initialStepDecimalPlaces - 1);
            double start = Calculator.RoundToDecimalPlace(range.Start, startingStepDecimalPlaces);
            double end = GetPaddedAxisEnd(range, initialStepDecimalPlaces);

            TickCollection result = BuildTickCollection(stepIncrement, stepDecimalPlaces, start, end);
            return result;
        }

        private static TickCollection BuildTickCollection(double stepIncrement, int decimalPlaces, double start, double end)
        {
            TickCollection result = new TickCollection();
            // Re-rounding each tick after the addition stops floating-point drift. The
            // stepIncrement > 0 test turns a zero, negative or NaN step into an empty collection
            // instead of an endless loop.
            for (double tickValue = start; tickValue < end && stepIncrement > 0; tickValue = Calculator.TruncateDecimalPlaces(tickValue, decimalPlaces))
            {
                result.Add(tickValue);
                tickValue += stepIncrement;
            }

            return result;
        }

        private static double GetPaddedAxisEnd(DataRange range, int decimalPlaces)
        {
            return Calculator.RoundToDecimalPlace(range.End + (range.Delta * AxisPadding), decimalPlaces);
        }
    }
}
