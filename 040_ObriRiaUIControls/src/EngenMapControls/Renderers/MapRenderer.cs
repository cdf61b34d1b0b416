/*
 * Draws a heat map onto a DrawingContext and then resizes the owning Canvas so that all of it
 * fits. Render first measures the widest row label and the tallest column header, so that the rows
 * and headers line up. It then draws the right-aligned row labels and walks the data sets from
 * left to right. Each data set gets a bold header, a block of coloured cells and rotated time
 * labels below the block. The X position advances by each block's width, but never by less than
 * _minLabelWidth. Canvas Width and Height are set as a side effect of every Render call, including
 * the case where only a message is shown.
 */
using ObriRia.UI.Controls.Helpers;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriRia.UI.Controls.EngenMapControls.Renderers
{
    internal class MapRenderer
    {
        private readonly Canvas _canvas;
        private double _edgePadding = 20;
        private double _innerPadding = 10;
        /// <summary>
        /// Minimum horizontal space per data set; narrower blocks are centred inside this width so
        /// their headers still have room.
        /// </summary>
        private double _minLabelWidth = 70;

        public MapRenderer(Canvas canvas)
        {
            _canvas = canvas;
        }

        public void Render(DrawingContext drawingContext, EngenDataCollection data, MapControlProperties properties)
        {
            // When data is empty, both checks can match, and the second message replaces the
            // first. The second check is only skipped when data is null.
            FormattedText emptyResults = null;
            if (data == null || !data.Any())
            {
                emptyResults = GetLabelElement("No data.", properties);
            }
            if (data != null && !data.Labels.Any())
            {
                emptyResults = GetLabelElement("No peptides found.", properties);
            }
            if (emptyResults != null)
            {
                drawingContext.DrawText(emptyResults, new Point(_edgePadding, _edgePadding));
                // The canvas shrinks to the message plus _edgePadding on every side.
                _canvas.Height = emptyResults.Height + 2 * _edgePadding;
                _canvas.Width = emptyResults.Width + 2 * _edgePadding;
                return;
            }

            double maxPeptideLabelWidth = GetMaxPeptideLabelWidth(data, properties);
            double maxStateLabelHeight = GetMaxStateLabelHeight(data, properties);
            // Rows start below the tallest header. For example, with edge padding 20, a header
            // height of 30 and inner padding 10, the first row starts at Y 60.
            double currentY = _edgePadding + maxStateLabelHeight + _innerPadding;
            double currentX = _edgePadding;

            DrawPeptideLabels(drawingContext, new Point(currentX, currentY), maxPeptideLabelWidth, data, properties);

            // Two inner paddings separate the row label column from the first block.
            currentX += maxPeptideLabelWidth + 2 * _innerPadding;
            double maxHeight = 0;
            for (int i = 0; i < data.Count; i++)
            {
                EngenDataSet currentDataSet = data[i];
                double currentWidth = GetWidthForState(currentDataSet.StateName, data, properties);

                DrawStateLabel(drawingContext, new Point(currentX, _edgePadding), currentDataSet.StateName, Math.Max(currentWidth, _minLabelWidth), maxStateLabelHeight, properties);

                // The block is centred when it is narrower than the minimum. For example, a width
                // of 40 against 70 shifts it right by 70/2 - 40/2 = 15.
                double currentDataSetX = currentWidth >= _minLabelWidth ? currentX : currentX + _minLabelWidth / 2 - currentWidth / 2;
                double currentMapHeight = DrawDataSet(drawingContext, new Point(currentDataSetX, currentY), currentDataSet.StateName, currentWidth, data, properties);
                // Axis labels hang directly under the map block at the same X offset.
                double currentAxisHeight = DrawAxis(drawingContext, new Point(currentDataSetX, currentY + currentMapHeight), currentDataSet.StateName, data, properties);

                if (currentMapHeight + currentAxisHeight > maxHeight)
                {
                    maxHeight = currentMapHeight + currentAxisHeight;
                }

                currentX += Math.Max(currentWidth, _minLabelWidth);
                // Padding goes only between blocks, so only _edgePadding is added after the last
                // one.
                if (i < data.Count - 1)
                {
                    currentX += _innerPadding;
                }
            }

            // The height covers the tallest map plus its axis, with padding below.
            _canvas.Height = currentY + maxHeight + _innerPadding + _edgePadding;
            _canvas.Width = currentX + _edgePadding;
        }

        private void DrawPeptideLabels(DrawingContext drawingContext, Point point, double maxWidth, EngenDataCollection data, MapControlProperties properties)
        {
            for (int y = 0; y < data.Labels.Count; y++)
            {
                FormattedText peptideLabelElement = GetPeptideLabelElement(data.Labels[y], properties);
                // Labels are right-aligned against the column edge at point.X + maxWidth.
                double x = point.X + maxWidth - peptideLabelElement.Width;
                // Each label is centred vertically within its row of CellHeight.
                double currentY = point.Y + y * properties.CellHeight + (properties.CellHeight - peptideLabelElement.Height) / 2;
                Point currentPoint = new Point(x, currentY);
                drawingContext.DrawText(peptideLabelElement, currentPoint);
            }
        }

        private void DrawStateLabel(DrawingContext drawingContext, Point point, string stateName, double maxWidth, double maxHeight, MapControlProperties properties)
        {
            // The header wraps within the block width minus inner padding on both sides. Its font
            // size is then fixed at 10, whatever LabelFontSize says.
            FormattedText stateLabelElement = GetStateLabelElement(stateName, maxWidth - _innerPadding * 2, properties);
            stateLabelElement.SetFontSize(10);

            double x = point.X + (maxWidth - stateLabelElement.Width) / 2;
            // Headers are bottom-aligned within the band of height maxHeight, so short headers sit
            // just above the map.
            double y = point.Y + (maxHeight - stateLabelElement.Height);
            Point currentPoint = new Point(x, y);
            drawingContext.DrawText(stateLabelElement, currentPoint);
        }

        private double DrawDataSet(DrawingContext drawingContext, Point point, string stateName, double maxWidth, EngenDataCollection data, MapControlProperties properties)
        {
            for (int y = 0; y < data.Labels.Count; y++)
            {
                string label = data.Labels[y];
                // Values are looked up by state name and then by row label; the array length sets
                // the number of columns.
                double[] dataValues = data.StructuredData[stateName][label];

                for (int column = 0; column < dataValues.Length; column++)
                {
                    Point topLeft = new Point(point.X + column * properties.CellWidth, point.Y + (y * properties.CellHeight));
                    Point bottomRight = new Point(point.X + (column + 1) * properties.CellWidth, topLeft.Y + properties.CellHeight);
                    double cellValue = dataValues[column];

                    // NaN values get a thin gray cross instead of a fill; all other values get a
                    // colour interpolated between the min, mid and max settings.
                    if (!(double.IsNaN(cellValue)))
                    {
                        Color interpolatedColor = ColorHelper.GetInterpolatedColorForValue(cellValue, properties.MinValue, properties.MidValue, properties.MaxValue,
                                                                                            properties.MinColor, properties.MidColor, properties.MaxColor);
                        SolidColorBrush currentColor = new SolidColorBrush(interpolatedColor);
                        drawingContext.DrawRectangle(currentColor, null, new Rect(topLeft, bottomRight));
                    }
                    else
                    {
                        Point bottomLeft = new Point(topLeft.X, bottomRight.Y);
                        Point topRight = new Point(bottomRight.X, topLeft.Y);
                        drawingContext.DrawLine(new Pen(Brushes.Gray, 0.5), topLeft, bottomRight);
                        drawingContext.DrawLine(new Pen(Brushes.Gray, 0.5), bottomLeft, topRight);
                    }
                }
            }

            // The border width is the maxWidth passed in rather than the value count of each row,
            // so rows of other lengths may cross the outline.
            double height = properties.CellHeight * data.Labels.Count;
            drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point(point.X, point.Y), new Point(point.X + maxWidth, point.Y));
            drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point(point.X, point.Y), new Point(point.X, point.Y + height));
            drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point(point.X, point.Y + height), new Point(point.X + maxWidth, point.Y + height));
            drawingContext.DrawLine(new Pen(Brushes.Black, 1), new Point(point.X + maxWidth, point.Y), new Point(point.X + maxWidth, point.Y + height));
            return height;
        }

        private double DrawAxis(DrawingContext drawingContext, Point point, string stateName, EngenDataCollection data, MapControlProperties properties)
        {
            double maxWidth = 0;
            // Enumerable.First throws if no data set has this state name.
            var timePoints = data.First(item => item.StateName == stateName).TimePoints;
            for (int i = 0; i < timePoints.Count; i++)
            {
                FormattedText currentElement = GetLabelElement(GetFormattedTime(timePoints[i]), properties);
                if (currentElement.Width > maxWidth)
                {
                    maxWidth = currentElement.Width;
                }
                // Each label is anchored near the right edge of its column, _innerPadding below
                // the map, and rotated 90 degrees about that anchor. PushTransform and Pop limit
                // the rotation to this one label.
                Point currentPoint = new Point(point.X + i * properties.CellWidth + properties.CellWidth - (currentElement.Height / 2), point.Y + _innerPadding);
                RotateTransform rotateTransform = new RotateTransform(90, currentPoint.X, currentPoint.Y);
                drawingContext.PushTransform(rotateTransform);
                drawingContext.DrawText(currentElement, currentPoint);
                drawingContext.Pop();
            }
            // The widest label width is returned; after the rotation this is how far the axis
            // extends downward.
            return maxWidth;
        }

        private double GetMaxPeptideLabelWidth(EngenDataCollection data, MapControlProperties properties)
        {
            // This guard returns 0 for an empty collection before any labels are measured.
            if (!data.Any())
            {
                return 0;
            }

            double maxPeptideLabelWidth = 0;
            foreach (string peptideLabel in data.Labels)
            {
                FormattedText currentText = GetPeptideLabelElement(peptideLabel, properties);
                if (currentText.Width > maxPeptideLabelWidth)
                {
                    maxPeptideLabelWidth = currentText.Width;
                }
            }
            return maxPeptideLabelWidth;
        }

        private double GetMaxStateLabelHeight(EngenDataCollection data, MapControlProperties properties)
        {
            if (!data.Any())
            {
                return 0;
            }

            double maxStateLabelHeight = 0;

            // State names are taken from StructuredData keys, not from the data sets, and states
            // with no entries are skipped. Headers are measured at LabelFontSize and the full
            // block width, whereas DrawStateLabel uses size 10 and a narrower width.
            foreach (string stateLabel in data.StructuredData.Keys)
            {
                if (data.StructuredData[stateLabel].Any())
                {
                    double width = GetWidthForState(stateLabel, data, properties);
                    FormattedText currentElement = GetStateLabelElement(stateLabel, width, properties);
                    if (currentElement.Height > maxStateLabelHeight)
                    {
                        maxStateLabelHeight = currentElement.Height;
                    }
                }
            }
            return maxStateLabelHeight;
        }

        private double GetWidthForState(string stateName, EngenDataCollection data, MapControlProperties properties)
        {
            // The width is the value count of the first row's array times CellWidth. For example,
            // 4 values at a CellWidth of 12 give 48. A state with no rows gives 0.
            double? length = data.StructuredData[stateName].Values.FirstOrDefault()?.Length;
            double? width = length * properties.CellWidth;
            return width.GetValueOrDefault();
        }

        private FormattedText GetStateLabelElement(string stateLabel, double maxWidth, MapControlProperties properties)
        {
            FormattedText element = new FormattedText(stateLabel, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                                      new Typeface(properties.LabelFontFamily.Source), properties.LabelFontSize, Brushes.Black)
            { MaxTextWidth = Math.Max(0, maxWidth) };
            element.SetFontWeight(FontWeights.Bold);
            return element;
        }

        private FormattedText GetPeptideLabelElement(string peptideLabel, MapControlProperties properties)
        {
            return GetLabelElement(peptideLabel, properties);
        }

        /// <summary>
        /// Plain black text in the configured label font family and size, with no width limit.
        /// </summary>
        private FormattedText GetLabelElement(string label, MapControlProperties properties)
        {
            return new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                     new Typeface(properties.LabelFontFamily.Source), properties.LabelFontSize, Brushes.Black);
        }

        /// <summary>
        /// Turns minutes into a short label. For example, 0.5 becomes "30s", 5 becomes "5m" and 100
        /// becomes "1.67h", since "0.##" keeps at most two decimals.
        /// </summary>
        private string GetFormattedTime(double minutes)
        {
            double scalar = 1;
            string unit = "m";
            if (minutes < 1)
            {
                scalar = 60;
                unit = "s";
            }
            else if (minutes >= 60)
            {
                scalar = 1d / 60;
                unit = "h";
            }

            return (scalar*minutes).ToString("0.##") + unit;
        }
    }
}
