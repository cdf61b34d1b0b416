using System;
using System.Collections.Generic;
using System.Linq;
using MassSpecGraph.Axis;
using MassSpecGraph.Series;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Label;
using System.Windows.Shapes;
using MassSpecGraph.UI;

namespace MassSpecGraph.Renderer
{
    /// <summary>
    /// Renders chart labels
    /// </summary>
    /// <remarks>
    /// Responsible for rendering labels on charts.  Labels are displayed as white text
    /// with a transparent (custom) background color.  Labels can not overlap each other
    /// horizontally.
    /// </remarks>
    class LabelRenderer : IRenderer
    {
        protected const double TextXPadding = 3.0;
        protected const double TextYPadding = 2.0;
        protected const double NormalOpacity = 0.6;
        protected const double PopupOpacity = 0.9;
        protected const double SelectedOpacity = 0.95;

        protected Canvas canvas;
        protected DataSeriesCollection dataSeries;
        protected CanvasPlotControl control;
        protected ILabelProvider labelProvider;

        public LabelRenderer(CanvasPlotControl control, Canvas canvas, DataSeriesCollection dataSeries, LabelArrangement arragement)
        {
            this.control = control;
            this.canvas = canvas;
            this.dataSeries = dataSeries;

            if (arragement == LabelArrangement.OnData)
                labelProvider = new DefaultLabelProvider();
            else        // arrange labels on the top of the plot; does not respect label priority
                labelProvider = new TopLabelProvider();
        }

