/*
 * Draws the tick marks and tick labels that hang down from the X axis line at y = 0. Render picks
 * one of two layouts. When the first series is a bar chart and the axis shows names, ticks follow
 * the bar layout and are labelled with each point's name. Otherwise ticks are placed from the
 * first two tick values and labelled with numbers, with minor ticks between them. Positions come
 * from DataPointConverter against the series collection's visible X range.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MassSpecGraph.Axis;

namespace MassSpecGraph.Renderer.Axis
{
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Visualization;

    /// <summary>
    /// Renders the horizontal axis ticks and the tick values for a <see cref="LineGraph"/>.
    /// </summary>
    internal class XAxisTicksRenderer : IAxisRenderer
    {
        /// <summary>
        /// The size of the major tick marks on xAxis, in units.
        /// </summary>
        private const double MajorTickSize = 7.0;

        /// <summary>
        /// The size of the minor tick marks on xAxis, in units.
        /// </summary>
        private const double MinorTickSize = 4.0;

        /// <summary>
        /// Number of minor ticks between major tick marks.
        /// </summary>
        private const int NumberOfMinorTicks = 5;

        private MassSpecGraph.Axis.LinearAxis axis;

        private DataSeriesCollection dataSeries;

        private const int TextPadding = 10;

        public XAxisTicksRenderer(MassSpecGraph.Axis.LinearAxis axis, DataSeriesCollection dataSeries)
        {
            this.axis = axis;
            this.dataSeries = dataSeries;
        }

        public void Render(VisualCollection collection, DrawingContext drawingContext, MassSpecGraph.Axis.TickCollection majorTicks, Size screenSize)
        {
            // One pen is shared by every major and minor tick drawn in this call.
            var pen = new Pen(this.axis.TickColor, 1.0);

            // Bar names are used only when the first series is drawn as bars and ShowNames is set.
            // This reads dataSeries[0] only when the collection is not empty.
            if (majorTicks.Count > 0 && this.axis.ShowNames && this.dataSeries.Count > 0 && this.dataSeries[0].VisualizationType is BarChartVisualization)
            {
                this.DrawNamedTicks(drawingContext, majorTicks, screenSize, pen);
            }
            else if (majorTicks.Count > 1)
            {
                // The numeric layout needs at least two ticks because the spacing comes from the
                // first pair; with fewer, nothing is drawn.
                this.DrawNumericTicks(drawingContext, majorTicks, screenSize, pen);
            }
        }

        /// <summary>
        /// Places one tick per bar: the width left over after count + 1 gaps of BarSpacing is split
        /// evenly among the points.
        /// </summary>
        private void DrawNamedTicks(DrawingContext drawingContext, TickCollection majorTicks, Size screenSize, Pen pen)
        {
            var series = this.dataSeries[0];

            var barWidth = ((BarChartVisualization)series.VisualizationType).BarSpacing;
            // With a width of 500, 4 points and BarSpacing 20: (500 - 100) / 4 = 100, xStart = 20
            // + 50 = 70, and each step is 120.
            var barSpacing = (screenSize.Width - (series.Count + 1) * barWidth) / series.Count;

            var xStart = barWidth + (barSpacing / 2);
            var stepSize = barSpacing + barWidth;

            var xPosition = DataPointConverter.ToScreenValue(majorTicks[0], this.dataSeries.VisibleXRange, screenSize.Width);
            xPosition += xStart;
            for (var i = 0; i < majorTicks.Count; i++)
            {
                // Off-screen ticks are skipped but still advance the position, so the later ticks
                // stay aligned.
                if (xPosition >= 0 && xPosition <= screenSize.Width)
                {
                    this.DrawMajorTick(drawingContext, majorTicks, i, pen, xPosition, majorTicks[i], screenSize);
                }
                
                // next tick on the axis
                xPosition += stepSize;
            }
        }

        /// <summary>
        /// Assumes evenly spaced ticks: the screen step comes from the first two values and is
        /// added once per tick.
        /// </summary>
        private Size DrawNumericTicks(DrawingContext drawingContext, TickCollection majorTicks, Size screenSize, Pen pen)
        {
            var xPosition = DataPointConverter.ToScreenValue(majorTicks[0], this.dataSeries.VisibleXRange, screenSize.Width);
            var stepSize = DataPointConverter.ToScreenStepSize(majorTicks[1] - majorTicks[0], this.dataSeries.VisibleXRange, screenSize.Width);
            // For example, a screen step of 100 gives minor ticks every 20 units.
            var minorStepSize = stepSize / NumberOfMinorTicks;

            // Covers the interval before the first major tick, which the loop below does not
            // reach.
            this.DrawInitialMinorTicks(drawingContext, screenSize, pen, xPosition, stepSize, minorStepSize);

            for (var i = 0; i < majorTicks.Count; i++)
            {
                if (xPosition >= 0 && xPosition <= screenSize.Width)
                {
                    this.DrawMajorTick(drawingContext, majorTicks, i, pen, xPosition, majorTicks[i], screenSize);
                }
                
                // Minor ticks after each major tick are drawn even when that major tick is off
                // screen; each minor tick is clipped on its own.
                this.DrawMinorTicks(drawingContext, xPosition, minorStepSize, pen, screenSize);

                // next tick on the axis
                xPosition += stepSize;
            }
            return screenSize;
        }

        private void DrawInitialMinorTicks(
            DrawingContext drawingContext,
            Size screenSize,
            Pen pen,
            double xPosition,
            double stepSize,
            double minorStepSize)
        {
            // this should only happen the first time we draw a tick on the axis
            if (xPosition > 0)
            {
                // Starts one full step to the left so the partial interval between 0 and the first
                // tick gets its minor ticks; when the first tick is at or left of 0, the main loop
                // already covers that range.
                this.DrawMinorTicks(drawingContext, xPosition - stepSize, minorStepSize, pen, screenSize);
            }
        }

        /// <summary>
        /// Builds the label text, draws a line MajorTickSize long down from the axis, and centres
        /// the text just below the line.
        /// </summary>
        private void DrawMajorTick(
            DrawingContext drawingContext,
            TickCollection majorTicks,
            int tickIndex,
            Pen pen,
            double xPosition,
            double tick,
            Size screenSize)
        {
            String tickText;
            if (this.axis.ShowNames
                && this.dataSeries.Count > 0
                && this.dataSeries[0].VisualizationType is BarChartVisualization)
            {
                // tickIndex picks the point, so tick i is named after the i-th data point of the
                // first series; the cast requires those points to be NamedDataPoint.
                tickText = ((NamedDataPoint)this.dataSeries[0].GetDataPoint(tickIndex)).Name;
            }
            else
            {
                // A negative DecimalPlaces sets a fixed digit count from its absolute value: -2
                // gives format F2, so 3.14159 shows as 3.14. Otherwise the invariant default
                // format is used.
                tickText = majorTicks.DecimalPlaces < 0 ? 
                    tick.ToString("F"+Math.Abs(majorTicks.DecimalPlaces), CultureInfo.InvariantCulture) :
                    tick.ToString(CultureInfo.InvariantCulture);
            }

            var formattedText = new FormattedText(
                tickText,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(this.axis.FontFamily.Source),
                this.axis.TickFontSize,
                this.axis.TickTextColor);

            drawingContext.DrawLine(pen, new Point(xPosition, 0), new Point(xPosition, MajorTickSize));

            // Text that would run past the right edge is left out while the tick line stays; only
            // the right edge is checked.
            if (xPosition + (formattedText.Width / 2.0) <= screenSize.Width)
            {
                drawingContext.DrawText(
                    formattedText,
                    new Point(
                        xPosition - (formattedText.Width / 2.0),
                        MajorTickSize + 1));
            }
        }

        private void DrawMinorTicks(
            DrawingContext drawingContext,
            double xPosition,
            double minorStepSize,
            Pen pen,
            Size screenSize)
        {
            // draw the minor ticks in between the major ticks
            for (var counter = 1; counter < NumberOfMinorTicks; counter++)
            {
                // counter runs from 1 to 4, giving four minor ticks that split the interval into
                // five parts.
                var xCoord = xPosition + (minorStepSize * counter);

                // these ticks are below the zero point so we don't display them
                if (xCoord >= 0 && xCoord <= screenSize.Width)
                {
                    drawingContext.DrawLine(
                        pen,
                        new Point(xCoord, 0),
                        new Point(xCoord, counter == 5 ? MajorTickSize - 1.0 : MinorTickSize));
                }
            }
        }

        /// <summary>
        /// Draws a lone "0" label centred on x = 0, with a tick drawn by a thinner 0.5 pen.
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
                new Point(-formattedText.Width/2.0, MajorTickSize + 1));
            drawingContext.DrawLine(
                new Pen(this.axis.TickColor, 0.5),
                new Point(0, 0),
                new Point(0, MajorTickSize));
        }
    }
}
