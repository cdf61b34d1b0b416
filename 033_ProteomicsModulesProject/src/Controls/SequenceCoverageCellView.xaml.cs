/*
 * Draws a protein's sequence coverage as a single bar: a white rectangle with a black border that
 * fills the control, with a translucent blue rectangle laid over it for each covered range. Both
 * dependency properties share one change callback, and that callback asks for a redraw. The render
 * pass then reads both properties and the control's current size.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelvaTor.Core;

namespace Proteomics.Modules.Project.Controls
{
    public class SequenceCoverageCellView : UserControl
    {
        /// <summary>
        /// An alpha of 45 keeps the coverage fill translucent, so places where ranges overlap look
        /// darker because the fills stack.
        /// </summary>
        private readonly Brush _coverageBrush = new SolidColorBrush(Color.FromArgb(45, 65, 97, 225));
        private readonly Brush _backgroundBrush = new SolidColorBrush(Colors.White);
        private readonly Brush _borderBrush = new SolidColorBrush(Colors.Black);

        public IEnumerable<Range> CoverageRanges
        {
            get { return (IEnumerable<Range>)GetValue(CoverageRangesProperty); }
            set { SetValue(CoverageRangesProperty, value); }
        }

        public static readonly DependencyProperty CoverageRangesProperty =
            DependencyProperty.Register("CoverageRanges", typeof(IEnumerable<Range>), typeof(SequenceCoverageCellView),
                new UIPropertyMetadata(OnDependencyPropertyChanged));

        public int ProteinSequenceLength
        {
            get { return (int)GetValue(ProteinSequenceLengthProperty); }
            set { SetValue(ProteinSequenceLengthProperty, value); }
        }

        public static readonly DependencyProperty ProteinSequenceLengthProperty =
            DependencyProperty.Register("ProteinSequenceLength", typeof(int), typeof(SequenceCoverageCellView),
                new UIPropertyMetadata(OnDependencyPropertyChanged));

        #region Events

        public static void OnDependencyPropertyChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var control = dp as SequenceCoverageCellView;
            // Equal old and new values do not cause a redraw. Assigning the same collection
            // instance again, or changing items inside it, does not cause one either, because
            // nothing here watches the collection.
            if (control == null || object.Equals(args.NewValue, args.OldValue))
                return;

            control.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // The background and border are drawn before the early return, so an empty bar still
            // shows when there is no data.
            drawingContext.DrawRectangle(_backgroundBrush, new Pen(_borderBrush, 0.5), new Rect(0, 0, ActualWidth, ActualHeight));

            // With no ranges, or with a length below 1, there is nothing to scale, so only the
            // empty bar is drawn.
            if (CoverageRanges == null || ProteinSequenceLength < 1)
                return;

            foreach (var range in CoverageRanges)
            {
                // Each range's start and span are divided by the sequence length and then
                // multiplied by the control's width to place the range along the bar in pixels.
                double xStart = range.Minimum / ProteinSequenceLength * ActualWidth;
                double width = (range.Maximum - range.Minimum) / ProteinSequenceLength * ActualWidth;
                drawingContext.DrawRectangle(_coverageBrush, null, new Rect(xStart, 0, width, ActualHeight));
            }
        }
        #endregion
    }
}
