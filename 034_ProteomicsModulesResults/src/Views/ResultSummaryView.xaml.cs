/*
 * Draws three graphs for a result summary: a histogram of PSM scores, a scatter of score against
 * PPM, and a scatter of observed RT against iRT. The constructor sets the axis titles and
 * subscribes to DataContextChanged. Each time the data context is set or replaced, Update rebuilds
 * every graph from ResultSummaryViewModel. Each Update method first clears its graph, stops if
 * there is no view model, and then adds one series per PSM group, coloured from the TargetColor
 * and DecoyColor resources. The RT graph is filled only when the view model reports transitions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Results.Views
{
  [Export]
  [PartCreationPolicy(CreationPolicy.Shared)]
  public partial class ResultSummaryView
  {
    public ResultSummaryView()
    {
      this.InitializeComponent();

      this.scoreHistogram.GraphControl.XAxis.Title = "Score (-logE)";
      this.scoreHistogram.GraphControl.YAxis.Title = "Count";
      this.scoreHistogram.GraphControl.Title = "Score Distribution (PSMs)";

      this.ppmDistribution.GraphControl.XAxis.Title = "Score (-logE)";
      this.ppmDistribution.GraphControl.YAxis.Title = "PPM";
      this.ppmDistribution.GraphControl.Title = "PPM Distribution (PSMs)";
      // Both scatter graphs set OptimizeByDisablingUserPlotInteraction; the histogram keeps its
      // default.
      this.ppmDistribution.GraphControl.OptimizeByDisablingUserPlotInteraction = true;

      this.rtCorrelation.GraphControl.XAxis.Title = "RT (min)";
      this.rtCorrelation.GraphControl.YAxis.Title = "iRT";
      this.rtCorrelation.GraphControl.Title = "iRT v. RT";
      this.rtCorrelation.GraphControl.OptimizeByDisablingUserPlotInteraction = true;

      // The graphs are redrawn only when DataContext changes; changes inside the same view model
      // do not redraw them.
      this.DataContextChanged += ResultSummaryViewDataContextChanged;
    }

    private void ResultSummaryViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      this.Update();
    }

    /// <summary>
    /// This is null when there is no DataContext or it has another type, and each Update method
    /// checks for that before plotting.
    /// </summary>
    public ResultSummaryViewModel ViewModel => this.DataContext as ResultSummaryViewModel;

    public override string ToString()
    {
      return "Result Summary";
    }

    private void Update()
    {
      this.UpdateScoreHistorgram();
      this.UpdatePPMDistribution();

      // The RT plot is only drawn when there are transitions; otherwise it is emptied.
      if (this.ViewModel?.HasTransitions == true)
      {
        this.UpdateRTCorrelation();
      }
      else
      {
        this.rtCorrelation.GraphControl.Series.Clear();
      }
    }

    private void UpdateRTCorrelation()
    {
        this.rtCorrelation.GraphControl.Series.Clear();

        if (this.ViewModel == null)
        {
            return;
        }

        // If the resource is missing, or is not a SolidColorBrush, reading its Color throws here.
        this.AddRTCorrelationSeries(this.ViewModel.Result.PeptideIdentifications, ((SolidColorBrush)this.Resources["TargetColor"]).Color);
        this.AddRTCorrelationModelSeries(this.ViewModel.Result.StandardPeptideIndexedRTs, this.ViewModel.Result.StandardPeptideRTs);
    }

    private void UpdateScoreHistorgram()
    {
        this.scoreHistogram.GraphControl.Series.Clear();

        if (this.ViewModel == null)
        {
            return;
        }

        // Decoys are added before targets here, but after targets in the PPM graph, so the order
        // of series differs between the two graphs.
        this.AddScoreHistogramSeries(this.ViewModel.DecoyPSMs, ((SolidColorBrush)this.Resources["DecoyColor"]).Color);
        this.AddScoreHistogramSeries(this.ViewModel.RealPSMs, ((SolidColorBrush)this.Resources["TargetColor"]).Color);
    }

    private void UpdatePPMDistribution()
    {
      this.ppmDistribution.GraphControl.Series.Clear();

      if (this.ViewModel == null)
      {
        return;
      }

      this.AddPPMDistributionSeries(this.ViewModel.RealPSMs, ((SolidColorBrush)this.Resources["TargetColor"]).Color);
      this.AddPPMDistributionSeries(this.ViewModel.DecoyPSMs, ((SolidColorBrush)this.Resources["DecoyColor"]).Color);

      // Create the 0 line
      if (this.ppmDistribution.GraphControl.Series.Count > 0)
      {
        this.ppmDistribution.GraphControl.Series.Last().Annotations.Add(new LineAnnotation(Colors.Black, 1.0, DashStyles.Dash, this.ppmDistribution.GraphControl.Series.VisibleXRange.Start, 0, this.ppmDistribution.GraphControl.Series.VisibleXRange.End, 0));
      }
    }

    private void AddRTCorrelationModelSeries(IList<double> irts, IList<double> rts)
    {
        // RT goes on X and iRT on Y, which matches the axis titles, although the caller passes the
        // iRT list first.
        var series = new PointSeries(rts, irts);
        series.VisualizationType = new ScatterPlotVisualization
        {
            PointShape = PointShape.Circle,
            PointSize = 5,
            Color = new SolidColorBrush(Colors.Black)
        };

        this.rtCorrelation.GraphControl.Series.Add(series);
    }

    private void AddRTCorrelationSeries(IEnumerable<PeptideIdentification> pids, Color color)
    {
        List<double> RTs = new List<double>();
        List<double> IRTs = new List<double>();

        foreach (PeptideIdentification pid in pids)
        {
                IRTs.Add(pid.IndexedRT);
                RTs.Add(pid.RT);
        }

        // An alpha of 125 out of 255, about half opaque, lets overlapping points show through.
        Color col = Color.FromArgb(125, color.R, color.G, color.B);

        var series = new PointSeries(RTs, IRTs);
        series.VisualizationType = new ScatterPlotVisualization
        {
        PointShape = PointShape.Square,
            PointSize = 7,
            Color = new SolidColorBrush(col),
            DimmedPercentage = 0.5
        };        

        this.rtCorrelation.GraphControl.Series.Add(series);
    }


    private void AddPPMDistributionSeries(IEnumerable<PeptideSpectrumMatch> psms, Color color)
    {
      List<double> ppms = new List<double>();
      List<double> scores = new List<double>();

      // As in the histogram, PSMs with a LogScore of zero or below are left out, so fewer points
      // can appear than the list holds.
      foreach (PeptideSpectrumMatch psm in psms.Where(psm => psm.LogScore > 0))
      {
        scores.Add(psm.LogScore);
        ppms.Add(psm.PPM);
      }

      Color col = Color.FromArgb(125, color.R, color.G, color.B);

        var series = new PointSeries(scores, ppms);
        series.VisualizationType = new ScatterPlotVisualization
        {
            PointShape = PointShape.Square,
            PointSize = 7,
            Color = new SolidColorBrush(col)
        };

      this.ppmDistribution.GraphControl.Series.Add(series);
    }

    private void AddScoreHistogramSeries(IEnumerable<PeptideSpectrumMatch> psms, Color color)
    {
        Dictionary<int, int> counts = new Dictionary<int, int>();

        foreach (PeptideSpectrumMatch psm in psms)
        {
            double score = psm.LogScore;

            if (score > 0)
            {
                // Scores are binned by whole units: 3.2 and 3.7 both count toward key 3, and 0.4
                // counts toward key 0.
                int key = (int) Math.Floor(score);

                if (counts.TryGetValue(key, out int count))
                {
                    counts[key] = count + 1;
                }
                else
                {
                    counts[key] = 1;
                }
            }
        }

        var labels = new List<string>();
        var color2 = new List<Color>();

        foreach (var k in counts.Keys)
        {
            color2.Add(color);
            labels.Add($"{k}");
        }

        List<double> xs = new List<double>();
        List<double> ys = new List<double>();

        // Sorting the keys makes the line join bins from left to right; for example, keys {5, 2,
        // 3} give xs = [2, 3, 5] and the matching counts.
        foreach(int k in counts.Keys.OrderBy(item => item))
        {
            xs.Add(k);
            ys.Add(counts[k]);
        }

        var series = new PointSeries(xs, ys);
        series.VisualizationType = new ScatterPlotVisualization
        {
            PointShape = PointShape.Square,
            PointSize = 15,
            Color = new SolidColorBrush(color)
        };

        this.scoreHistogram.GraphControl.Series.Add(series);

        // The same points are drawn twice: large squares mark each bin and a line of thickness 2
        // joins them.
        var series2 = new PointSeries(xs, ys);
        series2.VisualizationType = new LinePlotVisualization
        {
            Color = new SolidColorBrush(color),
            Thickness = 2
        };

        // Create the peak area annotation
        if (xs.Count > 0)
        {
            // This shades the area under the line from the lowest bin to 0.001 past the highest.
            // It is skipped when no PSM scored above zero, since Min and Max would throw on an
            // empty list.
            series2.Annotations.Add(new PeakAreaAnnotation(series2, 0.1, xs.Min(), xs.Max() + 1E-3, 0));
        }

        this.scoreHistogram.GraphControl.Series.Add(series2);
    }
  }
}
