/*
 * Draws a residue-by-residue labelling chart from a ResidueLabellingResultWrapper data context. It
 * shows a row of amino-acid letters, bars above and below it scaled to the forward and backward
 * labelling values, and fragment markers split into labelled and unlabelled rows. Each render pass
 * clears the seven stack panels and rebuilds all their children, and a data-context change forces
 * a new render pass. Each residue adds one fixed-width cell to every panel, so the panels stay
 * column-aligned. Fragments are placed by comparing their ion number with the residue position.
 */
using CLApp.Core.Domain;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CLApp.Modules.Validation.Controls
{
    public partial class ResidueLabellingControl : UserControl
    {
        /// <summary>
        /// InvalidateVisual schedules OnRender, which is where the panels are rebuilt, so swapping
        /// the view model is enough to refresh the chart.
        /// </summary>
        public ResidueLabellingControl()
        {
            InitializeComponent();

            // redraw whenever the data context changes
            DataContextChanged += (sender, args) => InvalidateVisual();
        }

        #region Public Properties

        public ResidueLabellingResultWrapper ViewModel
        {
            // Yields null when the data context is not a ResidueLabellingResultWrapper, which
            // Update treats as nothing to draw.
            get => DataContext as ResidueLabellingResultWrapper;
            set => DataContext = value;
        }

        #endregion

        #region Protected Methods

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Rebuilding the children on each render keeps the panels in step with the current
            // view model.
            Update();
        }

        #endregion

        #region Private methods

        private void Update()
        {
            // Clearing comes before the null check, so a missing view model leaves an empty
            // control rather than the previous chart, and repeated renders never stack duplicate
            // cells.
            ClearData();

            if (ViewModel == null)
                return;

            DrawData();
        }

        /// <summary>
        /// Clears all elements in the control.
        /// </summary>
        private void ClearData()
        {
            labelledForwardFragmentsStackPanel.Children.Clear();
            unlabelledForwardFragmentsStackPanel.Children.Clear();
            forwardLabellingStackPanel.Children.Clear();
            sequenceStackPanel.Children.Clear();
            backwardLabellingStackPanel.Children.Clear();
            unlabelledBackwardFragmentsStackPanel.Children.Clear();
            labelledBackwardFragmentsStackPanel.Children.Clear();
        }

        private void DrawData()
        {
            // Bars are scaled into this fixed height, so both labelling rows are set to it for a
            // full-scale bar to fill its row exactly.
            forwardLabellingStackPanel.Height = SequenceCellHeight;
            backwardLabellingStackPanel.Height = SequenceCellHeight;
            // ForwardLabeling and BackwardLabeling are read at the same index as Sequence, so each
            // must be at least as long as the sequence.
            for (int index = 0; index < ViewModel.Sequence.Length; index++)
            {
                sequenceStackPanel.Children.Add(GetAminoAcid(ViewModel.Sequence[index]));
                forwardLabellingStackPanel.Children.Add(GetForwardBar(ViewModel.ForwardLabeling[index], ViewModel.MaxLabelling));
                backwardLabellingStackPanel.Children.Add(GetBackwardBar(ViewModel.BackwardLabeling[index], ViewModel.MaxLabelling));

                // Four cells per residue are made even when no fragment lands here, so the
                // fragment rows keep one column per letter.
                var unlabelledForwardFragmentsGrid = new Grid { SnapsToDevicePixels = true, Width = SequenceCellWidth, Height = FragmentCellHeight };
                var unlabelledBackwardFragmentsGrid = new Grid { SnapsToDevicePixels = true, Width = SequenceCellWidth, Height = FragmentCellHeight };
                var labelledForwardFragmentsGrid = new Grid { SnapsToDevicePixels = true, Width = SequenceCellWidth, Height = FragmentCellHeight };
                var labelledBackwardFragmentsGrid = new Grid { SnapsToDevicePixels = true, Width = SequenceCellWidth, Height = FragmentCellHeight };
                foreach (var fragment in ViewModel.Fragments)
                {
                    // default to trying to add to the unlabelled grids
                    var forwardFragmentsGrid = unlabelledForwardFragmentsGrid;
                    var backwardFragmentsGrid = unlabelledBackwardFragmentsGrid;

                    // default to unlabelled brush
                    var brush = _unlabelledBrush;

                    // if the fragment is labelled, we want to add the fragments to the labelled grids
                    if (fragment.NumLabels > 0)
                    {
                        forwardFragmentsGrid = labelledForwardFragmentsGrid;
                        backwardFragmentsGrid = labelledBackwardFragmentsGrid;
                        brush = _labelledBrush;
                    }

                    // A forward fragment numbered n ends after residue n, so it is marked at index
                    // n-1; a backward fragment numbered n covers the last n residues, so in a
                    // 10-residue sequence fragment 7 is marked at index 3. The empty-grid check
                    // means only the first matching fragment in the list is drawn in each cell;
                    // later matches are skipped.
                    if (forwardFragmentsGrid.Children.Count == 0 && ObriRia.Core.Utility.PeptideUtility.IsForwardIon(fragment.Fragment.Type) && fragment.Fragment.Number == index + 1)
                        DrawForwardFragmentLines(fragment, forwardFragmentsGrid, brush);
                    else if (backwardFragmentsGrid.Children.Count == 0 && ObriRia.Core.Utility.PeptideUtility.IsBackwardIon(fragment.Fragment.Type) && fragment.Fragment.Number == ViewModel.Sequence.Length - index)
                        DrawBackwardFragmentLines(fragment, backwardFragmentsGrid, brush);
                }
                // Adding the cells after the fragment loop keeps one child per residue in each
                // fragment panel, whether or not a marker was drawn.
                unlabelledForwardFragmentsStackPanel.Children.Add(unlabelledForwardFragmentsGrid);
                unlabelledBackwardFragmentsStackPanel.Children.Add(unlabelledBackwardFragmentsGrid);
                labelledForwardFragmentsStackPanel.Children.Add(labelledForwardFragmentsGrid);
                labelledBackwardFragmentsStackPanel.Children.Add(labelledBackwardFragmentsGrid);
            }
        }

        /// <summary>
        /// Gets a grid representing an amino acid in the sequence
        /// </summary>
        private FrameworkElement GetAminoAcid(char aminoAcid)
        {
            // create the grid to be returned
            var grid = new Grid { SnapsToDevicePixels = true, Width = SequenceCellWidth };

            // create the text block
            var aminoAcidTextBlock = new TextBlock { SnapsToDevicePixels = true, Text = aminoAcid.ToString(), TextAlignment = TextAlignment.Center, FontSize = SequenceCellWidth, FontWeight = _sequenceFontWeight };

            // add the text block to the grid
            grid.Children.Add(aminoAcidTextBlock);

            return grid;
        }

        private FrameworkElement GetForwardBar(double labelling, double maxLabelling)
        {
            // get the bar
            var bar = GetBar(labelling, maxLabelling);

            // align it to the top
            bar.VerticalAlignment = VerticalAlignment.Top;

            return bar;
        }

        private FrameworkElement GetBackwardBar(double labelling, double maxLabelling)
        {
            // get the bar
            var bar = GetBar(labelling, maxLabelling);

            // align it to the bottom
            bar.VerticalAlignment = VerticalAlignment.Bottom;

            return bar;
        }

        private FrameworkElement GetBar(double labelling, double maxLabelling)
        {
            // Height is the labelling as a fraction of the maximum, times the row height:
            // labelling 0.5 with a maximum of 2 gives 0.25 × 30 = 7.5 pixels.
            var grid = new Grid { SnapsToDevicePixels = true, Width = SequenceCellWidth, Height = labelling / maxLabelling * SequenceCellHeight, Background = _labelledBrush, HorizontalAlignment = HorizontalAlignment.Center };
            // The exact value is shown to four decimals, for example 0.5 as 0.5000.
            grid.ToolTip = new ToolTip { Content = labelling.ToString("F4") };
            // An unbounded show duration and zero delay make the tooltip appear at once and stay
            // while the pointer is over the bar.
            ToolTipService.SetShowDuration(grid, int.MaxValue);
            ToolTipService.SetInitialShowDelay(grid, 0);

            return grid;
        }

        private void DrawForwardFragmentLines(FragmentIdentification fragment, Grid grid, Brush brush)
        {
            // The two lines form an L at the cell's bottom-right corner: a short stroke from x 12
            // back to 8 along y 6, and a vertical stroke at x 11 from the top down to y 6, marking
            // the break after this residue.
            var horizontalLine = new Line
            {
                X1 = SequenceCellWidth,
                X2 = SequenceCellWidth - 4,
                Y1 = FragmentCellHeight - 1,
                Y2 = FragmentCellHeight - 1,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            var verticalLine = new Line
            {
                X1 = SequenceCellWidth - 1,
                X2 = SequenceCellWidth - 1,
                Y1 = 0,
                Y2 = FragmentCellHeight - 1,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            grid.Children.Add(horizontalLine);
            grid.Children.Add(verticalLine);

            AddFragmentToolTip(fragment, grid);
        }

        private void DrawBackwardFragmentLines(FragmentIdentification fragment, Grid grid, Brush brush)
        {
            // The two lines form a mark at the cell's top-left corner: a stroke from x 0 to 3 at y
            // 1, and a vertical stroke at x 0 over the full cell height, marking the break before
            // this residue.
            var horizontalLine = new Line
            {
                X1 = 0,
                X2 = 3,
                Y1 = FragmentStrokeThickenss / 2,
                Y2 = FragmentStrokeThickenss / 2,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            var verticalLine = new Line
            {
                X1 = 0,
                X2 = 0,
                Y1 = 0,
                Y2 = FragmentCellHeight,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            grid.Children.Add(horizontalLine);
            grid.Children.Add(verticalLine);

            AddFragmentToolTip(fragment, grid);
        }

        private void AddFragmentToolTip(FragmentIdentification fragment, Grid grid)
        {
            grid.ToolTip = new ToolTip { Content = fragment.Label };
            // WPF does not hit-test a panel with a null background, so the transparent fill lets
            // the tooltip appear anywhere in the cell, not only over the thin lines.
            grid.Background = new SolidColorBrush(Colors.Transparent);
            ToolTipService.SetShowDuration(grid, int.MaxValue);
            ToolTipService.SetInitialShowDelay(grid, 0);
        }

        #endregion        

        #region Fields

        private const int SequenceFontSize = 12;
        /// <summary>
        /// Every cell in every panel uses this width, which keeps the columns aligned; it also
        /// serves as the letter font size.
        /// </summary>
        private const double SequenceCellWidth = 12;
        /// <summary>
        /// Full height of each labelling bar row, reached when a value equals the maximum.
        /// </summary>
        private const double SequenceCellHeight = 30;
        /// <summary>
        /// Height of each fragment marker cell; the forward and backward lines are laid out
        /// relative to it.
        /// </summary>
        private readonly double FragmentCellHeight = 7;
        private const double FragmentStrokeThickenss = 2;

        private readonly FontWeight _sequenceFontWeight = FontWeights.Bold;
        private readonly Brush _unlabelledBrush = new SolidColorBrush { Color = Colors.Blue };
        private readonly Brush _labelledBrush = new SolidColorBrush { Color = Colors.Blue };

        #endregion
    }
}
