using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using SelvaTor.UI.Controls;

namespace HXApp.Modules.Validation.Controls
{
    /// <summary>
    /// Tooltips that show a labelled peak zoomed in: the spectrum around the isotopes, the
    /// observed isotopes labelled and the expected isotopes as boxes.
    /// </summary>
    public static class GraphTools
    {
        /// <summary>
        /// <paramref name="peakRange"/> is the half width of each expected isotope's box in m/z.
        /// </summary>
        public static ToolTip GenerateToolTipForZoomedInPeakData(string text, string name, string charge, IXYData data,
            IEnumerable<MSPeak> observedPeaks, IEnumerable<MSPeak> expectedPeaks, double peakRange, Color color)
        {
            var realPeaks = observedPeaks.ToList();
            var theoreticalPeaks = expectedPeaks.ToList();
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(2) });

            var tip = new ToolTip
            {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(3),
                Content = panel
            };

            if (data == null || !theoreticalPeaks.Any())
            {
                return tip;
            }

            // The window reaches 1 m/z before the first and after the last expected isotope.
            var start = theoreticalPeaks.First().MZ - 1;
            var end = theoreticalPeaks.Last().MZ + 1;
            var points = new List<XYPoint> { new XYPoint(start, 0) };
            var min = SearchUtility.BinarySearch(data.XValues, start, NotFoundSearchOption.NextHigherScanOrValueToRight);
            var max = SearchUtility.BinarySearch(data.XValues, end, NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
            if (min >= 0 && max <= data.Count - 1 && min <= max)
            {
                for (var i = min; i <= max; i++)
                {
                    points.Add(new XYPoint(data.XValues[i], data.YValues[i]));
                }
            }
            points.Add(new XYPoint(end, 0));

            var series = new XYDataSeries(new XYData(points))
            {
                VisualizationType = new LinePlotVisualization { Color = new SolidColorBrush(color) }
            };

            // The expected isotopes are scaled so the tallest meets the tallest observed isotope
            // (or the window's highest point when none was observed).
            var observedMax = realPeaks.Any() ? realPeaks.Max(p => p.Intensity) : points.Max(p => p.Y);
            var expectedMax = theoreticalPeaks.Max(p => p.Intensity);
            var scale = expectedMax > 0 ? observedMax / expectedMax : 1;

            foreach (var peak in realPeaks)
            {
                series.PeakList.Add(new MSPeakLabel(peak.MZ, peak.Intensity, name, charge, true, color) { IsHighlighted = true });
            }

            var boxColor = Color.FromArgb(50, Colors.Gray.R, Colors.Gray.G, Colors.Gray.B);
            foreach (var peak in theoreticalPeaks.Where(p => p.MZ > 0 && p.Intensity > 0))
            {
                series.Annotations.Add(new RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), boxColor, new Thickness(0.5),
                    peak.MZ - peakRange, 0, peak.MZ + peakRange, peak.Intensity * scale));
            }

            var graphView = new GraphView { Width = 300, Height = 300, XAxisTitle = "m/z", YAxisTitle = "Intensity" };
            graphView.GraphControl.FontSize = 11;
            graphView.GraphControl.Series.Add(series);
            graphView.GraphControl.Series.VisibleYRange.End = Math.Max(observedMax, expectedMax * scale) * 1.2;
            panel.Children.Add(graphView);

            return tip;
        }
    }
}
