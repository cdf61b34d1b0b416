/*
 * Tests MassSpecGraph's major tick calculation, reached by reflection, and its conversions between
 * data values and screen pixels for a given visible range and length.
 */
using System.Collections.Generic;
using System.Reflection;
using MassSpecGraph.Series;
using Xunit;

namespace SelvaTor.Tests.Graph
{
    public class GraphAxisTests
    {
        // The tick logic is internal to MassSpecGraph, and the assembly's WPF ThemeInfo attribute
        // keeps Mono from reading an InternalsVisibleTo, so it is reached through reflection.
        private static IList<double> MajorTicks(DataRange range, double screenLength, double spacing, out int decimalPlaces)
        {
            var provider = typeof(DataRange).Assembly.GetType("MassSpecGraph.Axis.TickProvider");
            var ticks = provider.GetMethod("CalculateMajorTicks").Invoke(null, new object[] { range, screenLength, spacing });
            decimalPlaces = (int)ticks.GetType().GetProperty("DecimalPlaces").GetValue(ticks);
            return (IList<double>)ticks;
        }

        [Fact]
        public void TicksCoverThePaddedRangeWithARoundStep()
        {
            int decimalPlaces;
            // A range of 1000 on 500 px with spacing 50 gives steps of 100 and eleven ticks from 0
            // to 1000.
            var ticks = MajorTicks(new DataRange(0, 1000), 500, 50, out decimalPlaces);

            Assert.Equal(new double[] { 0, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000 }, ticks);
            Assert.Equal(0, decimalPlaces);
        }

        [Fact]
        public void FractionalTicksCarryTheirDecimalPlaces()
        {
            int decimalPlaces;
            var ticks = MajorTicks(new DataRange(0, 1), 500, 50, out decimalPlaces);

            Assert.Equal(11, ticks.Count);
            Assert.Equal(0.7, ticks[7]);
            Assert.Equal(1.0, ticks[10]);
            Assert.Equal(-1, decimalPlaces);
        }

        [Fact]
        public void ScreenConversionFollowsTheVisibleRange()
        {
            var range = new DataRange(100, 200);

            // The mapping is linear. (150 - 100) / 100 * 500 = 250 px, 50 px maps back to 100 + 50
            // / 500 * 100 = 110, and a step of 20 spans 20 / 100 * 500 = 100 px.
            Assert.Equal(250, DataPointConverter.ToScreenValue(150, range, 500));
            Assert.Equal(110, DataPointConverter.ToDataPoint(50, 500, range));
            Assert.Equal(100, DataPointConverter.ToScreenStepSize(20, range, 500));

            // Zooming out: the span follows the new end.
            range.End = 300;
            // With the range now 100 to 300, (200 - 100) / 200 * 500 = 250.
            Assert.Equal(250, DataPointConverter.ToScreenValue(200, range, 500));
        }
    }
}
