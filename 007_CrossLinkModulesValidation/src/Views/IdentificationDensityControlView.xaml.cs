/*
 * Window with one untitled scatter plot of accepted run results, with each result's
 * monoisotopic-peak ppm error on the x axis and its precursor-peak ppm error on the y axis. The
 * constructor stores the view model, makes it the data context, clears the plot titles and draws
 * once. Later data-context changes redraw through the same Update method, which reads the view
 * model stored by the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CrossLink.Core.Domain;
using CrossLink.Modules.Validation.Controls;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Visualization;

namespace CrossLink.Modules.Validation.Views
{
    /// <summary>
    /// Interaction logic for MassAccuracyPlotView.xaml
    /// </summary>
    public partial class IdentificationDensityControlView : Window
    {
        private IdentificationDensityControlVM ViewModel;

        #region Constructors

        public IdentificationDensityControlView(IdentificationDensityControlVM viewModel)
        {
            Owner = Application.Current.MainWindow;

            this.ViewModel = viewModel;
            this.DataContext = viewModel;

            InitializeComponent();         

            this.ppmPlot.GraphControl.XAxis.Title = "";
            this.ppmPlot.GraphControl.YAxis.Title = "";
            this.ppmPlot.GraphControl.Title = "";
            this.ppmPlot.GraphControl.OptimizeByDisablingUserPlotInteraction = true;

            this.Update();
            this.DataContextChanged += this.ResultSummaryViewDataContextChanged;
        }

        #endregion

        #region Public Methods

        #endregion

        #region Private Methods

        private void ResultSummaryViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.Update();
        }

        private void Update()
        {
            // Clearing first stops each redraw from stacking series on top of earlier ones, and
            // leaves an empty plot when there is no view model.
            this.ppmPlot.GraphControl.Series.Clear();

			if (this.ViewModel == null)
			{
				return; 
			}

            var accRRs = this.ViewModel.Result.RunResults.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted); 
            AddPoints(accRRs, Colors.CornflowerBlue); 
        }

        private void AddPoints(IEnumerable<Core.Domain.RunResult> rrs, Color color)
        {
            List<double> massAccData = new List<double>();
            List<double> scoreData = new List<double>();

            // The two lists grow in step, so the i-th x value and the i-th y value belong to the
            // same run result; an empty input yields an empty series.
            foreach (var rr in rrs)
			{
                massAccData.Add(rr.MonoisotopicPeakObservedPPM);
                scoreData.Add(rr.PrecursorPeakObservedPPM);
			}

            // Alpha 125 of 255 makes the points about half opaque, so overlapping points show up
            // as denser areas.
            var color1 = Color.FromArgb((byte)125, color.R, color.G, color.B);

            var series1 = new PointSeries(massAccData, scoreData);
            var vis1 = new ScatterPlotVisualization { PointShape = PointShape.Circle, PointSize = 7.0 };
            vis1.Color = new SolidColorBrush(color1);
            vis1.DimmedPercentage = 0.5; 

            series1.VisualizationType = vis1;

            this.ppmPlot.GraphControl.Series.Add(series1);
        }

        #endregion
    }
}
