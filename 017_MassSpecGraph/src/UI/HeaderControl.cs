/*
 * Draws a title string vertically centred in its render area and, when given a combo box, keeps
 * that box in step with a data series collection. The constructor wires both handlers only when a
 * combo box is supplied. Collection data changes rebuild the box's items with a synthetic "all"
 * entry at index 0, and selection changes write the chosen series back to the collection's
 * SelectedSeries. Resizing stores the new size and invalidates the visual, so OnRender centres the
 * text against the current height.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MassSpecGraph.UI
{
    internal class HeaderControl : HeaderControlBase
    {
        private const double TextPadding = 10;
        private Size size;
        private String title;
        private FontFamily fontFamily;
        private int fontSize;
        private Brush color;
        private Series.DataSeriesCollection dataSeries;

        private System.Windows.Controls.ComboBox seriesSelection;

        protected Size Size
        {
            get { return size; }
            set { size = value; }
        }

        internal override String Title
        {
            set { title = value; }
            get { return title; }
        }

        public HeaderControl(Series.DataSeriesCollection dataSeries, 
            String title, FontFamily font, int fontSize, Brush color, System.Windows.Controls.ComboBox seriesSelection)
        {
            this.title = title;
            this.fontFamily = font;
            this.fontSize = fontSize;
            this.color = color;
            this.dataSeries = dataSeries;
            this.seriesSelection = seriesSelection;
            if (seriesSelection != null)
            {                
                seriesSelection.SelectionChanged += seriesSelection_SelectionChanged;
                // DataChanged is subscribed only inside this check, so its handler can use
                // seriesSelection without testing for null.
                dataSeries.DataChanged += dataSeries_DataChanged;
            }
        }

        void seriesSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the synthetic all-series entry and -1 means nothing is selected (as after
            // Items.Clear), so both set SelectedSeries to null.
            if (seriesSelection.SelectedIndex > 0)
            {
                dataSeries.SelectedSeries = (Series.SeriesBase)e.AddedItems[0];
            }
            else
            {
                dataSeries.SelectedSeries = null;
            }
        }

        void dataSeries_DataChanged(object sender, EventArgs e)
        {
            // With zero or one series there is nothing to choose between, so the box is hidden and
            // Collapsed also removes it from layout.
            if (dataSeries.Count > 1)
            {
                seriesSelection.Visibility = Visibility.Visible;                
                // Clearing first keeps entries from piling up across repeated data changes; the
                // placeholder entry is rebuilt each time.
                seriesSelection.Items.Clear();
                Series.PointSeries allSeries = new Series.PointSeries();
                allSeries.Title = "- All Series -";
                allSeries.VisualizationType.Color = Brushes.Black;
                seriesSelection.Items.Add(allSeries);
                foreach (Series.SeriesBase series in dataSeries)
                {
                    seriesSelection.Items.Add(series);
                }
                // After Clear the index is -1, so moving to 0 raises SelectionChanged, which
                // resets SelectedSeries to null.
                seriesSelection.SelectedIndex = 0;
            }
            else
            {
                seriesSelection.Visibility = Visibility.Collapsed;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // The stored size is what OnRender reads to centre the text vertically.
            size = sizeInfo.NewSize;
            this.ForceRender();
        }
 
        public override void ForceRender()
        {
            this.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            FormattedText formattedText = new FormattedText(
                title,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(this.fontFamily.Source),
                fontSize, color);
            // For example, a height of 40 and a text height of 16 give a top offset of 40/2 - 16/2
            // = 12.
            drawingContext.DrawText(formattedText, new Point(0, Size.Height / 2 - formattedText.Height / 2));
            // The control's height follows the text: a text height of 16 plus the padding of 10
            // gives 26.
            Height = formattedText.Height + TextPadding;
        }
    }
}
