/*
 * Draws two deuteration graphs from parent and fragment run results supplied by the view model.
 * Two dependency properties are bound one-way to the view model's ParentRunResults and
 * FragmentRunResults lists, and each change to them invalidates the visual. Every render pass then
 * clears and rebuilds both graphs from the current lists. A RunResultsUpdated subscription also
 * forces a redraw when an updated list shares items with the current parent results. The fragment
 * graph plots per-fragment averages against relative fragment length, with a line from the origin,
 * and the parent graph plots three averaged values with error bars.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using HXApp.Core.Domain;
using HXApp.Core.Events;

using MassSpecGraph.Series;
using MassSpecGraph.Series.Visualization;
using MassSpecGraph.Series.Annotation;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using SelvaTor.UI.Controls;
using ObriRia.Core.Domain;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public partial class DIAResultsView
    {
        /// <summary>
        /// Holds the parent results that feed both graphs and both titles; the change callback
        /// schedules a re-render.
        /// </summary>
        public static readonly DependencyProperty ParentRunResultsProperty =
            DependencyProperty.Register("ParentRunResults", typeof(IList<RunResult>), typeof(DIAResultsView), new UIPropertyMetadata(VisualMustChange));
        /// <summary>
        /// Holds the fragment results for the fragment graph; its change callback also schedules a
        /// re-render.
        /// </summary>
        public static readonly DependencyProperty FragmentRunResultsProperty =
            DependencyProperty.Register("FragmentRunResults", typeof(IList<RunResult>), typeof(DIAResultsView), new UIPropertyMetadata(VisualMustChange));

        
        private readonly Color _peptideColor = Colors.RoyalBlue;
        private readonly Color _peptideLabelColor = Colors.DarkBlue;
        private readonly Color _fragmentSpectrumColor = Colors.Black;
        /// <summary>
        /// Colors fragments that have more than one used value: their points and labels, and the
        /// line from the origin.
        /// </summary>
        private readonly Color _fragmentLabelColor = Colors.Red;
        /// <summary>
        /// Colors fragments with fewer than two used values, both their points and their labels.
        /// </summary>
        private readonly Color _disabledColor = Colors.Gray;

        /// <summary>
        /// Line thickness of the line from the origin in the fragment graph.
        /// </summary>
        private readonly double _deuterationPlotLineThickness = .5;
        /// <summary>
        /// Point size shared by every scatter marker on both graphs.
        /// </summary>
        private readonly double _deuterationPlotPointsSize = 8;

        /// <summary>
        /// Gets the view model.
        /// </summary>
        /// <value>
        /// The view model.
        /// </value>
        public DIAResultsViewModel ViewModel
        {
            // Yields null whenever DataContext is not a DIAResultsViewModel.
            get { return DataContext as DIAResultsViewModel; }
        }

        /// <summary>
        /// Gets the run results.
        /// </summary>
        /// <value>
        /// The run results.
        /// </value>
        private IList<RunResult> ParentRunResults
        {
            get { return (IList<RunResult>)GetValue(ParentRunResultsProperty); }
            set { SetValue(ParentRunResultsProperty, value); }
        }

        /// <summary>
        /// Gets the run results.
        /// </summary>
        /// <value>
        /// The run results.
        /// </value>
        private IList<RunResult> FragmentRunResults
        {
            get { return (IList<RunResult>)GetValue(FragmentRunResultsProperty); }
            set { SetValue(FragmentRunResultsProperty, value); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DIAResultsView"/> class.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        [ImportingConstructor]
        public DIAResultsView(DIAResultsViewModel viewModel, IEventAggregator eventAggregator)
        {
            // The handler is attached before DataContext is assigned below, so that assignment
            // fires it and sets up the bindings.
            DataContextChanged += OnDataContextChanged;

            InitializeComponent();
            DataContext = viewModel;

            fragmentDeuteration.GraphControl.XAxis.Title = @"Relative Fragment Length";
            fragmentDeuteration.GraphControl.YAxis.Title = @"% Corrected Deuteration";

            // The x positions 1, 2 and 3 named here are the x coordinates DrawParentPlot gives its
            // three markers.
            parentDeuteration.GraphControl.XAxis.Title = @"Type (1 = Measured, 2 = Fitted, 3 = Rescued)";
            parentDeuteration.GraphControl.YAxis.Title = @"% Corrected Deuteration";

            // Delivered on the UI thread because the handler calls InvalidateVisual on this
            // element.
            eventAggregator.GetEvent<RunResultsUpdated>().Subscribe(OnResultsUpdated, ThreadOption.UIThread);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return @"DIA Results [BETA]";
        }

        /// <summary>
        /// Visuals must change.
        /// </summary>
        /// <param name="dp">The dp.</param>
        /// <param name="args">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void VisualMustChange(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            // The != test compares object references, so only a different list instance triggers a
            // redraw; changing items inside the same list does not.
            if (dp is DIAResultsView view && args.OldValue != args.NewValue) { view.InvalidateVisual(); }
        }

        /// <summary>
        /// When overridden in a derived class, participates in rendering operations that are directed by the layout system. The rendering instructions for this element are not used directly when this method is invoked, and are instead preserved for later asynchronous use by layout and drawing.
        /// </summary>
        /// <param name="drawingContext">The drawing instructions for a specific element. This context is provided to the layout system.</param>
        protected override void OnRender(DrawingContext drawingContext) { base.OnRender(drawingContext); UpdateGraphs(); }

        /// <summary>
        /// Called when [data context changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The bindings take their paths relative to DataContext and are set only when the new
            // context is the view model.
            if (e.NewValue is DIAResultsViewModel)
            {
                SetBinding(ParentRunResultsProperty, new Binding("ParentRunResults") { Mode = BindingMode.OneWay });
                SetBinding(FragmentRunResultsProperty, new Binding("FragmentRunResults") { Mode = BindingMode.OneWay });
            }
        }

        /// <summary>
        /// Updates the graphs.
        /// </summary>
        private void UpdateGraphs()
        {
            // Both graphs are rebuilt on every render, including renders caused by layout rather
            // than by data changes.
            DrawFragmentPlot();
            DrawParentPlot();
        }

        /// <summary>
        /// Draws the fragment plot.
        /// </summary>
        private void DrawFragmentPlot()
        {
            // Clear graph
            fragmentDeuteration.GraphControl.Series.Clear();

            // Check to see if data exists
            if (FragmentRunResults == null || !FragmentRunResults.Any())
            {
                // Returning here leaves the graph without series, because they were already
                // cleared above.
                fragmentDeuteration.GraphControl.Title = @"No results";
                return;
            }

            fragmentDeuteration.GraphControl.Title = GetTitle();
            // Relies on ParentRunResults holding at least one item, because First throws on an
            // empty list; only the fragment list is checked above.
            RunResult parent = ParentRunResults.First();

            List<(FragmentIon, XYPoint, double, bool)> fragmentData = new List<(FragmentIon, XYPoint, double, bool)>();
            // Each distinct identifier label becomes one point, so repeated results for one
            // fragment collapse into a single mean with its standard deviation.
            foreach (IGrouping<string, RunResult> grouping in FragmentRunResults.GroupBy(item => item.FragmentIon.GetIdentifierLabel()))
            {
                // Only results flagged IsUsedInCalculation enter the mean; e.g. a group with used
                // values 30 and 34 gives averageY 32.
                List<double> values = grouping.Where(item => item.IsUsedInCalculation).Select(item => item.CorrectedPercentFittedDeuteration).ToList();
                double averageY = values.GetAverage();
                double dy = values.GetStandardDeviation();

                FragmentIon fragment = grouping.First().FragmentIon;
                fragmentData.Add((fragment, new XYPoint(Convert.ToDouble(fragment.Sequence.Length) / parent.Peptide.Sequence.Length, averageY), dy, values.Count > 1));
            }

            // Points whose flag is true, drawn in the fragment label color.
            XYDataSeries fragmentSeries = new XYDataSeries(new XYData(fragmentData.Where(tup => tup.Item4).Select(tup => tup.Item2).ToList())
            {
                Title = @"Fragment Deuteration"
            })
            {
                VisualizationType = new ScatterPlotVisualization() { PointSize = _deuterationPlotPointsSize, PointShape = PointShape.Circle, Color = new SolidColorBrush(_fragmentLabelColor) },
            };

            // Points from groups with zero or one used value, drawn in the disabled color.
            XYDataSeries unAreaFragmentSeries = new XYDataSeries(new XYData(fragmentData.Where(tup => !tup.Item4).Select(tup => tup.Item2).ToList())
            {
                Title = @"Fragment Deuteration"
            })
            {
                VisualizationType = new ScatterPlotVisualization() { PointSize = _deuterationPlotPointsSize, PointShape = PointShape.Circle, Color = new SolidColorBrush(_disabledColor) },
            };

            // Add labels
            foreach ((FragmentIon fragment, XYPoint point, double dy, bool isIncludedInRegression) data in fragmentData)
            {
                bool includeInCalculation = data.isIncludedInRegression;
                // The label sits at the point itself, and its color follows the same flag as the
                // point series.
                MSPeakLabel label = new MSPeakLabel(data.point.X, data.point.Y, data.fragment.GetIdentifierLabel(false), $"{data.fragment.Charge}+", false, includeInCalculation ? _fragmentLabelColor : _disabledColor, data.fragment, null) { IsHighlighted = true };
                // Only flagged fragments get a label and an error bar; each bar spans averageY ±
                // dy at the same x.
                if (includeInCalculation)
                {
                    fragmentSeries.PeakList.Add(label);
                    fragmentSeries.Annotations.Add(new ErrorBarAnnotation(Colors.Black, .5, 8, DashStyles.Solid, data.point.X, data.point.Y + data.dy, data.point.Y - data.dy));
                }
            }

            // Runs from (0,0) to (1, mean rescued fitted deuteration over all parent results, used
            // or not); e.g. parents at 40 and 50 end the line at (1,45), and it passes (0.5,22.5).
            XYDataSeries regressionSeries = new XYDataSeries(new XYData(new List<XYPoint>() { new XYPoint(0, 0), new XYPoint(1, ParentRunResults.Average(item => item.CorrectedPercentRescuedFittedDeuteration)) })
            {
                Title = @"Regression Deuteration"
            })
            {
                VisualizationType = new LinePlotVisualization() { Thickness = _deuterationPlotLineThickness, Color = new SolidColorBrush(_fragmentLabelColor) }
            };

            // Only these two series are added to the graph.
            fragmentDeuteration.GraphControl.Series.Add(fragmentSeries);
            
            fragmentDeuteration.GraphControl.Series.Add(regressionSeries);
        }

        /// <summary>
        /// Draws the parent plot.
        /// </summary>
        private void DrawParentPlot()
        {
            // Clear graph
            parentDeuteration.GraphControl.Series.Clear();

            // Check to see if data exists
            if (ParentRunResults == null || !ParentRunResults.Any())
            {
                parentDeuteration.GraphControl.Title = @"No results";
                return;
            }

            parentDeuteration.GraphControl.Title = GetTitle();
            
            // Measured and fitted averages use only results flagged IsUsedInCalculation.
            double averageMeasured = ParentRunResults.Where(item => item.IsUsedInCalculation).Select(item => item.CorrectedPercentMeasuredDeuteration).GetAverage();
            double dyMeasured = ParentRunResults.Where(item => item.IsUsedInCalculation).Select(item => item.CorrectedPercentMeasuredDeuteration).GetStandardDeviation();
            
            double averageFitted = ParentRunResults.Where(item => item.IsUsedInCalculation).Select(item => item.CorrectedPercentFittedDeuteration).GetAverage();
            double dyFitted = ParentRunResults.Where(item => item.IsUsedInCalculation).Select(item => item.CorrectedPercentFittedDeuteration).GetStandardDeviation();
            
            // Unlike the two values above, the rescued value is averaged over every parent result,
            // with no IsUsedInCalculation filter.
            double averageRescuedFitted = ParentRunResults.Select(item => item.CorrectedPercentRescuedFittedDeuteration).GetAverage();
            double dyRescuedFitted = ParentRunResults.Select(item => item.CorrectedPercentRescuedFittedDeuteration).GetStandardDeviation();

            // Placed at x = 1; the fitted and rescued markers follow at x = 2 and 3, matching the
            // axis title.
            XYDataSeries measuredSeries = new XYDataSeries(new XYData(new List<XYPoint>() { new XYPoint(1, averageMeasured) }));
            {
                measuredSeries.VisualizationType = new ScatterPlotVisualization() { PointSize = _deuterationPlotPointsSize, PointShape = PointShape.Circle, Color = Brushes.RoyalBlue };
                // The error bar spans one standard deviation above and below the mean at the same
                // x.
                measuredSeries.Annotations.Add(new ErrorBarAnnotation(Colors.Black, .5, 8, DashStyles.Solid, 1, averageMeasured + dyMeasured, averageMeasured - dyMeasured));
            }

            XYDataSeries fittedSeries = new XYDataSeries(new XYData(new List<XYPoint>() { new XYPoint(2, averageFitted) }));
            {
                fittedSeries.VisualizationType = new ScatterPlotVisualization() { PointSize = _deuterationPlotPointsSize, PointShape = PointShape.Circle, Color = Brushes.Orange };
                fittedSeries.Annotations.Add(new ErrorBarAnnotation(Colors.Black, .5, 8, DashStyles.Solid, 2, averageFitted + dyFitted, averageFitted - dyFitted));
            }


            XYDataSeries rescuedFittedSeries = new XYDataSeries(new XYData(new List<XYPoint>() { new XYPoint(3, averageRescuedFitted) }));
            {
                rescuedFittedSeries.VisualizationType = new ScatterPlotVisualization() { PointSize = _deuterationPlotPointsSize, PointShape = PointShape.Circle, Color = Brushes.Green };
                rescuedFittedSeries.Annotations.Add(new ErrorBarAnnotation(Colors.Black, .5, 8, DashStyles.Solid, 3, averageRescuedFitted + dyRescuedFitted, averageRescuedFitted - dyRescuedFitted));
            }

            // The highest error-bar top among the three markers; e.g. means 30, 35 and 33 with
            // deviations 2, 4 and 1 give 39.
            double maxY = Math.Max(Math.Max(averageMeasured + dyMeasured, averageFitted + dyFitted), averageRescuedFitted + dyRescuedFitted);
            // Its transparent points stretch the data range from (0,0) to (4, maxY), so zero, all
            // three markers and the tallest bar lie inside it.
            XYDataSeries zeroSeries = new XYDataSeries(new XYData(new List<XYPoint>() { new XYPoint(0, 0), new XYPoint(4, maxY) }))
            {
                VisualizationType = new ScatterPlotVisualization() { Color = Brushes.Transparent }
            };

            // The three visible markers go in first and the transparent range series last.
            parentDeuteration.GraphControl.Series.Add(measuredSeries);
            parentDeuteration.GraphControl.Series.Add(fittedSeries);
            parentDeuteration.GraphControl.Series.Add(rescuedFittedSeries);
            parentDeuteration.GraphControl.Series.Add(zeroSeries);
        }
        
        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <returns></returns>
        private string GetTitle()
        {
            if (ParentRunResults == null || !ParentRunResults.Any())
            {
                // Both draw methods check for empty parent results before calling this, so this
                // branch is only a guard.
                return @"No peptide";
            }
            RunResult parent = ParentRunResults.First();
            // Yields two lines: the peptide Id, then the sequence followed by its monoisotopic
            // mass and charge in parentheses.
            return $"Id: {parent.Peptide.Id}{Environment.NewLine}{parent.Peptide.Sequence} ({parent.Peptide.MonoIsotopicMass}, +{parent.Peptide.Charge})";
        }

        /// <summary>
        /// Called when [results updated].
        /// </summary>
        /// <param name="runResults">The run results.</param>
        private void OnResultsUpdated(IList<RunResult> runResults)
        {
            // Updates that arrive before the binding has supplied parent results are ignored.
            if (ParentRunResults == null) { return; }
            // Redraws only when the updated list shares at least one item with the current parent
            // results, under RunResult's equality; updates touching only fragment results do not
            // trigger this.
            if(ParentRunResults.Intersect(runResults).Any()) { InvalidateVisual(); }
        }
    }
}
