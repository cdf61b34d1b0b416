using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MassSpecGraph.Renderer.Axis
{
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Visualization;

    /// <summary>
    /// Renders the vertical axis ticks and the tick values for a <see cref="LineGraph"/>.
    /// </summary>
    internal class YAxisTicksRenderer : IAxisRenderer
    {
        /// <summary>
        /// The size of the major tick marks on yAxis, in units.
        /// </summary>
        private const double MajorTickSize = 7.0;

        /// <summary>
        /// The size of the minor tick marks on yAxis, in units.
        /// </summary>
        private const double MinorTickSize = 4.0;

        /// <summary>
        /// Number of minor ticks between major tick marks.
        /// </summary>
        private const int NumberOfMinorTicks = 5;

        private MassSpecGraph.Axis.LinearAxis axis;

        private DataSeriesCollection dataSeries;

        private const int TextPadding = 10;

        public YAxisTicksRenderer(MassSpecGraph.Axis.LinearAxis axis, DataSeriesCollection dataSeries)
        {
            this.axis = axis;
            this.dataSeries = dataSeries;
        }

        public void Render(VisualCollection collection, DrawingContext drawingContext, MassSpecGraph.Axis.TickCollection majorTicks, Size screenSize)
        {
            var powerOfTen = GetPowerOfTenForAxis(majorTicks);

            var pen = new Pen(this.axis.TickColor, 1.0);

            if (majorTicks.Count > 1)
            {
                // Tick positions are measured upward from the bottom edge; DrawMajorTick and
                // DrawMinorTicks flip them with screenSize.Height - y before drawing.
                var yPosition = DataPointConverter.ToScreenValue(majorTicks[0], this.dataSeries.VisibleYRange, screenSize.Height);
                // Only the gap between the first two ticks is read, so the step assumes evenly
                // spaced major ticks.
                var stepSize = DataPointConverter.ToScreenStepSize(majorTicks[1] - majorTicks[0], this.dataSeries.VisibleYRange, screenSize.Height);
                var minorStepSize = stepSize / NumberOfMinorTicks;

                // When the first major tick sits above the bottom edge, the minor ticks of the
                // interval below it are still drawn so the axis has no bare stretch at the bottom.
                this.DrawInitialMinorTicks(drawingContext, screenSize, pen, yPosition, stepSize, minorStepSize);

                // Minor ticks are drawn even when their major tick is off screen, because part of
                // that interval can still be visible.
                foreach (var tick in majorTicks)
                {
                    // these ticks are below the zero point so we don't display them
                    if (yPosition >= 0 && yPosition <= screenSize.Height)
                    {
                        this.DrawMajorTick(drawingContext, powerOfTen, pen, yPosition, tick, screenSize);
                    }

                    this.DrawMinorTicks(drawingContext, yPosition, minorStepSize, pen, screenSize);

                    // next tick on the axis
                    yPosition += stepSize;
                }
            }
            else
            {
                // this scenario is when we haven't received data yet
                // force a 0 tick to be there so that the user knows what they are looking at
                this.DrawZeroTickIfNoData(drawingContext, screenSize);
            }
        }

        private void DrawInitialMinorTicks(
            DrawingContext drawingContext,
            Size screenSize,
            Pen pen,
            double yPosition,
            double stepSize,
            double minorStepSize)
        {
            // this should only happen the first time we draw a tick on the axis
            if (yPosition > 0)
            {
                this.DrawMinorTicks(drawingContext, yPosition - stepSize, minorStepSize, pen, screenSize);
            }
        }

        /// <summary>
        /// Works out the divisor for tick labels from the tick spacing; with fewer than two ticks
        /// the spacing is taken as 0.
        /// </summary>
        private static double GetPowerOfTenForAxis(MassSpecGraph.Axis.TickCollection majorTicks)
        {
            var smallestTick = 0.0;
            if (majorTicks.Count > 1)
            {
                smallestTick = majorTicks[1] - majorTicks[0];
            }

            var multiplier = MassSpecGraph.Axis.LinearAxis.GetMultiplier(smallestTick);
            // A multiplier of 1 or less gives a divisor of 1, so values are shown unscaled. A
            // multiplier of 3 gives a divisor of 1000, so a tick of 5000 is shown as "5".
            var powerOfTen = multiplier > 1 ? Math.Pow(10, multiplier) : 1;


            return powerOfTen;
        }

        private void DrawMajorTick(DrawingContext drawingContext, double powerOfTen, Pen pen, double yPosition, double tick, Size screenSize)
        {
            drawingContext.DrawLine(pen, new Point(screenSize.Width - MajorTickSize, screenSize.Height - yPosition), new Point(screenSize.Width, screenSize.Height - yPosition));

            // The number uses the invariant culture, so the decimal separator is always '.',
            // whatever the user's locale.
            var formattedText = new FormattedText(
                (tick / powerOfTen).ToString(CultureInfo.InvariantCulture),
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(this.axis.FontFamily.Source),
                this.axis.TickFontSize,
                this.axis.TickTextColor);

            drawingContext.DrawText(
                formattedText,
                new Point(screenSize.Width - formattedText.Width - (TextPadding - 1), screenSize.Height - yPosition - (formattedText.Height / 2.0)));
        }

        private void DrawMinorTicks(DrawingContext drawingContext, double yPosition, double minorStepSize, Pen pen, Size screenSize)
        {
            // draw the minor ticks in between the major ticks
            for (var counter = 1; counter < NumberOfMinorTicks; counter++)
            {
                var yCoord = yPosition + (minorStepSize * counter);

                // these ticks are below the zero point so we don't display them
                if (yCoord >= 0 && yCoord <= screenSize.Height)
                {
                    drawingContext.DrawLine(pen, new Point(screenSize.Width - MinorTickSize, screenSize.Height - yCoord), new Point(screenSize.Width, screenSize.Height - yCoord));
                }
            }
        }

        /// <summary>
        /// Draws a single "0" label with a thinner tick at the bottom edge, so an empty chart still
        /// shows where zero is.
        /// </summary>
        private void DrawZeroTickIfNoData(DrawingContext drawingContext, Size screenSize)
        {
            var formattedText = new FormattedText(
                "0",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(this.axis.FontFamily.Source),
                this.axis.TickFontSize,
                this.axis.TickTextColor);

            drawingContext.DrawText(
                formattedText,
                new Point(screenSize.Width - formattedText.Width - (TextPadding - 1), screenSize.Height - (formattedText.Height / 2.0)));
            drawingContext.DrawLine(
                new Pen(this.axis.TickColor, 0.5),
                new Point(screenSize.Width - MajorTickSize, screenSize.Height),
                new Point(screenSize.Width, screenSize.Height));
        }
    }
}
