using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriRia.UI.Controls.SequenceViewerControls
{
    /// <summary>
    /// Draws a text with one character per cell of Spacing width, so that the characters line up
    /// with the fragment bars below them. A character whose HighlightMap entry is true gets the
    /// HighlightBrush behind its cell; a null brush or map highlights nothing.
    /// </summary>
    class SpacedTextBlock : FrameworkElement
    {
        string _text = string.Empty;
        FontFamily _fontFamily = new TextBlock().FontFamily;
        double _fontSize = new TextBlock().FontSize;
        double _spacing;
        Brush _highlightBrush;
        bool[] _highlightMap;

        public string Text {
            get { return _text; }
            set {
                _text = value ?? string.Empty;
                ForceLayout();
            }
        }
        public FontFamily FontFamily {
            get { return _fontFamily; }
            set {
                _fontFamily = value;
                ForceLayout();
            }
        }
        public double FontSize {
            get { return _fontSize; }
            set {
                _fontSize = value;
                ForceLayout();
            }
        }
        /// <summary>
        /// The width of one character cell.
        /// </summary>
        public double Spacing {
            get { return _spacing; }
            set {
                _spacing = value;
                ForceLayout();
            }
        }
        public Brush HighlightBrush {
            get { return _highlightBrush; }
            set {
                _highlightBrush = value;
                InvalidateVisual();
            }
        }
        /// <summary>
        /// One flag per character of Text; missing entries count as false.
        /// </summary>
        public bool[] HighlightMap {
            get { return _highlightMap; }
            set {
                _highlightMap = value;
                InvalidateVisual();
            }
        }

        private void ForceLayout()
        {
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(_text.Length * _spacing, GetFormattedText("X").Height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            for (int i = 0; i < _text.Length; i++)
            {
                FormattedText character = GetFormattedText(_text[i].ToString());
                double left = i * _spacing;
                if (_highlightBrush != null && _highlightMap != null && i < _highlightMap.Length && _highlightMap[i])
                {
                    // The cell is centred on the glyph, as the fragment bars are.
                    drawingContext.DrawRectangle(_highlightBrush, null,
                        new Rect(left + character.WidthIncludingTrailingWhitespace / 2 - _spacing / 2, 0, _spacing, character.Height));
                }
                drawingContext.DrawText(character, new Point(left, 0));
            }
        }

        private FormattedText GetFormattedText(string text)
        {
            return new FormattedText(text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(_fontFamily ?? new TextBlock().FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                _fontSize > 0 ? _fontSize : new TextBlock().FontSize,
                Brushes.Black);
        }
    }
}
