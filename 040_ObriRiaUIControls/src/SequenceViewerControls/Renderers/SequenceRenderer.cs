/*
 * Lays out an amino-acid sequence on a canvas as rows of fixed-width character cells, with
 * position numbers above each row and fragment bars below it. Render works out how many characters
 * fit on a row, always as a whole multiple of the numbering step, and splits the sequence into
 * rows. It then walks the rows top to bottom, adding labels, a SpacedTextBlock and that row's bars
 * while it advances a running vertical position, which finally sets the canvas height. Fragments
 * are first cut into one bar per row they touch. Pieces that continue across a row break are
 * marked open on the joining side, linked together and given small arrows. Clicking a bar raises
 * SequenceFragmentBarClicked with that bar's fragment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ObriRia.UI.Controls.Helpers;

namespace ObriRia.UI.Controls.SequenceViewerControls.Renderers
{
    internal class SequenceRenderer
    {
        #region Fields

        /// <summary>
        /// Render adds children to this canvas, reads its ActualWidth for the layout and sets its
        /// Height; it never removes children itself.
        /// </summary>
        private readonly Canvas _canvas;
        /// <summary>
        /// The left and right parts are subtracted from the canvas width, the top part is where the
        /// first row starts, and the bottom part is added to the final height.
        /// </summary>
        private readonly Thickness _margin = new Thickness(20, 20, 20, 20);
        private const int SpaceBelowText = 20;
        private const int SpaceBelowBars = 30;

        #endregion

        #region Constructors

        public SequenceRenderer(Canvas canvas)
        {
            _canvas = canvas;
        }
        #endregion

        #region Events
        /// <summary>
        /// OnSequenceFragmentBarClicked invokes this with the renderer as sender, but only if a
        /// handler has been assigned.
        /// </summary>
        public SequenceFragmentClickedHandler SequenceFragmentBarClicked;
        #endregion

        /// <summary>
        /// The canvas must already have a layout width, because row length comes from ActualWidth.
        /// sequenceFragments is read with Any, Max and GetNoCoverageArray, so it must not be null.
        /// </summary>
        public void Render(string sequence, IList<ISequenceFragment> sequenceFragments, Size screenSize, SequenceControlProperties properties)
        {
            // An empty or null sequence collapses the canvas to zero height without drawing
            // anything.
            if (string.IsNullOrEmpty(sequence))
            {
                _canvas.Height = 0;
                return;
            }

            // The numbering step sets both how often a position label appears and the granularity
            // of the row length.
            int numberSubsetSize = properties.NumberingSequenceSubsetSize;

            double availableWidth = _canvas.ActualWidth - (_margin.Left + _margin.Right);
            // Each character cell is as wide as the font size, not as wide as the measured glyph.
            double chunkWidth = properties.SequenceFontSize;

            // calculate how many FULL chunks (= amino acid cells) will fit into the available width
            int totalCharNum = (int) Math.Floor(availableWidth / chunkWidth / numberSubsetSize);

            // Align the amount of chars to the selected numbering subset size
            totalCharNum = numberSubsetSize * totalCharNum;

            // Example: an available width of 500, font size 12 and a step of 10 give
            // floor(500/12/10) = 4, so each row holds 40 characters. Any width under 120 gives 0
            // characters and collapses the canvas.
            if (totalCharNum < numberSubsetSize)
            {
                _canvas.Height = 0;
                return;
            }
            // The chunking is lazy and yields rows of totalCharNum characters, with only the last
            // row possibly shorter.
            IEnumerable<string> sequenceChunks = ChunksUpto(sequence, totalCharNum);

            // Center the rows within the available width
            double leftOffset = _margin.Left + ((availableWidth - totalCharNum * chunkWidth)/2);

            // With the numbers above, rows start at 20 + (500 - 40*12)/2 = 30. This single glyph
            // width is used only to place the right edges of the position labels.
            double screenWith = GetScreenSize(
                new TextBlock()
                {
                    Text = "X",
                    FontFamily = properties.SequenceFont,
                    FontSize = properties.SequenceFontSize
                }).Width;

            // Keys are 1-based row numbers, matching the row counter below.
            IDictionary<int, IList<SequenceFragmentBar>> barsByLineNumber =
                GetUnsizedUnplacedSequenceFragmentBars(sequenceFragments, totalCharNum);

            // Pre-calculate row height
            double fragmentRowHeight = sequenceFragments.Any()
                ? (sequenceFragments.Max(item => item.Depth) + 1) * (properties.FragmentBarHeight + properties.SpaceBetweenFragmentBars)
                : 0;

            // Highlight brush for non-covered sequence parts
            SolidColorBrush highlightBrush = properties.HighlightEmptySequence ? Brushes.LightGray : null;
            // Holds one flag per residue, true where no drawable fragment covers it.
            bool[] noCoverage = GetNoCoverageArray(sequence, sequenceFragments);

            // The running vertical cursor; each row's labels, text and bars push it down.
            double topPosition = _margin.Top;

            // The row counter starts at 0 and is incremented first, so inside the loop it is
            // 1-based.
            int row = 0;
            foreach (string chunk in sequenceChunks)
            {
                row++;

                // This is the slice of the coverage map for the current row; for example, row 2
                // with 40 characters per row takes indices 40 to 79.
                bool[] lineMap =
                    noCoverage.Skip((row - 1) * totalCharNum).Take(totalCharNum).ToArray();

                // Gets the row text, the cell spacing and the row's no-coverage map, plus a light
                // gray brush only when HighlightEmptySequence is set.
                SpacedTextBlock textBlock = new SpacedTextBlock
                {
                    HighlightBrush = highlightBrush,
                    HighlightMap =  lineMap,
                    Spacing = chunkWidth,
                    Text = chunk,
                    FontFamily = properties.SequenceFont,
                    FontSize = properties.SequenceFontSize,
                    SnapsToDevicePixels =  true
                };
                textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                for (int aaPos = 0; aaPos < chunk.Length; aaPos++)
                {
                    int number = aaPos + 1;
                    // Every numberSubsetSize-th cell gets a label with its absolute position; for
                    // example, column 10 on row 2 with 40 per row is labelled 50.
                    if (number % numberSubsetSize == 0)
                    {
                        TextBlock label = new TextBlock()
                        {
                            Text = ((row - 1) * totalCharNum + number).ToString(CultureInfo.InvariantCulture),
                            FontFamily = properties.NumberingSequenceFont,
                            FontSize = properties.NumberingSequenceFontSize,
                            SnapsToDevicePixels = true
                        };
                        // Setting the right offset this way makes the label end one glyph width
                        // past the left edge of the numbered cell.
                        Canvas.SetRight(label, _canvas.ActualWidth - (leftOffset + aaPos * chunkWidth) - screenWith);
                        Canvas.SetTop(label, topPosition);
                        _canvas.Children.Add(label);
                    }
                }

                // Advances by the numbering font size plus 1, truncated; for example, 10.5 gives
                // (int)11.5 = 11.
                topPosition += (int)(properties.NumberingSequenceFontSize + 1);

                Canvas.SetLeft(textBlock, leftOffset);
                Canvas.SetTop(textBlock, topPosition);
                _canvas.Children.Add(textBlock);

                topPosition += SpaceBelowText;

                // Without any fragments, no bar area is reserved and the rows stack directly under
                // each other.
                if (sequenceFragments.Any())
                {
                    IList<SequenceFragmentBar> bars;
                    // A row without bars still reserves fragmentRowHeight below its text.
                    if (barsByLineNumber.TryGetValue(row, out bars))
                    {
                        // These are the zero-based residue bounds of the row; for example, row 2
                        // with 40 per row covers 40 up to 80 (exclusive).
                        int lineStart = (row - 1) * totalCharNum;
                        int lineEnd = row * totalCharNum;
                        if (!properties.EqualSpacingBetweenSequences)
                        {
                            // Uses the deepest bar on this row instead of the pre-calculated depth
                            // across all fragments.
                            fragmentRowHeight = (bars.Max(item => item.Fragment.Depth) + 1) * (properties.FragmentBarHeight + properties.SpaceBetweenFragmentBars);
                        }
                        
                        foreach (SequenceFragmentBar bar in bars)
                        {
                            // Fragments with a negative start or stop are skipped, just as
                            // GetNoCoverageArray skips them.
                            if (bar.Fragment.StartAminoAcid >= 0 && bar.Fragment.StopAminoAcid >= 0)
                            {
                                // The start becomes zero-based and the width covers start to stop
                                // inclusive; for example, start 5 and stop 8 give startAa 4 and a
                                // width of 4 cells.
                                int startAa = bar.Fragment.StartAminoAcid - 1;
                                double width = (bar.Fragment.StopAminoAcid - startAa)*chunkWidth;
                                Thickness barBorders = new Thickness(2, 1, 2, 1);
                                // Example with 40 per row, start 35 and stop 90. The row 1 piece
                                // starts at 34 and is 6 cells wide. The row 2 piece fills all 40
                                // cells with no side borders. The row 3 piece starts at 80 and is
                                // 10 cells wide.
                                if (bar.IsOpenRight && bar.IsOpenLeft)
                                {
                                    barBorders = new Thickness(0, 1, 0, 1);
                                    startAa = lineStart;
                                    width = (lineEnd - lineStart) * chunkWidth;
                                }
                                else if (bar.IsOpenRight)
                                {
                                    barBorders = new Thickness(2, 1, 0, 1);
                                    width = (lineEnd - startAa) * chunkWidth;
                                }
                                else if (bar.IsOpenLeft)
                                {
                                    startAa = lineStart;
                                    width = (bar.Fragment.StopAminoAcid - lineStart)*chunkWidth;
                                    barBorders = new Thickness(0, 1, 2, 1);
                                }

                                bar.SnapsToDevicePixels = true;
                                bar.BorderThickness = barBorders;
                                bar.BorderBrush = properties.FragmentBorderBrush;
                                if (bar.Fragment is ISelectableSequenceFragment &&
                                    ((ISelectableSequenceFragment)bar.Fragment).IsSelected)
                                {
                                    // A selected fragment gets 2 extra pixels of top and bottom
                                    // border and the selected border brush.
                                    bar.BorderThickness = new Thickness(barBorders.Left, barBorders.Top + 2, barBorders.Right, barBorders.Bottom + 2);
                                    bar.BorderBrush = properties.FragmentSelectedBorderBrush;
                                }
                                bar.Width = width;
                                bar.Height = properties.FragmentBarHeight;

                                // A single value gives one solid fill. Any other count stacks one
                                // horizontal stripe per value, each taking an equal share of the
                                // inner height.
                                if (!properties.ColorFragmentsBasedOnValue)
                                {
                                    bar.Background = properties.FragmentDefaultBrush;
                                }
                                else
                                {
                                    if (bar.Fragment.Values.Count() == 1)
                                    {
                                        SolidColorBrush brush = new SolidColorBrush(ColorHelper.GetInterpolatedColorForValue(
                                                bar.Fragment.Values.First(),
                                                properties.FragmentGradientValueStart,
                                                properties.FragmentGradientValueMid,
                                                properties.FragmentGradientValueStop,
                                                properties.FragmentGradientColorStart,
                                                properties.FragmentGradientColorMid,
                                                properties.FragmentGradientColorStop));
                                        bar.Background = brush;
                                    }
                                    else
                                    {
                                        // The stripes fill only the space between the top and
                                        // bottom borders; if the borders use the whole height, no
                                        // stripes are added.
                                        double height = bar.Height - bar.BorderThickness.Top - bar.BorderThickness.Bottom;
                                        if (height > 0)
                                        {
                                            StackPanel panel = new StackPanel()
                                            {
                                                Orientation = Orientation.Vertical,
                                                Width = bar.Width,
                                                Height = height
                                            };

                                            foreach (double value in bar.Fragment.Values)
                                            {
                                                SolidColorBrush brush = new SolidColorBrush(ColorHelper.GetInterpolatedColorForValue(
                                                    value,
                                                    properties.FragmentGradientValueStart,
                                                    properties.FragmentGradientValueMid,
                                                    properties.FragmentGradientValueStop,
                                                    properties.FragmentGradientColorStart,
                                                    properties.FragmentGradientColorMid,
                                                    properties.FragmentGradientColorStop));
                                                Rectangle rect = new Rectangle()
                                                {
                                                    Fill = brush,
                                                    Width = bar.Width,
                                                    Height = height / bar.Fragment.Values.Count
                                                };
                                                panel.Children.Add(rect);
                                            }
                                            bar.Child = panel;
                                        }
                                    }
                                }

                                // Bars are created anew on every Render call, so each bar gets
                                // exactly one subscription.
                                bar.Clicked += OnSequenceFragmentBarClicked;

                                // Example: column 4, chunk width 12 and offset 30 give 30 + 1 + 48
                                // - 3 = 76.
                                Canvas.SetLeft(bar, leftOffset + 1 + (startAa - totalCharNum * (row - 1)) * chunkWidth - chunkWidth / 4);
                                // Depth stacks the bars downward; for example, depth 2 with a bar
                                // height of 8 and spacing of 2 adds 20.
                                Canvas.SetTop(bar, topPosition + bar.Fragment.Depth * (properties.FragmentBarHeight + properties.SpaceBetweenFragmentBars));
                                _canvas.Children.Add(bar);

                                // This must run after the bar is positioned, because the arrows
                                // read the bar's Canvas.Left and Canvas.Top.
                                DrawLineContinuationArrows(bar, properties.FragmentBarHeight);
                            }
                        }
                    }

                    // When spacing is not equal, a row without bars reuses the height from the
                    // previous row that had bars, or the global height if none did.
                    topPosition += fragmentRowHeight + SpaceBelowBars;
                }
            }

            // The canvas height grows to fit every row, so a surrounding scroll viewer can scroll
            // it.
            _canvas.Height = topPosition + _margin.Bottom;
        }

        private void OnSequenceFragmentBarClicked(object sender, EventArgs e)
        {
            // Senders other than a SequenceFragmentBar are ignored.
            SequenceFragmentBar bar = sender as SequenceFragmentBar;
            if (bar != null)
            {
                ISequenceFragment fragment = bar.Fragment;
                SequenceFragmentBarClicked?.Invoke(this, new SequenceFragmentClickedEventArgs(fragment));
            }
        }

        private void DrawLineContinuationArrows(SequenceFragmentBar bar, double fragmentBarHeight)
        {
            // Draws a 3-wide, 6-tall triangle pointing right, 2 pixels past the bar's right edge
            // and vertically centred on the bar.
            if (bar.IsOpenRight)
            {
                double left = Canvas.GetLeft(bar) + bar.Width;
                double top = Canvas.GetTop(bar);
                Polygon arrow = new Polygon
                {
                    Points = new PointCollection(new List<Point>{new Point(0, 0), new Point(3, 3), new Point(0, 6) }),
                    Fill = Brushes.Black
                };
                Canvas.SetLeft(arrow, left + 2);
                Canvas.SetTop(arrow, top + fragmentBarHeight/2 - 3);
                _canvas.Children.Add(arrow);
            }
            // This mirrors the right arrow: its points run from x 0 to -3, and it sits 2 pixels
            // left of the bar.
            if (bar.IsOpenLeft)
            {
                double left = Canvas.GetLeft(bar);
                double top = Canvas.GetTop(bar);
                Polygon arrow = new Polygon
                {
                    Points = new PointCollection(new List<Point> { new Point(0, 0), new Point(-3, 3), new Point(0, 6) }),
                    Fill = Brushes.Black
                };
                Canvas.SetLeft(arrow, left - 2);
                Canvas.SetTop(arrow, top + fragmentBarHeight / 2 - 3);
                _canvas.Children.Add(arrow);
            }
        }

        /// <summary>
        /// Cuts each fragment into one bar per row it spans, grouped by 1-based row number. A
        /// fragment starting at 0 or below lands under key 0, which Render never draws.
        /// </summary>
        private static IDictionary<int, IList<SequenceFragmentBar>> GetUnsizedUnplacedSequenceFragmentBars(IEnumerable<ISequenceFragment> fragments, int charsPerRow)
        {
            Dictionary<int, IList<SequenceFragmentBar>> barsByLineNumber = new Dictionary<int, IList<SequenceFragmentBar>>();
            // Fragments that compare equal share one list, so their pieces end up linked together.
            Dictionary<ISequenceFragment, IList<SequenceFragmentBar>> barsByFragment = new Dictionary<ISequenceFragment, IList<SequenceFragmentBar>>();
            // Null input gives an empty map.
            if (fragments == null)
            {
                return barsByLineNumber;
            }

            int lineNumber = 0;
            // Sorting by start means lineNumber only has to move forward. For equal starts, longer
            // fragments come first.
            foreach (ISequenceFragment fragment in fragments.OrderBy(item => item.StartAminoAcid).ThenByDescending(item => item.StopAminoAcid))
            {
                IList<SequenceFragmentBar> barsOfFragment;
                if (!barsByFragment.TryGetValue(fragment, out barsOfFragment))
                {
                    barsOfFragment = new List<SequenceFragmentBar>();
                    barsByFragment.Add(fragment, barsOfFragment);
                }
                // Example with 40 per row: a start of 1 to 40 stops at row 1, and a start of 41
                // moves on to row 2.
                while (fragment.StartAminoAcid > charsPerRow*lineNumber)
                {
                    lineNumber++;
                }
                IList<SequenceFragmentBar> barsOfLine;
                if (!barsByLineNumber.TryGetValue(lineNumber, out barsOfLine))
                {
                    barsOfLine = new List<SequenceFragmentBar>();
                    barsByLineNumber.Add(lineNumber, barsOfLine);
                }
                
                SequenceFragmentBar bar = new SequenceFragmentBar(fragment);
                barsOfLine.Add(bar);
                barsOfFragment.Add(bar);

                int actualLineNumber = lineNumber;

                SequenceFragmentBar lastBar = bar;
                // Each time the stop passes the end of the current row, the previous piece is
                // marked open on the right and a new piece, open on the left, is added to the next
                // row; a stop of exactly 40 therefore stays on one row.
                while (fragment.StopAminoAcid > charsPerRow*actualLineNumber)
                {
                    actualLineNumber++;
                    lastBar.IsOpenRight = true;
                    SequenceFragmentBar bar2 = new SequenceFragmentBar(fragment) { IsOpenLeft = true};
                    IList<SequenceFragmentBar> barsOfLine2;
                    if (!barsByLineNumber.TryGetValue(actualLineNumber, out barsOfLine2))
                    {
                        barsOfLine2 = new List<SequenceFragmentBar>();
                        barsByLineNumber.Add(actualLineNumber, barsOfLine2);
                    }
                    barsOfLine2.Add(bar2);
                    barsOfFragment.Add(bar2);
                    lastBar = bar2;
                }
            }

            // Attach linked lists
            foreach (IList<SequenceFragmentBar> linkedBars in barsByFragment.Values)
            {
                // Every piece gets the same list, which includes the piece itself.
                foreach (SequenceFragmentBar bar in linkedBars)
                {
                    bar.LinkedFragmentBars = linkedBars;
                }
            }

            return barsByLineNumber;
        }

        /// <summary>
        /// Measures the text with the block's font settings, without putting the block into a
        /// layout pass.
        /// </summary>
        private static Size GetScreenSize(TextBlock textBlock)
        {
            return GetScreenSize(
                textBlock.Text,
                textBlock.FontFamily,
                textBlock.FontSize,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch);
        }

        private static Size GetScreenSize(
            string text,
            FontFamily fontFamily,
            double fontSize,
            FontStyle fontStyle,
            FontWeight fontWeight,
            FontStretch fontStretch)
        {
            // A null font family or a font size of zero or below falls back to the defaults of a
            // new TextBlock.
            fontFamily = fontFamily ?? new TextBlock().FontFamily;
            fontSize = fontSize > 0 ? fontSize : new TextBlock().FontSize;

            Typeface typeface = new Typeface(fontFamily, fontStyle, fontWeight, fontStretch);
            // The size is that of the text laid out left to right in the current culture; null
            // text measures as empty.
            FormattedText formattedText = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture,  FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Splits the given string into chunks of at most the specified size.
        /// </summary>
        /// <param name="str">The original string</param>
        /// <param name="maxChunkSize">The maximum size of a chunk</param>
        /// <returns>The chunks.</returns>
        private static IEnumerable<string> ChunksUpto(string str, int maxChunkSize) 
        {
            // Example: "ABCDEFG" with a maximum size of 3 yields "ABC", "DEF" and "G".
            for (int i = 0; i < str.Length; i += maxChunkSize) 
            {
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length-i));
            }
        }

        /// <summary>
        /// Returns true where no fragment covers the residue. Positions past the end of the
        /// sequence are ignored, fragments that Render does not draw are skipped, and a
        /// StartAminoAcid of 0 starts at the first residue.
        /// </summary>
        private static bool[] GetNoCoverageArray(string sequence, IList<ISequenceFragment> fragments)
        {
            // Every position starts out as uncovered.
            bool[] noCoverage = new bool[sequence.Length];
            for (int i = 0; i < sequence.Length; i++)
            {
                noCoverage[i] = true;
            }
            foreach (var fragment in fragments)
            {
                if (fragment.StartAminoAcid < 0 || fragment.StopAminoAcid < 0)
                {
                    continue;
                }
                // Positions are 1-based and inclusive; for example, start 3 and stop 5 clear
                // indices 2 to 4.
                for (int i = Math.Max(0, fragment.StartAminoAcid - 1); i < fragment.StopAminoAcid; i++)
                {
                    // A stop past the end of the sequence is cut off at the last residue.
                    if (i >= sequence.Length)
                    {
                        break;
                    }
                    noCoverage[i] = false;
                }
            }
            return noCoverage;
        }


    }
}
