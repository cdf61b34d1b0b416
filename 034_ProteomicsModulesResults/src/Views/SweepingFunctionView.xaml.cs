/*
 * Plots a feature's deuterium expansion sweeping function as two graphs against deuterium shift:
 * centroid differences and area differences. On every DataContext change both graphs are cleared
 * and then rebuilt from SweepingFunctionViewModel.Feature. The titles read "No selection" when
 * there is no view model and "No data" when the feature has no sweeping function. Each dictionary
 * is drawn twice from the same points, once as a line and once as circle markers.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Results.Views
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class SweepingFunctionView
    {
        public SweepingFunctionView()
        {
          this.DataContextChanged += this.OnDataContextChanged;

            this.InitializeComponent();
            this.areaGraph.XAxisTitle = "Deuterium Shift";
            this.areaGraph.YAxisTitle = "Error = (Ao - At) / At";

            this.centroidGraph.XAxisTitle = "Deuterium Shift";
            this.centroidGraph.YAxisTitle = "Error = (Do - Dt) / Dt";
        }

        public override string ToString()
        {
            return "Sweeping Fuction";
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.UpdateGraph();
        }

        private void UpdateGraph()
        {
            // Clearing first means series from an earlier selection never remain, even when one of
            // the early returns below is taken.
            this.centroidGraph.GraphControl.Series.Clear();
            this.areaGraph.GraphControl.Series.Clear();

            var vm = this.DataContext as SweepingFunctionViewModel;

            if (vm == null)
            {
                this.centroidGraph.GraphControl.Title = "No selection";
                this.areaGraph.GraphControl.Title = "No selection";
                return;
            }

            var feature = vm.Feature;

            if (feature.DeuteriumExpansionSweepingFunction == null)
            {
                this.centroidGraph.GraphControl.Title = "No data";
                this.areaGraph.GraphControl.Title = "No data";
                return;
            }

            this.centroidGraph.GraphControl.Title = "Centroid sweeping function";
            this.areaGraph.GraphControl.Title = "Area sweeping function";

            this.AddSweepingSeries(feature.DeuteriumExpansionSweepingFunction.CentroidDifferences, this.centroidGraph, Colors.RoyalBlue);
            this.AddSweepingSeries(feature.DeuteriumExpansionSweepingFunction.AreasDifferences, this.areaGraph, Colors.IndianRed);
        }

        private void AddSweepingSeries(IReadOnlyDictionary<int, double> differences, SelvaTor.UI.Controls.GraphView graph, Color color)
        {
            List<XYPoint> pts = new List<XYPoint>();

            // Points are added in the dictionary's enumeration order without sorting, and the line
            // joins them in that order.
            foreach (var item in differences)
            {
                pts.Add(new XYPoint(item.Key, item.Value));
            }

            var lineSeries = new SelvaTor.UI.Controls.XYDataSeries(new SelvaTor.Core.Domain.XYData(pts));
            // An alpha of 200 out of 255 makes the series slightly transparent, and both series
            // share this colour.
            lineSeries.VisualizationType = new LinePlotVisualization { Color = new SolidColorBrush(Color.FromArgb(200, color.R, color.G, color.B)), Thickness = 2 };

            // A second series built from the same point list puts circle markers of size 10 over
            // the line.
            var scatterSeries = new SelvaTor.UI.Controls.XYDataSeries(new SelvaTor.Core.Domain.XYData(pts));
            scatterSeries.VisualizationType = new ScatterPlotVisualization { Color = new SolidColorBrush(Color.FromArgb(200, color.R, color.G, color.B)), PointSize = 10, PointShape = PointShape.Circle };

            graph.GraphControl.Series.Add(lineSeries);
            graph.GraphControl.Series.Add(scatterSeries);
        }
    }
}