        /// <summary>
        /// Renders labels and ion series labels
        /// </summary>
        /// <remarks>
        /// Depending on x-space between the labels, there might be an offset from the center of the data
        /// point.  In that case, a line is drawn from the data point down to the label.
        /// The label background is colored by the label's own color if it has one, otherwise by the
        /// series color.  Label positions are determined by the LabelProvider.
        /// </remarks>
        /// <param name="series">Current data series being rendered</param>
        /// <param name="screenSize">Screen area size to draw to</param>
        public virtual void Render(SeriesBase series, System.Windows.Size screenSize)
        {
            LabelCollection labelSet = null;
            if (dataSeries.ShowIonSeriesLabels)
            {
                labelSet = series.IonSeriesList;
            }
            else
                labelSet = series.PeakList;

            labelProvider.ProcessLabels(labelSet, series, screenSize, dataSeries.VisibleXRange, dataSeries.VisibleYRange);

            // Highlighted labels sort last (false before true), so they are added to the canvas
            // last and draw on top of the others. Labels with no LabelInfo or not visible are
            // skipped.
            IEnumerable<LabelBase> sortedLabels = labelSet.Where(item => item.LabelInfo != null && item.LabelInfo.IsVisible == true).OrderBy(item => item.IsHighlighted).ThenBy(item => item.LabelInfo.LabelScreenPoint.Y);

            foreach (LabelBase item in sortedLabels)
            {
                // When the selected-peak popup is on, the selected label is skipped here so it is
                // not drawn twice.
                if (dataSeries.ShowSelectedPeakPopup == false || (item != series.SelectedLabel && dataSeries.ShowSelectedPeakPopup == true))
                {
                    if (item.CustomViewType == null)
                    {
                        Brush fontBrush = System.Windows.Media.Brushes.White;
                        Brush backgroundBrush = GetBackgroundBrush(series, item);
                        Brush backgroundOutlineBrush = GetBackgroundOutlineBrush(series);

                        // Runs on every render and grows a nonzero XLabelOffset by TextXPadding
                        // each time, since the value is written back into LabelInfo.
                        SetLabelOffset(item);
                        FormattedText formattedText = new FormattedText(
                            item.ShortText,
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("Calibri"),
                            dataSeries.PeakFontSize,
                            System.Windows.Media.Brushes.White);
                        double boxWidth = formattedText.Width;
                        // Subtracting 2 trims the line spacing below the text so the box fits the
                        // glyphs more tightly.
                        double boxHeight = formattedText.Height - 2;

                        Path box;
                        if (item.IsHighlighted)
                        {
                            // Safe to change because GetBackgroundBrush returns a new or cloned
                            // brush, so the series brush is never altered.
                            backgroundBrush.Opacity = SelectedOpacity;
                            box = DrawLabelBox(item, boxWidth, boxHeight, backgroundBrush, System.Windows.Media.Brushes.Orange, 1);
                        }
                        else
                        {
                            box = DrawLabelBox(item, boxWidth, boxHeight, backgroundBrush, backgroundOutlineBrush, 0.5);
                        }

                        // The text block below is not hit-testable, so clicks fall through to the
                        // box and reach this handler.
                        box.MouseLeftButtonUp += LabelClicked;
                        
                        TextBlock text = DrawLabel(item, item.ShortText, item.LabelInfo.LabelScreenPoint.X + 1.5, item.LabelInfo.LabelScreenPoint.Y - 2);
                        text.IsHitTestVisible = false;
                    }
                    else
                    {
                        // DRAG OFFSET CHANGES
                        if (item.LabelInfo.YLabelOffset > 0)
                        {
                            Color color = Colors.Gray;
                            if (item.GetColor() != Colors.Transparent)
                                color = item.GetColor();

                            Line line = new Line();
                            line.StrokeDashArray = new DoubleCollection() { 3, 3 };
                            line.Stroke = new SolidColorBrush(color);
                            line.StrokeThickness = 0.5;
                            line.X1 = item.LabelInfo.LabelScreenPoint.X + item.LabelInfo.DesiredWidth / 2;
                            line.X2 = item.LabelInfo.PeakScreenPoint.X;
                            line.Y1 = item.LabelInfo.LabelScreenPoint.Y + item.LabelInfo.DesiredHeight;
                            line.Y2 = item.LabelInfo.PeakScreenPoint.Y;
                            canvas.Children.Add(line);
                        }

                        // The custom view type must have a public constructor that takes the label
                        // as its only argument, or this call throws.
                        Control itemControl = (Control)Activator.CreateInstance(item.CustomViewType, new object[] { item });
                        if (item.ToolTip != null)
                        {
                            itemControl.ToolTip = item.ToolTip;
                            ToolTipService.SetInitialShowDelay(itemControl, 0);
                            // Int32.MaxValue keeps the tooltip open for as long as the pointer
                            // stays over the view.
                            ToolTipService.SetShowDuration(itemControl, Int32.MaxValue);
                        }

                        // support user clicking on the control - user will be able to drag the item
                        // as well
                        itemControl.MouseLeftButtonUp += LabelClicked;
                        // pass the label object to the event handlers for dragging
                        itemControl.Tag = item;

                        Canvas.SetLeft(itemControl, item.LabelInfo.LabelScreenPoint.X);
                        Canvas.SetTop(itemControl, item.LabelInfo.LabelScreenPoint.Y);

                        canvas.Children.Add(itemControl);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a data point label
        /// </summary>
        /// <param name="text">Label text</param>
        /// <param name="xPosition">Label's X position in screen coords</param>
        /// <param name="yPosition">Label's Y position in screen coords</param>
        protected TextBlock DrawLabel(LabelBase label, string text, double xPosition, double yPosition)
        {
            TextBlock textBlock = new TextBlock();

            textBlock.Text = text;
            textBlock.FontSize = dataSeries.PeakFontSize;
            textBlock.FontFamily = new FontFamily("Calibri");
            textBlock.Foreground = System.Windows.Media.Brushes.White;
            // Tagging with the label lets RemoveEvents tell label elements apart.
            textBlock.Tag = label;

            Canvas.SetLeft(textBlock, xPosition);
            Canvas.SetTop(textBlock, yPosition);

            canvas.Children.Add(textBlock);

            return textBlock;
        }

        /// <summary>
        /// Draws a label box around a data series label
        /// </summary>
        /// <param name="label">Label to draw the box for</param>
        /// <param name="boxWidth">Width of the label box</param>
        /// <param name="boxHeight">Height of the label box</param>
        protected Path DrawLabelBox(LabelBase label, double boxWidth, double boxHeight, Brush backgroundBrush, Brush backgroundOutlineBrush, double borderThickness = 0.5)
        {
            // The path starts at the peak point and closes back to it, making a small pointer
            // below the box. A label offset from its peak gets a wider pointer (5 instead of 2).
            double tickOffset = 2;
            if (label.LabelInfo.YLabelOffset > 0) tickOffset = 5;

            Point startingPoint = label.LabelInfo.PeakScreenPoint;
            double tickSpaceStart = startingPoint.X - tickOffset;
            double tickSpaceEnd = startingPoint.X + tickOffset;

            double y = label.LabelInfo.LabelScreenPoint.Y + label.LabelInfo.DesiredHeight - 2;
            double yPlusHeight = y - boxHeight - 2;
            double xPlusWidth = label.LabelInfo.LabelScreenPoint.X + boxWidth + TextXPadding;

            // Clamps the pointer base to the box width. With X = 100, width 20 and tickOffset 2,
            // xPlusWidth is 123, so a peak at 130 gives a base from 121 to 123.
            tickSpaceStart = tickSpaceStart < label.LabelInfo.LabelScreenPoint.X ? label.LabelInfo.LabelScreenPoint.X: tickSpaceStart;
            tickSpaceStart = tickSpaceStart > xPlusWidth - tickOffset ? xPlusWidth  - tickOffset: tickSpaceStart;

            tickSpaceEnd = tickSpaceEnd > xPlusWidth ? xPlusWidth : tickSpaceEnd;
            tickSpaceEnd = tickSpaceEnd < label.LabelInfo.LabelScreenPoint.X + tickOffset ? label.LabelInfo.LabelScreenPoint.X + tickOffset: tickSpaceEnd;

            LineSegment[] labelBoxSegments = new LineSegment[]
            {
                new LineSegment(new Point(tickSpaceStart, y), true),
                new LineSegment(new Point(label.LabelInfo.LabelScreenPoint.X, y), true), // bottom left corner finish
                new LineSegment(new Point(label.LabelInfo.LabelScreenPoint.X, yPlusHeight), true), // top left corner finish
                new LineSegment(new Point(xPlusWidth, yPlusHeight), true), // top right corner finish
                new LineSegment(new Point(xPlusWidth, y), true),  // bottom right corner finish
                new LineSegment(new Point(tickSpaceEnd, y), true),
            };

            // The closed figure runs from the peak, along the bottom edge, round the box and back,
            // so one fill covers both the box and the pointer.
            PathFigure figure = new PathFigure(startingPoint, labelBoxSegments, true);
            PathGeometry geometry = new PathGeometry(new PathFigure[] { figure });
            Path path = new Path()
            {
                Data = geometry,
                Stroke = backgroundOutlineBrush,
                StrokeThickness = borderThickness,
                Fill = backgroundBrush,
                SnapsToDevicePixels = true,
                Tag = label,
                IsHitTestVisible = true
            };

            canvas.Children.Add(path);

            return path;
        }

        Brush GetBackgroundBrush(SeriesBase series, LabelBase label)
        {
            var labelColor = label.GetColor();

            // Transparent means the label has no colour of its own, so the series colour is used.
            // It is cloned so the opacity change does not affect the series brush.
            Brush backgroundBrush = labelColor == Colors.Transparent ? series.VisualizationType.Color.Clone() : new SolidColorBrush(labelColor);

            // When another series is selected, this series' labels are dimmed.
            if (dataSeries.SelectedSeries != null && series != dataSeries.SelectedSeries)
                backgroundBrush.Opacity = series.VisualizationType.DimmedPercentage;
            else
                backgroundBrush.Opacity = NormalOpacity;

            return backgroundBrush;
        }

        Brush GetBackgroundOutlineBrush(SeriesBase series)
        {
            // 2021-04-23: always make the label outline the same; it was getting confusing
            Brush backgroundOutlineBrush = new SolidColorBrush(Color.FromArgb(144, 255, 255, 255));

            if (dataSeries.SelectedSeries != null && series != dataSeries.SelectedSeries)
                backgroundOutlineBrush.Opacity = series.VisualizationType.DimmedPercentage;
            else
                backgroundOutlineBrush.Opacity = NormalOpacity;

            return backgroundOutlineBrush;
        }

        private static void SetLabelOffset(LabelBase peak)
        {
            // A zero offset is left alone, so only labels already pushed sideways get the extra
            // padding.
            if (peak.LabelInfo.XLabelOffset > 0)
            {
                peak.LabelInfo.XLabelOffset = peak.LabelInfo.XLabelOffset + TextXPadding;
            }
            else if (peak.LabelInfo.XLabelOffset < 0)
            {
                peak.LabelInfo.XLabelOffset = peak.LabelInfo.XLabelOffset - TextXPadding;
            }
        }

        private void LabelClicked(object sender, MouseButtonEventArgs e)
        {
            LabelBase label = ((FrameworkElement)sender).Tag as LabelBase;
            SelectLabel(label);
            // Custom views are not redrawn here; only built-in boxes need a re-render to show the
            // highlight.
            if (label?.CustomViewType == null)
                control.ForceRender();

            // don't allow others to handle this
            e.Handled = true;
        }

        public bool RemoveEvents(FrameworkElement element)
        {
            // Every element this renderer adds that has a click handler carries a label Tag;
            // elements without a Tag are left to other renderers.
            if (element.Tag != null)
            {
                element.MouseLeftButtonUp -= new MouseButtonEventHandler(LabelClicked);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Highlights the clicked label
        /// </summary>
        /// <remarks>
        /// This finds the series the label belongs to first.  Only one selected label
        /// is retained.  If another label is clicked, the last label is unselected.
        /// </remarks>
        /// <param name="label">Label to highlight</param>
        private void SelectLabel(LabelBase label)
        {
            int index = 0;
            bool foundLabel = false;

            // A label that belongs to no series leaves the current selection unchanged.
            for (index = 0; index < dataSeries.Count; index++)
            {
                if (dataSeries[index].PeakList.Contains(label) || dataSeries[index].IonSeriesList.Contains(label))
                {
                    foundLabel = true;
                    break;
                }
            }

            if (foundLabel)
            {
                // The old selection is cleared in every series before the new one is set, so at
                // most one label stays selected across the chart.
                ClearPreviouslySelectedPeak();
                dataSeries[index].SelectedLabel = label;
            }
        }

        /// <summary>
        /// Clears previously selected peak in all series
        /// </summary>
        private void ClearPreviouslySelectedPeak()
        {
            foreach (SeriesBase series in dataSeries)
            {
                series.ClearLabelSelection();
            }
        }
    }
}
