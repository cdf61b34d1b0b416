/*
 * Draws a protein's sequence coverage as a white bar with a thin black border, with a translucent
 * rectangle for each covered range, placed in proportion to the sequence length. The two
 * property-changed callbacks copy new values into the private fields _ranges and _length and
 * invalidate the visual. OnRender reads only those fields, never the dependency properties.
 */
using SelvaTor.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Proteomics.Modules.Results.Controls
{
    public class SequenceCoverageCellView : UserControl
    {
        public static readonly DependencyProperty CoverageRangesProperty =
            DependencyProperty.Register(nameof(CoverageRanges), typeof(IEnumerable<Range>),
                typeof(SequenceCoverageCellView), new UIPropertyMetadata(CovarageRangesChanged));

        public IEnumerable<Range> CoverageRanges
        {
            get => (IEnumerable<Range>)GetValue(CoverageRangesProperty);
            set => SetValue(CoverageRangesProperty, value);
        }

        public static readonly DependencyProperty ProteinSequenceLengthProperty =
            DependencyProperty.Register(nameof(ProteinSequenceLength), typeof(int),
                typeof(SequenceCoverageCellView), new UIPropertyMetadata(ProteinSequenceLengthChanged));

        public int ProteinSequenceLength
        {
            get => (int)GetValue(ProteinSequenceLengthProperty);
            set => SetValue(ProteinSequenceLengthProperty, value);
        }

        public static void CovarageRangesChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            // Setting the same collection instance again is ignored, so changes made inside that
            // collection do not redraw by themselves.
            if (!(dp is SequenceCoverageCellView view) 
                || Equals(args.NewValue, view._ranges))
                return;

            view._ranges = args.NewValue as IEnumerable<Range>;
            view.InvalidateVisual();
        }

        public static void ProteinSequenceLengthChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            // Values that are not an int, or that equal the stored length, are ignored.
            if (!(dp is SequenceCoverageCellView view) 
                || !(args.NewValue is int) 
                || (int)args.NewValue == view._length)
                return;

            view._length = (int)args.NewValue;
            view.InvalidateVisual();
        }

        /// <summary>
        /// An alpha of 45 out of 255 keeps the fill mostly transparent, so the white background
        /// shows through.
        /// </summary>
        private readonly Brush _coverageBrush = new SolidColorBrush(Color.FromArgb(45, 65, 97, 225));
        private readonly Brush _backgroundBrush = new SolidColorBrush(Colors.White);
        private readonly Brush _borderBrush = new SolidColorBrush(Colors.Black);

        private IEnumerable<Range> _ranges;
        private int _length;

        public SequenceCoverageCellView()
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // The background and its 0.5-wide border are drawn before any checks, so an empty bar
            // still appears when there is no data.
            drawingContext.DrawRectangle(_backgroundBrush, new Pen(_borderBrush, 0.5d), new Rect(0,0, ActualWidth, ActualHeight));

            // Null ranges or a length below 1 stop the drawing here, which also prevents a
            // division by zero further down.
            if (_ranges == null || _length < 1)
                return;

            foreach (var range in _ranges)
            {
                // The start and the span of each range are divided by the sequence length and
                // scaled to ActualWidth, and every rectangle spans the full height.
                var left = range.Minimum / _length * ActualWidth;
                var width = (range.Maximum - range.Minimum) / _length * ActualWidth;
                drawingContext.DrawRectangle(_coverageBrush, null, new Rect(left, 0d, width, ActualHeight));
            }
        }
    }
}
