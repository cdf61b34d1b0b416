/*
 * Draws the X axis line along the top edge of its area and the axis title centred near the bottom,
 * using the line colour, font, title size and title colour of the LinearAxis given to the
 * constructor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MassSpecGraph.Renderer.Axis
{
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Visualization;

    /// <summary>
    /// Renders the X axis for a <see cref="LineGraph"/>.
    /// </summary>
    internal class XAxisRenderer : IAxisRenderer
    {
        private MassSpecGraph.Axis.LinearAxis axis;

        private DataSeriesCollection dataSeries;

        private const int TextPadding = 10;

        public XAxisRenderer(MassSpecGraph.Axis.LinearAxis axis, DataSeriesCollection dataSeries)
        {
            this.axis = axis;
            this.dataSeries = dataSeries;
        }

        public void Render(VisualCollection collection, DrawingContext drawingContext, MassSpecGraph.Axis.TickCollection majorTicks, Size screenSize)
        {
            this.DrawAxisLine(drawingContext, screenSize);
            this.DrawAxisTitle(drawingContext, screenSize);
        }

        private void DrawAxisLine(DrawingContext drawingContext, Size screenSize)
        {
            // y = 0 is the top of the area, so the axis line runs along the top and the title sits
            // below it.
            drawingContext.DrawLine(new Pen(this.axis.LineColor, 1.0), new Point(-1, 0), new Point(screenSize.Width, 0));
        }

        private void DrawAxisTitle(DrawingContext drawingContext, Size screenSize)
        {
            var formattedText = new FormattedText(
                this.axis.Title,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(this.axis.FontFamily.Source),
                this.axis.TitleFontSize,
                this.axis.TitleColor);

            // Centres the title horizontally: with a width of 400 and text 60 wide, x = 170. The
            // text's bottom sits TextPadding (10) above the area's bottom.
            drawingContext.DrawText(
                formattedText,
                new Point((screenSize.Width-formattedText.Width)/2, screenSize.Height - TextPadding - formattedText.Height));
        }
    }
}
