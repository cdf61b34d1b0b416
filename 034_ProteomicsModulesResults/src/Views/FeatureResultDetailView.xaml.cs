/*
 * Draws two graphs for the FeatureResultDetailViewModel held in DataContext. The first is the
 * extracted mass spectrum with its detected peaks, theoretical isotope boxes and overlays for the
 * selected labeling; the second is the extracted ion chromatogram with its peaks and the feature's
 * retention window. UpdateGraphs clears both graphs and redraws them when the data context becomes
 * a FeatureResultDetailViewModel or when the combo box selection changes. The _viewModelHasChanged
 * flag is set only on a data context change, and it decides whether the previous zoom ranges are
 * put back after redrawing.
 */
using MassSpecGraph.Series;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core.Domain;
using SelvaTor.UI.Controls;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Proteomics.Modules.Results.Views
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class FeatureResultDetailView : UserControl
    {
        /// <summary>
        /// True from a data context change until the next redraw. While it is set, the saved axis
        /// ranges are not restored, so a newly shown feature is not forced into the old zoom.
        /// </summary>
        private bool _viewModelHasChanged;

        public FeatureResultDetailView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;

            spectrum.GraphControl.XAxis.Title = "m/z";
            spectrum.GraphControl.YAxis.Title = "Intensity";
        }

        /// <summary>
        /// Null when DataContext is null or of another type; UpdateGraphs then shows the "No
        /// feature selected." titles.
        /// </summary>
        public FeatureResultDetailViewModel ViewModel => DataContext as FeatureResultDetailViewModel;

        public override string ToString()
        {
            return "MS1 Feature Inspector";
        }

        private void UpdateGraphs()
        {
            // Captured before clearing so that a redraw of the same feature, such as one from the
            // combo box, can keep the user's zoom.
            var savedSpectrumXAxis = spectrum.GraphControl.Series.VisibleXRange;
            spectrum.GraphControl.Series.Clear();

            var savedXicXAxis = xic.GraphControl.Series.VisibleXRange;
            xic.GraphControl.Series.Clear();

            if (ViewModel != null)
            {
                DrawSpectrumGraph();
                DrawXic();

                // Ranges are restored only when the view model is unchanged; otherwise the new
                // feature's data sets the view.
                if (!_viewModelHasChanged)
                {
                    spectrum.GraphControl.Series.VisibleXRange = savedSpectrumXAxis;
                    xic.GraphControl.Series.VisibleXRange = savedXicXAxis;
                }
                // Cleared here so that later redraws of this same view model keep the zoom.
                _viewModelHasChanged = false;
            }
            else
            {
                spectrum.GraphTitle = "No feature selected.";
                xic.GraphTitle = "No feature selected.";
            }
        }

        private void DrawSpectrumGraph()
        {
            // Labels for observed and unobserved peaks both use black text. Only observed peaks
            // get the light gray fill and the highlight.
            var unobservedColor = Colors.Black;
            var labelColor = unobservedColor;
            var observedColor = Colors.Black;
            var colorPeak = Colors.Transparent;
            var labelObservedColor = Colors.LightGray;
            var labelObservedShadowStyle = Colors.LightGray;
            var targetBrush = Color.FromArgb(50, 0, 0, 0);

            var massSpectrum = ViewModel?.Spectrum;

            if (massSpectrum != null)
            {
                var series = new XYDataSeries(massSpectrum)
                {
                    VisualizationType = new LinePlotVisualization
                    {
                        Thickness = 1,
                        Color = new SolidColorBrush(unobservedColor)
                    }
                };

                spectrum.GraphControl.Series.Add(series);

                spectrum.GraphTitle = $"Spectrum {Math.Round(ViewModel.Spectrum.StartRT, 2)} - {Math.Round(ViewModel.Spectrum.EndRT, 2)}";

                var peaks = ViewModel?.MSPeaks;

                if (peaks != null)
                {
                    for (var i = 0; i < ViewModel.MSPeaks.Count; i++)
                    {
                        var peak = ViewModel.MSPeaks[i];
                        // GetPeaks fills ObservedPeaks with items taken from MSPeaks, so this test
                        // picks out the detected peaks that matched the isotopic profile.
                        var isObserved = ViewModel.ObservedPeaks.Contains(peak);

                        var label = new MSPeakLabel(peak.MZ, peak.Intensity, string.Empty, string.Empty, true, isObserved ? observedColor : labelColor, isObserved ? labelObservedColor : colorPeak, labelObservedShadowStyle)
                        {
                            IsHighlighted = isObserved
                        };

                        series.PeakList.Add(label);
                    }
                }

                series.Annotations.Clear();

                // The tallest observed peak sets the scale, with 1 used when there is none.
                // Theoretical intensities are treated as percentages of it: a theoretical 50 with
                // a maximum of 2000 gives a box 1000 high.
                var maxHeight = ViewModel?.ObservedPeaks?.Any() == true ? ViewModel.ObservedPeaks.Max(item => item.Intensity) : 1d;

                // Half-width in m/z of each theoretical box, narrowing with charge through integer
                // division. Charges 0 to 2 give 0.1/1 = 0.1, charges 3 to 5 give 0.1/2 = 0.05, and
                // charge 6 gives 0.1/3 ≈ 0.033, roughly tracking the closer isotope spacing.
                var delta = 0.1 / (ViewModel.FeatureResult.IsotopicProfile.Charge / 3 + 1);
                foreach (var peak in ViewModel.TheoreticalPeaks)
                {
                    // Theoretical peaks with zero or negative m/z or intensity get no box.
                    if (peak.MZ > 0 && peak.Intensity > 0)
                    {
                        series.Annotations.Add(
                            new RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), targetBrush, new Thickness(0.5),
                                peak.MZ - delta, 0, peak.MZ + delta, peak.Intensity / 100 * maxHeight));
                    }
                }

                // An empty list when no labeling is selected, so the expanded series below get no
                // shaded areas.
                var targetRanges = ViewModel.GetTargetExpandedRanges();
                var aggregatedExpandedSpectrum = ViewModel.GetAggregatedExpandedSpectrum();
                // Null when the placeholder labeling is selected or the result has no entry under
                // the labeling's name; the overlay is then skipped.
                if (aggregatedExpandedSpectrum != null)
                {
                    // The aggregated overlay is drawn in translucent red. Both overlays shade the
                    // same target ranges with PeakAreaAnnotation.
                    var expandedSeries = new XYDataSeries(aggregatedExpandedSpectrum)
                    {
                        VisualizationType = new LinePlotVisualization
                        {
                            Thickness = 2,
                            Color = new SolidColorBrush(Color.FromArgb(200, Colors.IndianRed.R, Colors.IndianRed.G, Colors.IndianRed.B))
                        }
                    };
                    foreach (var range in targetRanges)
                    {
                        expandedSeries.Annotations.Add(
                            new PeakAreaAnnotation(expandedSeries, 0.1, range.Minimum, range.Maximum, 0));
                    }
                    spectrum.GraphControl.Series.Add(expandedSeries);
                }

                // The target overlay is drawn in translucent blue and is added after the red one.
                var targetExpandedSpectrum = ViewModel.GetTargetExpandedSpectrum();
                if (targetExpandedSpectrum != null)
                {
                    var expandedSeries = new XYDataSeries(targetExpandedSpectrum)
                    {
                        VisualizationType = new LinePlotVisualization
                        {
                            Thickness = 2,
                            Color = new SolidColorBrush(Color.FromArgb(200, Colors.RoyalBlue.R, Colors.RoyalBlue.G, Colors.RoyalBlue.B))
                        }
                    };
                    foreach (var range in targetRanges)
                    {
                        expandedSeries.Annotations.Add(
                            new PeakAreaAnnotation(expandedSeries, 0.1, range.Minimum, range.Maximum, 0));
                    }
                    spectrum.GraphControl.Series.Add(expandedSeries);
                }
            }
            else
            {
                // Without a spectrum, no peaks, boxes or overlays are drawn.
                spectrum.GraphTitle = "No parent spectrum found.";
            }
        }

        private void DrawXic()
        {
            var unobservedColor = Colors.Black;
            var labelColor = unobservedColor;
            var observedColor = Colors.Black;
            var colorPeak = Colors.Transparent;
            var labelObservedColor = Colors.LightGray;
            var labelObservedShadowStyle = Colors.LightGray;

            if (ViewModel?.Xic != null)
            {
                var series = new XYDataSeries(ViewModel.Xic)
                {
                    VisualizationType = new LinePlotVisualization
                    {
                        Thickness = 1,
                        Color = new SolidColorBrush(unobservedColor)
                    }
                };

                xic.GraphControl.Series.Add(series);

                // The title uses the result's MonoIsotopicMass to four decimals, the same value
                // GetXic extracts the chromatogram at.
                xic.GraphTitle = "Xic " + ViewModel.FeatureResult.MonoIsotopicMass.ToString("F4");

                if (ViewModel?.XicPeaks != null)
                {
                    // Picks the chromatogram peak whose RT is nearest the feature's RT, with the
                    // first in list order winning ties. With no peaks the result is null, and
                    // nothing is highlighted.
                    var peakClosest = ViewModel.XicPeaks.OrderBy(item => Math.Abs(item.RT - ViewModel.FeatureResult.RT)).FirstOrDefault();
                    for (var i = 0; i < ViewModel.XicPeaks.Count; i++)
                    {
                        var peak = ViewModel.XicPeaks[i];
                        // Only that single nearest peak gets the highlighted label style.
                        var isObserved = peak == peakClosest;
                        var label = new MSPeakLabel(peak.RT, peak.Intensity, string.Empty, string.Empty, true, isObserved ? observedColor : labelColor, isObserved ? labelObservedColor : colorPeak, labelObservedShadowStyle)
                        {
                            IsHighlighted = isObserved
                        };

                        series.PeakList.Add(label);
                    }
                }

                series.Annotations.Clear();
                // Shades the StartRt to EndRt window copied from the result. When both are 0, the
                // window collapses to 0–0.
                series.Annotations.Add(new PeakAreaAnnotation(series, 0.1, ViewModel.StartRt, ViewModel.EndRt, 0));
            }
            else
            {
                xic.GraphTitle = "No xic found.";
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null or foreign DataContext does not redraw, so the previously drawn graphs stay
            // on screen.
            if (e.NewValue != e.OldValue && e.NewValue is FeatureResultDetailViewModel)
            {
                _viewModelHasChanged = true;
                UpdateGraphs();
            }
        }

        /// <summary>
        /// Redraws without setting _viewModelHasChanged, so the current zoom survives. The expanded
        /// overlays are read from SelectedLabeling at draw time.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateGraphs();
        }
    }
}
