/*
 * Draws the Woods plot in code and redraws it whenever the view model reports new t-test results
 * or a new selected result. Each result with a numeric delta is coloured positive, negative or not
 * relevant, the selected one black at the selected thickness, and two black lines mark plus and
 * minus the significance limit across the residues covered.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core;
using SelvaTor.UI.Controls;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// The Woods plot of the two-state comparison: each compared peptide is a line over its
    /// residues at the height of its deuteration difference.
    /// </summary>
    [Export]
    public partial class StatisticsView : UserControl
    {
        [ImportingConstructor]
        public StatisticsView(StatisticsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        public override string ToString()
        {
            return "Statistics";
        }

        public StatisticsViewModel ViewModel => DataContext as StatisticsViewModel;

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StatisticsViewModel.TTestResults) || e.PropertyName == nameof(StatisticsViewModel.SelectedTTestResult))
            {
                DrawWoodsPlot();
            }
        }

        /// <summary>
        /// A difference counts as significant when its 1-p reaches the threshold and it lies
        /// further from zero than the chosen number of standard deviations.
        /// </summary>
        private void DrawWoodsPlot()
        {
            var graph = woods.GraphControl;
            // Series are cleared first, so a null result list leaves an empty plot rather than the
            // previous one.
            graph.Series.Clear();
            var results = ViewModel?.TTestResults;
            if (results == null)
            {
                return;
            }

            var type = ViewModel.SelectedResultMeasurementType;
            // The limit is NumSDThreshold times StandardDeviation, e.g. 2 × 0.25 = 0.5, so only
            // deltas beyond ±0.5 can be significant.
            var limit = ViewModel.NumSDThreshold * ViewModel.StandardDeviation;
            graph.XAxis.Title = "Residue";
            graph.YAxis.Title = "Δ " + type;

            // The range starts inverted and stays so when every delta is NaN, and the check below
            // then skips the limit lines.
            double minResidue = double.MaxValue, maxResidue = double.MinValue;
            foreach (var item in results)
            {
                var delta = item.GetDeltaValue(type);
                // A result with no delta for this measurement type is neither drawn nor counted in
                // the residue range.
                if (double.IsNaN(delta))
                {
                    continue;
                }

                // With threshold 0.95 and limit 0.5, a delta of -0.7 at 1-p 0.97 gets
                // NegativeColor, while the same delta at 1-p 0.90 gets NotRelevantColor.
                var significant = item.GetOneMinusP(type) >= ViewModel.OneMinusPThreshold && System.Math.Abs(delta) > limit;
                var color = !significant ? ViewModel.NotRelevantColor : delta > 0 ? ViewModel.PositiveColor : ViewModel.NegativeColor;
                // The selected result, found by reference, is drawn black whatever its
                // significance.
                var selected = item == ViewModel.SelectedTTestResult;
                minResidue = System.Math.Min(minResidue, item.Peptide.AminoAcidStart);
                maxResidue = System.Math.Max(maxResidue, item.Peptide.AminoAcidStop);
                graph.Series.Add(Line(item.Peptide.AminoAcidStart, item.Peptide.AminoAcidStop, delta,
                    selected ? Colors.Black : color, selected ? ViewModel.WoodsSelectedLineThickness : ViewModel.WoodsLineThickness));
            }

            if (minResidue <= maxResidue)
            {
                graph.Series.Add(Line(minResidue, maxResidue, limit, Colors.Black, 1));
                graph.Series.Add(Line(minResidue, maxResidue, -limit, Colors.Black, 1));
            }
        }

        private static XYDataSeries Line(double start, double stop, double y, Color color, double thickness)
        {
            return new XYDataSeries(new SelvaTor.Core.Domain.XYData(new List<XYPoint> { new XYPoint(start, y), new XYPoint(stop, y) }))
            {
                VisualizationType = new LinePlotVisualization { Thickness = thickness, Color = new SolidColorBrush(color) }
            };
        }

        private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            // Enter pushes the text to its bound source at once instead of waiting for the
            // binding's own update trigger.
            if (e.Key == Key.Return)
            {
                BindingOperations.GetBindingExpression((TextBox)sender, TextBox.TextProperty)?.UpdateSource();
            }
        }
    }
}
