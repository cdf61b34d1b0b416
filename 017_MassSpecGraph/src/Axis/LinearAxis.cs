using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Annotation;

namespace MassSpecGraph.Axis
{
    /// <summary>
    /// Describes one axis of a GraphControl: its title, fonts, colours and annotations, and works
    /// out the major ticks for a visible range.
    /// </summary>
    public class LinearAxis
    {
        private DataSeriesCollection dataSeries;

        public LinearAxis()
        {
            Title = string.Empty;
            FontFamily = new FontFamily("Calibri");
            TitleFontSize = 12;
            TickFontSize = 11;
            TitleColor = Brushes.Black;
            TickColor = Brushes.Black;
            TickTextColor = Brushes.Black;
            LineColor = Brushes.Black;
            Annotations = new ObservableCollection<AxisAnnotationBase>();
            // Adding or removing an annotation redraws the graph the axis belongs to.
            Annotations.CollectionChanged += (sender, e) => dataSeries?.OnDataChanged();
        }

        public string Title { get; set; }

        public int TitleFontSize { get; set; }

        public Brush TitleColor { get; set; }

        public FontFamily FontFamily { get; set; }

        public int TickFontSize { get; set; }

        public Brush TickColor { get; set; }

        public Brush TickTextColor { get; set; }

        public Brush LineColor { get; set; }

        /// <summary>
        /// When set, the X axis shows the names of a bar chart's points instead of numbers, and
        /// zooming is turned off.
        /// </summary>
        public bool ShowNames { get; set; }

        public ObservableCollection<AxisAnnotationBase> Annotations { get; private set; }

        /// <summary>
        /// The series of the graph that shows this axis; set when the graph applies its template.
        /// </summary>
        public DataSeriesCollection DataSeries
        {
            get { return dataSeries; }
            set { dataSeries = value; }
        }

        internal TickCollection GetTicks(DataRange range, double screenLength, double minimumMajorTickSpace)
        {
            return TickProvider.CalculateMajorTicks(range, screenLength, minimumMajorTickSpace);
        }

        /// <summary>
        /// The power of ten of a tick value, used to scale tick labels: 5000 gives 3, 250 gives 2,
        /// 0.5 gives -1. Zero (no second tick) gives 0.
        /// </summary>
        public static int GetMultiplier(double value)
        {
            value = Math.Abs(value);
            if (value == 0 || double.IsInfinity(value) || double.IsNaN(value))
            {
                return 0;
            }

            return (int)Math.Floor(Math.Log10(value));
        }
    }
}
