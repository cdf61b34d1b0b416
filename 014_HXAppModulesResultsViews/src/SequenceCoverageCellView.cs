using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using SelvaTor.Core;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// Custom UserControl that draws the sequence coverage ranges.
    /// </summary>
    public class SequenceCoverageCellView : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// The dependency property for the coverage ranges.
        /// </summary>
        public static readonly DependencyProperty CoverageRangesProperty =
            DependencyProperty.Register(nameof(CoverageRanges), typeof(IEnumerable<Range>),
                typeof(SequenceCoverageCellView),
                new UIPropertyMetadata(CovarageRangesChanged));
        #endregion

        #region Dependency Property Methods
        /// <summary>
        /// Gets/sets the coverage ranges.
        /// </summary>
        public IEnumerable<Range> CoverageRanges
        {
            get => (IEnumerable<Range>)GetValue(CoverageRangesProperty);
            set => SetValue(CoverageRangesProperty, value);
        }

        /// <summary>
        /// Callback method when the coverage ranges change.
        /// </summary>
        /// <param name="dp">the connected object</param>
        /// <param name="args">any arguments provided</param>
        public static void CovarageRangesChanged(
            DependencyObject dp,
            DependencyPropertyChangedEventArgs args)
        {
            // Skips redraws when the same collection instance is set again; changes inside that
            // collection do not trigger a redraw.
            if (dp is SequenceCoverageCellView control &&
                !Equals(args.NewValue, control._ranges))
            {
                control._ranges = args.NewValue as IEnumerable<Range>;
                control.InvalidateVisual();
            }
        }
        #endregion

        #region Dependency Properties
        /// <summary>
        /// The dependency property for the protein sequence length.
        /// </summary>
        public static readonly DependencyProperty ProteinSequenceLengthProperty =
            DependencyProperty.Register(nameof(ProteinSequenceLength), typeof(int),
                typeof(SequenceCoverageCellView),
                new UIPropertyMetadata(ProteinSequenceLengthChanged));
        #endregion

        #region Dependency Property Methods
        /// <summary>
        /// Gets/sets the protein sequence length.
        /// </summary>
        public int ProteinSequenceLength
        {
            get => (int)GetValue(ProteinSequenceLengthProperty);
            set => SetValue(ProteinSequenceLengthProperty, value);
        }

        /// <summary>
        /// Callback method when the protein sequence length changes.
        /// </summary>
        /// <param name="dp">the connected object</param>
        /// <param name="args">any arguments provided</param>
        public static void ProteinSequenceLengthChanged(
            DependencyObject dp,
            DependencyPropertyChangedEventArgs args)
        {
            if (dp is SequenceCoverageCellView control &&
                args.NewValue is int newValue &&
                newValue != control._length)
            {
                // Kept in a field so OnRender reads it without a dependency property lookup.
                control._length = (int)args.NewValue;
                control.InvalidateVisual();
            }
        }
        #endregion

        #region Fields
        private readonly Brush _coverageBrush = new SolidColorBrush(Color
            .FromArgb(200, 65, 97, 225));
        private readonly Brush _backgroundBrush = new SolidColorBrush(Colors.White);
        private readonly Brush _borderBrush = new SolidColorBrush(Colors.Black);

        private IEnumerable<Range> _ranges;
        private int _length;
        #endregion

        #region Overridden Methods
        /// <summary>
        /// Renders the control.
        /// </summary>
        /// <param name="drawingContext">the drawing context</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            drawingContext.DrawRectangle(_backgroundBrush,
                new Pen(_borderBrush, 0.5),
                new Rect(0, 0, ActualWidth, ActualHeight));

            // A length below one would divide by zero or give negative positions, so only the
            // background is drawn.
            if (_ranges == null || _length < 1)
                return;

            foreach (var range in _ranges)
            {
                // Range bounds map proportionally to the width; a range from 25 to 75 over length
                // 100 at 200 pixels wide starts at 50 and is 100 wide.
                var left = range.Minimum / _length * ActualWidth;
                var width = (range.Maximum - range.Minimum) / _length * ActualWidth;
                drawingContext.DrawRectangle(_coverageBrush,
                    null,
                    new Rect(left, 0, width, ActualHeight));
            }
        }
        #endregion
    }
}
