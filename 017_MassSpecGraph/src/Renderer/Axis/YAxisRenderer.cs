/*
 * Draws the Y axis line down the right edge of its area and a vertical title centred on the area's
 * height. When the tick spacing gives a multiplier above 1 and below 10000, the title gets a
 * "(10^n)" suffix. YAxisTicksRenderer divides its tick labels by 10 to the power of that same
 * multiplier.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MassSpecGraph.Renderer.Axis
{
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Visualization;

    /// <summary>
    /// Renders the Y axis for a <see cref="LineGraph"/>.
    /// </summary>
    internal class YAxisRenderer : IAxisRenderer
    {
        private MassSpecGraph.Axis.LinearAxis axis;

        private DataSeriesCollection dataSeries;

        private const int TextPadding = 10;

        public YAxisRenderer(MassSpecGraph.Axis.LinearAxis axis, DataSeriesCollection dataSeries)
        {
            this.axis = axis;
            this.dataSeries = dataSeries;
        }

        public void Render(VisualCollection collection, DrawingContext drawingContext, MassSpecGraph.Axis.TickCollection majorTicks, Size screenSize)
        {
            this.DrawAxisLine(drawingContext, screenSize);
            this.DrawAxisTitle(drawingContext, screenSize, majorTicks);
        }

        private void DrawAxisLine(DrawingContext drawingContext, Size screenSize)
        {
            drawingContext.DrawLine(new Pen(this.axis.LineColor, 1.0), new Point(screenSize.Width, 0), new Point(screenSize.Width, screenSize.Height));
        }

        private void DrawAxisTitle(DrawingContext drawingContext, Size screenSize, MassSpecGraph.Axis.TickCollection majorTicks)
        {
            // With fewer than two ticks the spacing stays 0 and is passed to GetMultiplier as it
            // is.
            double smallestTick = 0;

            if (majorTicks.Count > 1)
            {
                // This reads the gap between ticks the way YAxisTicksRenderer does, so the exponent
                // in the title matches the scaling applied to the tick labels.
                smallestTick = majorTicks[1] - majorTicks[0];
            }

            var multiplier = MassSpecGraph.Axis.LinearAxis.GetMultiplier(smallestTick);

            var title = this.axis.Title;
            // A multiplier of 3 turns the title "T" into "T (10^3)"; a multiplier of 1 or less
            // adds nothing.
            if (multiplier > 1 && multiplier < 10000)
            {
                title += " (10^" + multiplier + ")";
            }

            var formattedText = new FormattedText(
                title,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(this.axis.FontFamily.Source),
                this.axis.TitleFontSize,
                this.axis.TitleColor);

            // Rotating by -90 degrees about the text's own anchor makes the title read from bottom
            // to top while it stays at x = 5 (TextPadding - 5).
            var rotateTransform = new RotateTransform
                                  {
                                      Angle = -90, CenterX = TextPadding - 5, CenterY = screenSize.Height / 2.0 + formattedText.Width / 2.0
                                  };
            drawingContext.PushTransform(rotateTransform);

            // Anchoring at height/2 + textWidth/2 centres the title: with a height of 300 and text
            // 100 wide, it runs from y = 200 up to y = 100.
            drawingContext.DrawText(
                formattedText,
                new Point((TextPadding - 5), screenSize.Height / 2.0 + (formattedText.Width / 2.0)));

            // Pop removes the rotation so that later drawing on this context is not rotated.
            drawingContext.Pop();
        }
    }
}
