/*
 * Draws a horizontal colour legend: an optional title, a row of numeric labels spread evenly from
 * the minimum to the maximum value, and a three-stop gradient bar below them. Every setter
 * invalidates the visual, and OnRenderSizeChanged records the size that OnRender lays out against.
 * OnRender measures a sample label to decide how many partitions fit, centres the labels and the
 * bar, and then sets its own Height to fit them. If MinValue is greater than MaxValue, the two are
 * swapped for drawing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ObriRia.UI.Controls.CommonControls {
    // a legend control for visualiing a legend based on a brush and value
    class LegendControl : FrameworkElement {
        #region non-event fields
        /// <summary>
        /// Used as the top margin above the title and again as the bottom margin in the Height sum.
        /// </summary>
        private const int Padding = 10;
        private Size _size;
        private string _title;
        private FontFamily _fontFamily;
        private double _fontSize;
        private Color _minColor;
        private Color _midColor;
        private Color _maxColor;
        private double _minValue;
        private double _midValue;
        private double _maxValue;
        /// <summary>
        /// This is an upper bound: OnRender uses fewer partitions when the measured labels would
        /// not fit the width.
        /// </summary>
        private int _numInvervals;
        private double _intervalHeight;
        /// <summary>
        /// The maximum width of one partition; OnRender shrinks it so the whole bar fits inside the
        /// width minus 20 px.
        /// </summary>
        private double _intervalWidth;
        #endregion

        public LegendControl() {
            _title = string.Empty;
            _fontFamily = new FontFamily("Courier New");
            _fontSize = 12;
            _numInvervals = 5; // for 5 partitions --> 6 values (fencepost)
            _intervalHeight = 30;
            _intervalWidth = 50;
        }

        public string Title {
            get { return _title; }
            set {
                _title = value;
                ForceRender();
            }
        }
        public FontFamily FontFamily {
            get { return _fontFamily; }
            set {
                _fontFamily = value;
                ForceRender();
            }
        }
        public double FontSize {
            get { return _fontSize; }
            set {
                _fontSize = value;
                ForceRender();
            }
        }
        public double IntervalWidth {
            get { return _intervalWidth; }
            set {
                // Negative values are clamped to 0, which gives a bar with no width;
                // IntervalHeight below clamps the same way.
                _intervalWidth = value > 0 ? value : 0;
                ForceRender();
            }
        }
        public double IntervalHeight {
            get { return _intervalHeight; }
            set {
                _intervalHeight = value > 0 ? value : 0;
                ForceRender();
            }
        }
        public int NumberOfIntervals {
            get { return _numInvervals; }
            set {
                _numInvervals = value;
                ForceRender();
            }
        }
        public Color MinColor {
            get { return _minColor; }
            set {
                _minColor = value;
                ForceRender();
            }
        }
        public Color MidColor {
            get { return _midColor; }
            set {
                _midColor = value;
                ForceRender();
            }
        }
        public Color MaxColor {
            get { return _maxColor; }
            set {
                _maxColor = value;
                ForceRender();
            }
        }
        public double MinValue {
            get { return _minValue; }
            set {
                _minValue = value;
                ForceRender();
            }
        }
        public double MidValue {
            get { return _midValue; }
            set {
                _midValue = value;
                ForceRender();
            }
        }
        public double MaxValue {
            get { return _maxValue; }
            set {
                _maxValue = value;
                ForceRender();
            }
        }

        protected Size Size {
            get { return _size; }
            set {
                _size = value;
                ForceRender();
            }
        }


        /// <summary>
        /// Force the invalidate visual
        /// </summary>
        public void ForceRender() {
            this.InvalidateVisual();
        }
        /// <summary>
        /// We want to update the size when overridden
        /// </summary>
        /// <param name="sizeInfo"></param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);
            Size = sizeInfo.NewSize;
        }
        protected override void OnRender(DrawingContext drawingContext) {
            base.OnRender(drawingContext);

            // Below 20 px nothing is drawn; the same 20 px is held back as a horizontal margin in
            // the partition maths.
            if (Size.Width < 20) {
                return;
            }
            // Ordering the pair keeps the labels ascending from left to right even if MinValue is
            // greater than MaxValue.
            double min = Math.Min(_minValue, _maxValue);
            double max = Math.Max(_minValue, _maxValue);
            double textHeight = 0;
            double textWidth = 0;
            // The gap in pixels between the label row and the bar.
            double padding = 2;

            double titleHeight = 0;
            

            // get sample text height
            if (FontSize > 0 && FontFamily != null) {
                // The width of the sample label decides how many labels fit, and its height places
                // the bar below them.
                FormattedText ftExample = GetTextSample(FontFamily, FontSize);
                textWidth = ftExample.Width;
                textHeight = ftExample.Height;
            }

            if (!string.IsNullOrEmpty(Title) && FontSize > 0 && FontFamily != null) {
                // The title is one point larger than the labels, black, and centred horizontally
                // at y = Padding.
                FormattedText ft = new FormattedText(Title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Source), FontSize + 1, Brushes.Black);
                titleHeight = ft.Height;
                drawingContext.DrawText(ft, new Point(Size.Width / 2.0 - ft.Width / 2.0, Padding)); // move down the title just a little
            }
            
            // For example, a width of 220 and a sample width of 30 give (200 / 30) = 6, so min(5,
            // 6) = 5 partitions.
            int partitions = Math.Min(_numInvervals, (int)(((Size.Width - 20) / textWidth)));    // based on the width of the Legend control, use less partitions
            // Continuing the example, min(50, 200 / 5) = 40, so totalWidth is 200.
            double intervalWidth = Math.Min(_intervalWidth, (Size.Width - 20) / partitions);     // based on what we have drawn and the width provided, do not overflow our allocaited width
            double totalWidth = partitions * intervalWidth;
            double valueRange = max - min;
            // With min 0, max 100 and 5 partitions the step is 20, so the labels read 0, 20, 40,
            // 60, 80 and 100.
            double valueInterval = valueRange / partitions;

            // top left of the entire control area --> the center of the control area
            double topLeftX = Size.Width / 2.0 - totalWidth / 2.0;


            // draw text annotations of the legend for a value interval --- <min value>_--_--_--|_--_--_--_--<mid value>_--_--_--|_--_--_--<max value>
            for (int p = 0; p <= partitions; p++) {
                // The loop runs partitions + 1 times, so the last label lands exactly on max.
                double value = min + p * valueInterval;
                if (FontFamily != null) {
                    // G3 keeps three significant digits; for example, 123.456 shows as "123" and
                    // 0.12345 as "0.123".
                    FormattedText ft = new FormattedText(value.ToString("G3"), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Source), FontSize, Brushes.Black);
                    // Each label is centred on its tick at topLeftX + p * intervalWidth, just
                    // below the title.
                    drawingContext.DrawText(ft, new Point(topLeftX + (p * intervalWidth) - ft.Width / 2, Padding + titleHeight));
                }
            }
            // draw the horizontal color interval
            LinearGradientBrush gradientBrush = new LinearGradientBrush();
            // Relative coordinates from (0,0) to (1,0) run the gradient left to right across the
            // bar's width.
            gradientBrush.StartPoint = new Point(0, 0);
            gradientBrush.EndPoint = new Point(1, 0);
            // This is the mid value's fraction of the range; for example, min 0, max 100 and mid
            // 25 put the middle stop at 0.25.
            double midGradientPosition = (_midValue - min) / (max - min);
            gradientBrush.GradientStops.Add(new GradientStop(this.MinColor, 0.0));
            gradientBrush.GradientStops.Add(new GradientStop(this.MidColor, midGradientPosition));
            gradientBrush.GradientStops.Add(new GradientStop(this.MaxColor, 1.0));
            // The bar sits below the top margin, the title, the label row and the 2 px gap.
            Rect colorIntervalRectangle = new Rect(topLeftX, Padding + padding + textHeight + titleHeight, totalWidth, _intervalHeight);
            drawingContext.DrawRectangle(gradientBrush, new Pen(Brushes.Gray, 0.5), colorIntervalRectangle);

            // Height is set during rendering, so the parent layout grows to fit the bar and
            // labels. titleHeight is part of this sum.
            Height = Padding + titleHeight + _intervalHeight + padding + textHeight + Padding;
        }


        /// <summary>
        /// Builds black text "11.1" in the given font and size; only its width and height are used,
        /// as a typical label size.
        /// </summary>
        private static FormattedText GetTextSample(FontFamily fontFamily, double fontSize) {
            FormattedText ftExample = new FormattedText("11.1",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(fontFamily.Source),
                fontSize,
                Brushes.Black);
            return ftExample;
        }

    }
}
