/*
 * Draws a bold text label centred on a data x, with its bottom edge resting on a data y. The
 * constructor builds a FormattedText that is used only to measure the label's width and height.
 * Render then places a matching TextBlock, clamping it vertically to the surface.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class TextAnnotation : PlotAnnotationBase
    {
        private string font;
        private double fontSize;
        private Color color;
        private string label;
        private FormattedText formattedText;

        public TextAnnotation(string label, Color color, string font, double fontSize, double x, double y)
        {
            formattedText = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(font), fontSize, new SolidColorBrush(color));
            formattedText.SetFontWeight(FontWeights.Bold);

            this.label = label;
            this.color = color;
            this.font = font;
            this.fontSize = fontSize;
            Start = new Point(x, y);
        }

        internal override void Render(Canvas canvas, DataSeriesCollection series, Size screenSize)
        {
            TextBlock textBlock = new TextBlock
            {
                FontFamily = new FontFamily(font),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Text = label,
                Foreground = new SolidColorBrush(color)
            };

            // The x is shifted left by half the text width to centre it; the test applies to that
            // left edge, so a label near the right end is kept only while its left edge is within
            // the width.
            double screenX = DataPointConverter.ToScreenValue(Start.X, series.VisibleXRange, screenSize.Width) - formattedText.Width / 2;
            if (!(screenX >= 0 && screenX <= screenSize.Width))
            {
                return;
            }

            Canvas.SetLeft(textBlock, screenX);
            canvas.Children.Add(textBlock);

            // Subtracting the text height places the TextBlock's top so its bottom sits at the
            // data y.
            double screenY = screenSize.Height - formattedText.Height - DataPointConverter.ToScreenValue(Start.Y, series.VisibleYRange, screenSize.Height);

            // A label below the surface is lifted so its bottom meets the lower edge, and one
            // above it is pinned to 0.
            screenY = screenY > screenSize.Height ? screenSize.Height - formattedText.Height : screenY;
            screenY = screenY <= 0 ? 0 : screenY;

            Canvas.SetTop(textBlock, screenY);
        }
    }
}
