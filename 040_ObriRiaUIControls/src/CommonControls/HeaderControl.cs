/*
 * Draws a single-line title centred in the control and sizes the control's height to fit that
 * title. Each public setter stores its value and calls ForceRender, which invalidates the visual
 * so that OnRender runs again. A layout size change reaches OnRenderSizeChanged, which stores the
 * new size through Size and triggers another render. OnRender then sets Height from the measured
 * text, or sets it to 0 when there is no title.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ObriRia.UI.Controls.CommonControls {
    /// <summary>
    /// A header control for a graph-enabled control
    /// </summary>
    class HeaderControl : FrameworkElement {
        /// <summary>
        /// Added to the text height to give Height, so the vertically centred text gets 5 px above
        /// and 5 px below it.
        /// </summary>
        const double TextPadding = 10.0;
        /// <summary>
        /// The last render size from OnRenderSizeChanged, which OnRender uses to centre the text.
        /// </summary>
        Size _size;
        string _title;
        FontFamily _fontFamily;
        double _fontSize;
        Brush _brush;
        protected Size Size {
            get {
                return _size;
            }
            set {
                _size = value;
                ForceRender();
            }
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
        /// <summary>
        /// Only a SolidColorBrush works here --> this is for only one
        /// item, if we require more, for your "looks" then we need to
        /// build a new brush
        /// </summary>
        public Brush Brush {
            get { return _brush; }
            set {
                _brush = value;
                ForceRender();
            }
        }

        public void ForceRender() {
            this.InvalidateVisual();
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);
            Size = sizeInfo.NewSize;
        }
        protected override void OnRender(DrawingContext drawingContext) {
            base.OnRender(drawingContext);

            if (string.IsNullOrEmpty(Title)) {
                // With no title the header collapses to zero height and takes no layout space.
                Height = 0.0;
                return;
            }
            FormattedText ftExample = new FormattedText(Title,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Source),
                FontSize,
                Brush);
            ftExample.TextAlignment = TextAlignment.Center;
            // For example, a text height of 16 gives a Height of 26; changing Height during render
            // changes the layout, which sends a new size back through OnRenderSizeChanged.
            Height = ftExample.Height + TextPadding;
            // Centre alignment makes the x of the point the middle of the text. For a 200x26 size
            // with text 16 high, the point is (100, 5).
            drawingContext.DrawText(ftExample, new Point(Size.Width / 2.0, Size.Height / 2.0 - ftExample.Height / 2.0));
        }
    }
}
