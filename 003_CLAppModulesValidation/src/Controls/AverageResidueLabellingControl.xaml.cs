/*
 * Draws the residue labelling result held in the DataContext as a horizontal strip with one column
 * of fixed width per residue. Each column shows the residue letter, a bar scaled to that residue's
 * average labelling, and four rows of fragment markers, split into forward and backward ions and
 * into labelled and unlabelled ones. Every render clears the six stack panels and rebuilds their
 * children from the view model. A change of DataContext forces such a render. Tooltips on the bars
 * and on the fragment cells show the values behind them.
 */
using CLApp.Core.Domain;
using ObriRia.Core.Utility;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CLApp.Modules.Validation.Controls
{
    /// <summary>
    /// Interaction logic for AverageResidueLabellingControl.xaml
    /// </summary>
    public partial class AverageResidueLabellingControl : UserControl
    {
        /// <summary>
        /// Height of one fragment-marker cell. The line coordinates in the two draw methods are
        /// derived from it and from SequenceCellWidth, so changing either one moves the markers.
        /// </summary>
        private readonly double FragmentCellHeight = 7;
        private const int SequenceFontSize = 12;
        /// <summary>
        /// Width shared by the letter, the bar and the four fragment grids of a column, which keeps
        /// all rows aligned residue by residue.
        /// </summary>
        private const double SequenceCellWidth = 12;
        /// <summary>
        /// Full height of the labelling row. The bar for the maximum average labelling fills it.
        /// </summary>
        private const double SequenceCellHeight = 40;
        private readonly FontWeight _sequenceFontWeight = FontWeights.Bold;
        private const double FragmentStrokeThickenss = 2;
        private readonly Brush _unlabelledBrush = new SolidColorBrush(Colors.Blue);
        private readonly Brush _labelledBrush = new SolidColorBrush(Colors.Blue);
        /// <summary>
        /// Conditioned fragments are drawn in this colour whatever their label count.
        /// </summary>
        private readonly Brush _conditionedBrush = new SolidColorBrush(Colors.DarkOrange);

        /// <summary>
        /// Constructor.
        /// </summary>
        public AverageResidueLabellingControl()
        {
            InitializeComponent();

            // A new DataContext means a different view model, so the visual is invalidated to make
            // OnRender rebuild the children from it.
            DataContextChanged += (sender, args) =>
            {
                InvalidateVisual();
            };
        }

        /// <summary>
        /// The view model.
        /// </summary>
        public ResidueLabellingResultWrapper ViewModel
        {
            // Returns null when DataContext is unset or of another type, and Update then draws
            // nothing.
            get { return DataContext as ResidueLabellingResultWrapper; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Handles redrawing of the control.
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Update clears every panel before drawing, so repeated renders do not duplicate
            // children.
            Update();
        }

        private void Update()
        {
            // Clearing comes before the null check so that removing the view model also empties
            // the control.
            ClearData();

            if (ViewModel == null)
            {
                return;
            }

            DrawData();
        }

        private void ClearData()
        {
            labelledForwardFragmentsStackPanel.Children.Clear();
            unlabelledForwardFragmentsStackPanel.Children.Clear();
            labellingStackPanel.Children.Clear();
            sequenceStackPanel.Children.Clear();
            unlabelledBackwardFragmentsStackPanel.Children.Clear();
            labelledBackwardFragmentsStackPanel.Children.Clear();
        }

        private void DrawData()
        {
            // A fixed panel height gives the bottom-aligned bars a common baseline and a scale of
            // 40 units.
            labellingStackPanel.Height = SequenceCellHeight;

            // Each pass adds one child to each of the six panels, so index i refers to the same
            // residue in every panel. AverageLabeling needs at least as many entries as Sequence.
            for (int i = 0; i < ViewModel.Sequence.Length; i++)
            {
                sequenceStackPanel.Children.Add(GetAminoAcid(ViewModel.Sequence[i]));
                labellingStackPanel.Children.Add(GetBar(ViewModel.AverageLabeling[i], ViewModel.MaxAverageLabelling));

                var unlabelledForwardFragmentsGrid = new Grid()
                {
                    SnapsToDevicePixels = true,
                    Width = SequenceCellWidth,
                    Height = FragmentCellHeight
                };

                var unlabelledBackwardFragmentsGrid = new Grid()
                {
                    SnapsToDevicePixels = true,
                    Width = SequenceCellWidth,
                    Height = FragmentCellHeight
                };

                var labelledForwardFragmentsGrid = new Grid()
                {
                    SnapsToDevicePixels = true,
                    Width = SequenceCellWidth,
                    Height = FragmentCellHeight
                };

                var labelledBackwardFragmentsGrid = new Grid()
                {
                    SnapsToDevicePixels = true,
                    Width = SequenceCellWidth,
                    Height = FragmentCellHeight
                };

                // Conditioned fragments come first. A grid takes only the first fragment that
                // matches it, so a conditioned fragment wins a cell over an unconditioned one at
                // the same position.
                foreach (var fragment in ViewModel.Fragments.OrderByDescending(item => item.IsConditioned))
                {
                    var forwardFragmentsGrid = unlabelledForwardFragmentsGrid;
                    var backwardFragmentsGrid = unlabelledBackwardFragmentsGrid;

                    var brush = _unlabelledBrush;

                    // A fragment with at least one label goes to the labelled rows. All others
                    // stay in the unlabelled rows.
                    if (fragment.NumLabels > 0)
                    {
                        forwardFragmentsGrid = labelledForwardFragmentsGrid;
                        backwardFragmentsGrid = labelledBackwardFragmentsGrid;
                        brush = _labelledBrush;
                    }

                    if (fragment.IsConditioned)
                    {
                        brush = _conditionedBrush;
                    }

                    // A forward ion numbered n goes in column n - 1; for example, number 3 lands
                    // at i = 2. A grid that already holds lines is skipped, so each grid shows at
                    // most one fragment.
                    if (forwardFragmentsGrid.Children.Count == 0 && PeptideUtility.IsForwardIon(fragment.Fragment.Type) && fragment.Fragment.Number == i + 1)
                    {
                        DrawForwardFragmentLines(fragment, forwardFragmentsGrid, brush);
                    }
                    else if (backwardFragmentsGrid.Children.Count == 0 && PeptideUtility.IsBackwardIon(fragment.Fragment.Type) && fragment.Fragment.Number == ViewModel.Sequence.Length - i)
                    {
                        // This branch is reached only when the forward test fails. A backward ion
                        // numbered n goes in column Length - n; for example, with 10 residues,
                        // number 3 lands at i = 7, the column where the last three residues begin.
                        DrawBackwardFragmentLines(fragment, backwardFragmentsGrid, brush);
                    }
                }

                // Grids are added even when empty, so every column keeps its width and the rows
                // stay aligned.
                unlabelledForwardFragmentsStackPanel.Children.Add(unlabelledForwardFragmentsGrid);
                unlabelledBackwardFragmentsStackPanel.Children.Add(unlabelledBackwardFragmentsGrid);

                labelledForwardFragmentsStackPanel.Children.Add(labelledForwardFragmentsGrid);
                labelledBackwardFragmentsStackPanel.Children.Add(labelledBackwardFragmentsGrid);
            }
        }

        private FrameworkElement GetAminoAcid(char aminoAcid)
        {
            var cell = new Grid() { SnapsToDevicePixels = true, Width = SequenceCellWidth };
            
            var aminoAcidTextBlock = new TextBlock()
            {
                SnapsToDevicePixels = true,
                Text = aminoAcid.ToString(),
                TextAlignment = TextAlignment.Center,
                FontSize = SequenceCellWidth,
                FontWeight = _sequenceFontWeight
            };

            cell.Children.Add(aminoAcidTextBlock);

            return cell;
        }

        private FrameworkElement GetBar(double labelling, double maxLabelling)
        {
            // The height scales linearly. For example, labelling 0.5 with a maximum of 2 gives
            // 0.25 × 40 = 10 units.
            var bar = new Grid()
            {
                SnapsToDevicePixels = true,
                Width = SequenceCellWidth,
                Height = (labelling / maxLabelling) * SequenceCellHeight,
                Background = _labelledBrush,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            bar.ToolTip = new ToolTip { Content = labelling.ToString("F4") };

            // With zero delay and the maximal duration, the tooltip appears at once and stays
            // while the pointer is over the bar.
            ToolTipService.SetShowDuration(bar, int.MaxValue);
            ToolTipService.SetInitialShowDelay(bar, 0);
            // Bottom alignment makes the bars grow upward from the base of the labelling row.
            bar.VerticalAlignment = VerticalAlignment.Bottom;

            return bar;
        }

        private void DrawForwardFragmentLines(FragmentIdentification fragment, Grid grid, Brush brush)
        {
            // Runs along the bottom of the cell from the right edge (x = 12) to x = 8. Together
            // with the vertical stroke it forms a hook at the right boundary of the column.
            var top = new Line()
            {
                X1 = SequenceCellWidth,
                X2 = (SequenceCellWidth / 2) + FragmentStrokeThickenss,
                Y1 = FragmentCellHeight - 1,
                Y2 = FragmentCellHeight - 1,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            // Placed half a stroke inside the right edge (x = 11) so the 2-unit stroke stays
            // within the cell.
            var vertical = new Line()
            {
                X1 = SequenceCellWidth - (FragmentStrokeThickenss / 2),
                X2 = SequenceCellWidth - (FragmentStrokeThickenss / 2),
                Y1 = 0,
                Y2 = FragmentCellHeight - 1,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            grid.Children.Add(top);
            grid.Children.Add(vertical);

            AddFragmentToolTip(fragment, grid);
        }

        private void DrawBackwardFragmentLines(FragmentIdentification fragment, Grid grid, Brush brush)
        {
            // Short stroke at the top, from the left edge to a quarter of the width (x = 3). It
            // forms a hook at the left boundary of the column.
            var top = new Line()
            {
                X1 = 0,
                X2 = SequenceCellWidth / 4,
                Y1 = 1,
                Y2 = 1,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            var vertical = new Line()
            {
                X1 = 0,
                X2 = 0,
                Y1 = 0,
                Y2 = FragmentCellHeight,
                StrokeThickness = FragmentStrokeThickenss,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            grid.Children.Add(top);
            grid.Children.Add(vertical);

            AddFragmentToolTip(fragment, grid);
        }

        private void AddFragmentToolTip(FragmentIdentification fragment, Grid grid)
        {
            grid.ToolTip = new ToolTip { Content = fragment.Label };
            // A transparent background makes the whole cell hit-testable, so the tooltip appears
            // anywhere over the cell and not only over the thin lines.
            grid.Background = new SolidColorBrush(Colors.Transparent);
            ToolTipService.SetShowDuration(grid, int.MaxValue);
            ToolTipService.SetInitialShowDelay(grid, 0);
        }
    }
}
