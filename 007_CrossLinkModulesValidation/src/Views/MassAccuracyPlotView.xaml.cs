/*
 * Window with two scatter plots of run results: monoisotopic-peak ppm error against precursor-peak
 * ppm error, and the same monoisotopic error against score. The constructor sets the data context,
 * writes axis and plot titles that embed the view model's unit strings, then draws once;
 * data-context changes redraw through Update. Update splits the results into accepted targets,
 * decoys and rejected targets and passes each group and its color to one helper per plot, so each
 * plot ends up with three series.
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
    public partial class MassAccuracyPlotView : Window
    {
        private MassAccuracyPlotVM ViewModel;

        #region Constructors

        public MassAccuracyPlotView(MassAccuracyPlotVM viewModel)
        {
            Owner = Application.Current.MainWindow;

            this.ViewModel = viewModel;
            this.DataContext = viewModel;
            

            InitializeComponent();

            // Titles are built once here from Units and ScoreUnits; a later change to those values
            // does not show, because Update only redraws series.
            this.ppmPlot.GraphControl.XAxis.Title = string.Format("MIP Error ({0})", viewModel.Units); 
            this.ppmPlot.GraphControl.YAxis.Title = string.Format("MS2-Precursor Error ({0})", viewModel.Units); 
            this.ppmPlot.GraphControl.Title = string.Format("Integrated MIP  vs. MS2-Precursor Mass Error ({0})", viewModel.Units);
            this.ppmPlot.GraphControl.OptimizeByDisablingUserPlotInteraction = true;

            string scoreUnits = viewModel.ScoreUnits;
            this.ppmScorePlot.GraphControl.XAxis.Title = string.Format("MIP Error ({0})", viewModel.Units);
            this.ppmScorePlot.GraphControl.YAxis.Title = "Score";
            this.ppmScorePlot.GraphControl.Title = string.Format("Integrated MIP Error ({0}) vs. Score ({1})", viewModel.Units, scoreUnits);
            this.ppmScorePlot.GraphControl.OptimizeByDisablingUserPlotInteraction = true;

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
            // Both plots are cleared before the null check, so a missing view model leaves them
            // empty instead of showing stale series.
            this.ppmPlot.GraphControl.Series.Clear();
            this.ppmScorePlot.GraphControl.Series.Clear();

			if (this.ViewModel == null)
			{
				return; 
			}

            // Colors come from the window's own Resources dictionary, which must hold
            // AcceptedColor, DecoyColor and RejectedColor as SolidColorBrush values. Decoys are
            // plotted whatever their decision status, and a non-decoy result whose status is
            // neither Accepted nor Rejected appears in no series.
            this.AddPointsToPPMPlot(this.ViewModel.Result.RunResults.Where(rr => rr.Decoy == false && rr.DecisionStatus == RunResultDecisionStatus.Accepted),
                                    ((SolidColorBrush)this.Resources["AcceptedColor"]).Color);
            
            this.AddPointsToPPMPlot(this.ViewModel.Result.RunResults.Where(rr => rr.Decoy == true),
                                   ((SolidColorBrush)this.Resources["DecoyColor"]).Color);

            this.AddPointsToPPMPlot(this.ViewModel.Result.RunResults.Where(rr => rr.Decoy == false && rr.DecisionStatus == RunResultDecisionStatus.Rejected),
                                    ((SolidColorBrush)this.Resources["RejectedColor"]).Color);

            // The score plot repeats the same three filters and colors in the same order, so a
            // result keeps one color in both plots.
            this.AddPointsToPPMScorePlot(this.ViewModel.Result.RunResults.Where(rr => rr.Decoy == false && rr.DecisionStatus == RunResultDecisionStatus.Accepted),
                                         ((SolidColorBrush)this.Resources["AcceptedColor"]).Color);

            this.AddPointsToPPMScorePlot(this.ViewModel.Result.RunResults.Where(rr => rr.Decoy == true),
                                         ((SolidColorBrush)this.Resources["DecoyColor"]).Color);

            this.AddPointsToPPMScorePlot(this.ViewModel.Result.RunResults.Where(rr => rr.Decoy == false && rr.DecisionStatus == RunResultDecisionStatus.Rejected),
                                         ((SolidColorBrush)this.Resources["RejectedColor"]).Color);
            
        }

        /// <summary>
        /// Builds one series from paired x and y lists filled in lockstep; an empty group still
        /// adds an empty series to the ppm plot.
        /// </summary>
        private void AddPointsToPPMPlot(IEnumerable<Core.Domain.RunResult> rrs, Color color)
        {
            List<double> massAccData = new List<double>();
            List<double> scoreData = new List<double>();

            foreach (var rr in rrs)
            {
                massAccData.Add(rr.MonoisotopicPeakObservedPPM);
                scoreData.Add(rr.PrecursorPeakObservedPPM);
            }

            // Alpha 125 keeps the points about half transparent, so the three overlapping groups
            // stay visible through one another.
            var color1 = Color.FromArgb((byte)125, color.R, color.G, color.B);

            var series1 = new PointSeries(massAccData, scoreData);
            var vis1 = new ScatterPlotVisualization { PointShape = PointShape.Circle, PointSize = 7.0 };
            vis1.Color = new SolidColorBrush(color1);
            vis1.DimmedPercentage = 0.5; 
            
            series1.VisualizationType = vis1;

            this.ppmPlot.GraphControl.Series.Add(series1);
        }

        /// <summary>
        /// Works like the ppm helper, except that the y value is the result's Score and the series
        /// goes to the score plot.
        /// </summary>
        private void AddPointsToPPMScorePlot(IEnumerable<Core.Domain.RunResult> rrs, Color color)
        {
            List<double> massAccData = new List<double>();
            List<double> scoreData = new List<double>();

            foreach (var rr in rrs)
            {
                massAccData.Add(rr.MonoisotopicPeakObservedPPM);
                scoreData.Add(rr.Score);
            }
            
            var color1 = Color.FromArgb((byte)125, color.R, color.G, color.B);

            var series1 = new PointSeries(massAccData, scoreData);

            var vis1 = new ScatterPlotVisualization { PointShape = PointShape.Circle, PointSize = 7.0 };
			vis1.Color = new SolidColorBrush(color1);
			vis1.DimmedPercentage = 0.5; 

            series1.VisualizationType = vis1; 
          
            this.ppmScorePlot.GraphControl.Series.Add(series1);
        }

        #endregion
    }
}
