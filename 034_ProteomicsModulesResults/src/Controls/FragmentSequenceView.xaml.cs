/*
 * Shows a peptide sequence as a row of one-letter cells, with a row of forward-ion markers and a
 * row of backward-ion markers that line up with it column by column. A change to any of the four
 * dependency properties only invalidates the visual. OnRender then calls Draw, which clears the
 * three stack panels and fills them again from Sequence and FragmentIons, so the panels' children
 * are always derived from the properties. Forward ions are placed at the 1-based position equal to
 * their number, and backward ions are counted from the end of the sequence. Each marker is a
 * fixed-size grid holding two lines and a tooltip.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ObriRia.Core.Domain;

namespace Proteomics.Modules.Results.Controls
{
    /// <summary>
    /// Interaction logic for FragmentSequenceView.xaml
    /// </summary>
    public partial class FragmentSequenceView
    {
        #region Dependency Properties

        /// <summary>
        /// All four properties share OnPropertyChanged, so setting any of them schedules a full
        /// rebuild instead of changing the panels directly.
        /// </summary>
        public static readonly DependencyProperty SequenceProperty =
            DependencyProperty.Register (nameof(Sequence), typeof(string),
                typeof(FragmentSequenceView), new UIPropertyMetadata(string.Empty, OnPropertyChanged));

        public string Sequence
        {
            get => (string)GetValue(SequenceProperty);
            set => SetValue(SequenceProperty, value);
        }

        /// <summary>
        /// WPF shares this default empty list across every instance that never sets FragmentIons,
        /// and Draw only reads from it.
        /// </summary>
        public static readonly DependencyProperty FragmentIonsProperty =
            DependencyProperty.Register(nameof(FragmentIons),
                typeof(IList<FragmentIon>), typeof(FragmentSequenceView),
                new UIPropertyMetadata(new List<FragmentIon>(), OnPropertyChanged));

        public IList<FragmentIon> FragmentIons
        {
            get => (IList<FragmentIon>)GetValue(FragmentIonsProperty);
            set => SetValue(FragmentIonsProperty, value);
        }

        public static readonly DependencyProperty ForwardFragmentBrushProperty =
            DependencyProperty.Register(nameof(ForwardFragmentBrush),
                typeof(Brush), typeof(FragmentSequenceView),
                new UIPropertyMetadata(Brushes.RoyalBlue, OnPropertyChanged));

        public Brush ForwardFragmentBrush
        {
            get => (Brush)GetValue(ForwardFragmentBrushProperty);
            set => SetValue(ForwardFragmentBrushProperty, value);
        }

        public static readonly DependencyProperty BackwardFragmentBrushProperty =
            DependencyProperty.Register(nameof(BackwardFragmentBrush),
                typeof(Brush), typeof(FragmentSequenceView),
                new UIPropertyMetadata(Brushes.RoyalBlue, OnPropertyChanged));

        public Brush BackwardFragmentBrush
        {
            get => (Brush)GetValue(BackwardFragmentBrushProperty);
            set => SetValue(BackwardFragmentBrushProperty, value);
        }

        /// <summary>
        /// InvalidateVisual leads to OnRender, which calls Draw, so every property change leads to
        /// a complete rebuild of the rows.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FragmentSequenceView)?.InvalidateVisual();
        }

        #endregion

        private readonly FontWeight _sequenceFontWeight = FontWeights.Bold;
        private const int _sequenceFontSize = 12;
        /// <summary>
        /// Each residue column is 12 units wide, so a 10-residue sequence gives three rows that are
        /// each 120 units wide.
        /// </summary>
        private const double _sequenceCellWidth = 12;
        private const double _fragmentCellHeight = 7;
        private const double _fragmentStrokeThickenss = 2;

        public FragmentSequenceView()
        {
            InitializeComponent();

            // Fixing the marker rows' height keeps them 7 units tall even when no ion matches.
            forwardFragmentsStackPanel.Height = _fragmentCellHeight;
            backwardFragmentsStackPanel.Height = _fragmentCellHeight;
        }        

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Draw runs on every render pass, so the panels always reflect the current property
            // values.
            Draw();
        }

        private void ClearData()
        {
            forwardFragmentsStackPanel.Children.Clear();
            sequenceStackPanel.Children.Clear();
            backwardFragmentsStackPanel.Children.Clear();
        }
        private void Draw()
        {
            // Draw only appends children, so without this clear each render pass would duplicate
            // every cell.
            ClearData();

            // A null or empty sequence leaves all three rows empty.
            if (string.IsNullOrEmpty(Sequence))
                return;

            for (int i = 0; i < Sequence.Length; i++)
            {
                sequenceStackPanel.Children.Add(GetAminoAcid(Sequence[i]));

                // Every residue gets both marker grids even when no ion matches, so the three rows
                // stay aligned column for column.
                var forwardGrid = new Grid()
                {
                    SnapsToDevicePixels = true,
                    Width = _sequenceCellWidth,
                    Height = _fragmentCellHeight
                };

                var backwardGrid = new Grid()
                {
                    SnapsToDevicePixels = true,
                    Width = _sequenceCellWidth,
                    Height = _fragmentCellHeight
                };

                // The Children.Count checks make the first matching ion win for each cell. For
                // example, with a 7-letter sequence at i = 2, a forward ion numbered 3 matches,
                // and so does a backward ion numbered 5, because 7 - 2 = 5.
                foreach (var fragment in FragmentIons)
                {
                    if (forwardGrid.Children.Count == 0 && fragment.IsForwardIon && fragment.Number == (i + 1))
                    {
                        DrawForwardFragmentLines(fragment, forwardGrid, ForwardFragmentBrush);
                    }
                    else if (backwardGrid.Children.Count == 0 && fragment.IsBackwardIon && fragment.Number == (Sequence.Length - i))
                    {
                        DrawBackwardFragmentLines(fragment, backwardGrid, BackwardFragmentBrush);
                    }
                }

                forwardFragmentsStackPanel.Children.Add(forwardGrid);
                backwardFragmentsStackPanel.Children.Add(backwardGrid);
            }
        }

        /// <summary>
        /// The font size is taken from the cell width, 12, rather than from _sequenceFontSize.
        /// </summary>
        private FrameworkElement GetAminoAcid(char aminoAcid)
        {
            var grid = new Grid()
            {
                SnapsToDevicePixels = true,
                Width = _sequenceCellWidth
            };
            var textBlock = new TextBlock()
            {
                SnapsToDevicePixels = true,
                Text = aminoAcid.ToString(),
                TextAlignment = TextAlignment.Center,
                FontSize = _sequenceCellWidth,
                FontWeight = _sequenceFontWeight,
            };

            grid.Children.Add(textBlock);

            return grid;
        }

        /// <summary>
        /// With the current constants this draws a bracket in the lower right corner of the cell: a
        /// horizontal line at y = 6 from x = 12 back to x = 8, and a vertical line at x = 11 from y
        /// = 0 to 6.
        /// </summary>
        private void DrawForwardFragmentLines(FragmentIon fragment, Grid grid, Brush brush)
        {
            var topLine = new Line
            {
                X1 = _sequenceCellWidth,
                X2 = _sequenceCellWidth / 2 + 2,
                Y1 = _fragmentCellHeight - 1,
                Y2 = _fragmentCellHeight - 1,
                StrokeThickness = _fragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };
            var rightLine = new Line
            {
                X1 = _sequenceCellWidth - 1,
                X2 = _sequenceCellWidth - 1,
                Y1 = 0,
                Y2 = _fragmentCellHeight - 1,
                StrokeThickness = _fragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };
            grid.Children.Add(topLine);
            grid.Children.Add(rightLine);
            AddFragmentToolTip(fragment, grid);
        }

        /// <summary>
        /// This mirrors the forward marker in the upper left corner: a horizontal line at y = 1
        /// from x = 0 to 3 (12 / 2 - 3), and a vertical line at x = 0 across the full height of 7.
        /// </summary>
        private void DrawBackwardFragmentLines(FragmentIon fragment, Grid grid, Brush brush)
        {
            var topLine = new Line
            {
                X1 = 0,
                X2 = _sequenceCellWidth / 2 - 3,
                Y1 = 1,
                Y2 = 1,
                StrokeThickness = _fragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };
            var leftLine = new Line
            {
                X1 = 0,
                X2 = 0,
                Y1 = 0,
                Y2 = _fragmentCellHeight,
                StrokeThickness = _fragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };
            grid.Children.Add(topLine);
            grid.Children.Add(leftLine);
            AddFragmentToolTip(fragment, grid);
        }

        private void AddFragmentToolTip(FragmentIon fragment, Grid grid)
        {
            grid.ToolTip = new ToolTip() { Content = fragment.GetIdentifierLabel(false, true) };
            // A transparent background makes the whole grid respond to hit testing, so the tooltip
            // shows anywhere in the cell and not only over the thin lines.
            grid.Background = new SolidColorBrush(Colors.Transparent);
            // The maximum duration keeps the tooltip open while the pointer stays on the cell, and
            // a zero delay shows it at once.
            ToolTipService.SetShowDuration(grid, int.MaxValue);
            ToolTipService.SetInitialShowDelay(grid, 0);
        }
    }
}
