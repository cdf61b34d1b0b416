/*
 * Shows one or more score distributions in a window owned by the application's main window, and
 * redraws the graph whenever the user picks a distribution from a combo box. A selection goes from
 * OnSelect to ChangeScoreDistDataSeries, which clears the legend and graph series, sets the
 * titles, and then adds each dataset through one of the two AddSeries overloads. When
 * AddLineSeries is set, the dataset's first values are binned into a histogram and drawn as
 * markers joined by a line. Otherwise the given X/Y pairs are drawn as markers only. Each dataset
 * also gets a legend entry showing its color and its count.
 */
using MassSpecGraph.Series;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CrossLink.Core.Domain;


namespace CrossLink.Modules.Validation.Views
{
    /// <summary>
    /// All of the data for a score distributiond (not necessarily a single score as it can have multiple datasets, but all of the datasets 
    /// are part of a distribution)
    /// </summary>
    public class ScoreDistDataSeriesItem : ComboBoxItem
    {
        ScoreDistributionData _sdd;

        public ScoreDistDataSeriesItem()
        {           
        }
            
        /// <summary>
        /// Sets Content to the distribution's title so that the combo box shows the title as the
        /// text of this entry.
        /// </summary>
        public ScoreDistDataSeriesItem(ScoreDistributionData sd, bool selected = false)
        {            
            _sdd = sd;
            this.Content = _sdd.Title;
            this.IsSelected = false;
        }

        /// <summary>
        /// These getters read _sdd, so they only work on items built with the data constructor.
        /// </summary>
        public ScoreDistributionData SDS { get { return _sdd; } }
        public string Title { get { return _sdd.Title; } }
        
        public string XTitle { get { return _sdd.XTitle; } }
        public string YTitle { get { return _sdd.YTitle; } }


    }

    public partial class ScoreDistributionView : Window
    {
        ScoreDistributionVM _viewModel;

        /// <summary>
        /// The owner is set before InitializeComponent, and the view model is then used as the
        /// binding context.
        /// </summary>
        public ScoreDistributionView( ScoreDistributionVM viewModel)
        {
            // These will be displayed at the main window      
            Owner = Application.Current.MainWindow;
                       
            _viewModel = viewModel;
            InitializeComponent();
            this.DataContext = viewModel;
        }


       public void AddSeries(IEnumerable<double> scores, System.Windows.Media.Color color)
        {

            // Tally the number of scores at these scores.
            var histogram = new Dictionary<int, int>();

            // Scores at or below -100 are dropped. Each remaining score goes into the bin given by
            // its floor, so 2.7 goes to bin 2 and -0.3 goes to bin -1.
            foreach (var score in scores.Where(item => item > -100))
            {
                int bin = (int)Math.Floor(score);

                if (histogram.TryGetValue(bin, out var current))
                {
                    histogram[bin] = current + 1;
                }
                else
                {
                    histogram[bin] = 1;
                }
            }

            var sample = new List<string>();
            var colors = new List<Color>();

            foreach (var item in histogram.Keys)
            {
                colors.Add(color);
                sample.Add(item.ToString());
            }

            #region scatter

             List<double> keys = new List<double>();
            List<double> values = new List<double>();

            // The bins are sorted in ascending order so that the line series joins them from left
            // to right. For example, scores 1.2, 1.8 and 3.5 give keys 1 and 3 with counts 2 and
            // 1.
            foreach (var item in histogram.Keys.OrderBy(item => item))
            {
                keys.Add(item);
                values.Add(histogram[item]);
            }

            var series = new PointSeries(keys, values);
            var visualization = new ScatterPlotVisualization();

            visualization.PointShape = PointShape.HorizontalLine;
            visualization.PointSize = 15;
            visualization.Color = new SolidColorBrush(color);

            series.VisualizationType = visualization;

            distributionGraph.GraphControl.Series.Add(series);



            // A second series built on the same points draws the connecting line beneath the
            // markers of the first series.
            var series1 = new PointSeries(keys, values);     
            var visualization1 = new LinePlotVisualization() { Color = new SolidColorBrush(color), Thickness = 2};
            
            series1.VisualizationType = visualization1;

            distributionGraph.GraphControl.Series.Add(series1);

            #endregion


        }

        public void AddSeries(IEnumerable<double> X, IEnumerable<double> Y, System.Windows.Media.Color color)
        {

            List<string> sample = new List<string>();
            List<Color> colors = new List<Color>();
            
            List<double> xList = X.ToList();
            List<double> yList = Y.ToList();

            // Each X value is paired with the Y value at the same position, so Y must have at
            // least as many values as X.
            for (int i = 0; i < xList.Count; i++)
            {
                colors.Add(color);
                sample.Add(String.Format("({0},{1})",xList[i], yList[i]));
            }

            #region scatter


            var series = new PointSeries(xList, yList);
            var visualization = new ScatterPlotVisualization();

            visualization.PointShape = PointShape.HorizontalLine;
            visualization.PointSize = 15;
            visualization.Color = new SolidColorBrush(color);

            series.VisualizationType = visualization;

            distributionGraph.GraphControl.Series.Add(series);
            
            #endregion

        }

       void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void OnSelect(object s, RoutedEventArgs e)
        {
            // ChangeScoreDistDataSeries dereferences the selected item right away, so the selected
            // item must be a non-null ScoreDistDataSeriesItem.
            var sd = (s as ComboBox).SelectedItem as ScoreDistDataSeriesItem;

            ChangeScoreDistDataSeries(sd);
        }


        public void ChangeScoreDistDataSeries(ScoreDistDataSeriesItem sds)
        {
            LegendPanel.Children.Clear();
            // The legend starts with the cutoff, for example "Q=0.01", and the dataset entries
            // follow it.
            LegendPanel.Children.Add(new Label() { Content = String.Format("Q={0}", sds.SDS.ScoreCutoff) });
            distributionGraph.GraphControl.Series.Clear();
            distributionGraph.GraphControl.XAxis.Title = sds.XTitle;
            distributionGraph.GraphControl.YAxis.Title = sds.YTitle;
            
            distributionGraph.GraphControl.Title = sds.Title;

            // Each element is split into an index and a set. Item1 of the set labels it, Item2
            // holds its value pairs and Item3 is its color.
            foreach(var t in sds.SDS.SeriesCollection.Enumerate() )
            {
                var (ndx, set) = t;
                if (sds.SDS.AddLineSeries)
                {                    
                    AddSeries(set.Item2.Select(p => p.Item1), set.Item3);
                }
                else
                {
                    AddSeries(set.Item2.Select(p => p.Item1), set.Item2.Select(p => p.Item2), set.Item3);
                }

                // A label reads, for example, "A(n=42)", where n is the number of pairs in the set
                // and not the number of histogram bins.
                LegendPanel.Children.Add(NewLegendEntry(new SolidColorBrush(set.Item3), String.Format("{0}(n={1})", set.Item1, set.Item2.Count)));
            }
         
        }

        /// <summary>
        /// Builds a legend row: a 20-unit line in the series brush, followed by the label, both
        /// centered vertically.
        /// </summary>
        private StackPanel NewLegendEntry(System.Windows.Media.Brush b, string label)
        {
            return new StackPanel() { Orientation = Orientation.Horizontal, Children = { new Line() { Stroke = b, StrokeThickness = 2.5, X1 = 0, X2 = 20, VerticalAlignment = VerticalAlignment.Center },
                                                                                                    new Label() { Content = label, VerticalAlignment = VerticalAlignment.Center}}  };
        }
    }
}
