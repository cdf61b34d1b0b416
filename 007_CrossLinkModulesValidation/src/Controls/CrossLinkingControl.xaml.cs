/*
 * Shows one bound validation result as three linked graphs: the extracted-ion chromatogram (XIC),
 * the parent spectrum with observed and theoretical isotope envelopes, and the MS2 fragment
 * spectrum with annotated fragment and reporter peaks. Binding a ValidationWrapper as DataContext
 * stores it, subscribes to its ReprocessingEvent and calls UpdateGraphs. UpdateGraphs only
 * invalidates the visual, so the actual drawing happens in OnRender, which redraws or clears. Each
 * redraw empties the graphs, then draws XIC, parent and MS2, keeping the user's zoom unless a new
 * result was just bound. A comparison partner or complementary results recolour the plots and add
 * overlays. Menu handlers set the decision status, remove fragments, toggle fragment classes and
 * export images.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using MassSpecGraph.Series;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Utility;
using SelvaTor.UI.Controls;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CrossLink.Modules.Validation.Controls
{
    /// <summary>
    /// Interaction logic for CrossLinkingControl.xaml
    /// </summary>
    public partial class CrossLinkingControl : UserControl
    {
        /// <summary>
        /// The wrapper being shown. It is set only by the DataContext handler, and while it is null
        /// OnRender clears every graph instead of drawing.
        /// </summary>
        private ValidationWrapper _runResult;
        /// <summary>
        /// Set to true when a new wrapper is bound. While it is true, DoUpdateGraphs does not put
        /// back the saved zoom and DrawParentSpectrum fits its axes to the new data. It is reset to
        /// false after each redraw that has a result, so later redraws for the same wrapper keep
        /// the zoom.
        /// </summary>
        private bool _resultHasChanged;
        /// <summary>
        /// Fill opacity passed to every retention-time window shading that DrawXIC creates.
        /// </summary>
        private readonly double XICAreaAnnotationOpacity = 0.2;
        /// <summary>
        /// This is always true, so every peak label that copies it into IsHighlighted is drawn
        /// highlighted.
        /// </summary>
        private readonly bool _showHiddenFragments = true;
        /// <summary>
        /// Driven by the internal-fragments menu item. When it is false, DrawFragmentSeries skips
        /// inner fragments that have no reporter part on either side.
        /// </summary>
        private bool _showInternalFragments = true;
        /// <summary>
        /// Driven by the reporter-ions menu item. When it is false, DrawFragmentSeries draws no
        /// reporter ion peaks, labels or axis markers.
        /// </summary>
        private bool _showReporterIonMasses = true;

        /// <summary>
        /// When true, theoretical box half-widths come from the result's m/z tolerance at each
        /// peak. When false, they use the fixed formula 0.1 / (charge / 3 + 1), which gives a
        /// half-width of 0.05 at charge 3.
        /// </summary>
        private bool useRealMassToleranceForTheoreticalSpectrum = false;

        public CrossLinkingControl()
        {
            _runResult = null;

            InitializeComponent();
            // Without this subscription, setting a ValidationWrapper as DataContext would never
            // reach _runResult, and the graphs would stay empty.
            DataContextChanged += CrossLinkingControl_DataContextChanged;
            xic.GraphControl.XAxis.Title = "Time"; xic.GraphControl.YAxis.Title = "Intensity";
            // Only the XIC graph gets plot selection enabled; the two spectrum graphs keep their
            // defaults and only get axis titles.
            xic.GraphControl.IsPlotSelectionEnabled = true;
            parentSpectrum.GraphControl.XAxis.Title = "m/z"; parentSpectrum.GraphControl.YAxis.Title = "Intensity";
            fragmentSpectrum.GraphControl.XAxis.Title = "m/z"; fragmentSpectrum.GraphControl.YAxis.Title = "Intensity";
        }

        /// <summary>
        /// Set by the host. While it is null, selecting a comparison result from the menu or from
        /// an XIC marker publishes nothing.
        /// </summary>
        public IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// Requests a redraw rather than drawing directly. WPF calls OnRender on its next render
        /// pass, so several requests made in a row lead to a single redraw.
        /// </summary>
        public void UpdateGraphs()
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The choice between drawing and clearing is made at render time, so a wrapper that
            // was unbound before the render pass just clears the graphs.
            if (_runResult != null) { DoUpdateGraphs(); } else { DoClearGraphs(); }
        }

        /// <summary>
        /// Draws the graphs for all of the samples and the selected sample's MS2 spectrum.
        /// </summary>
        public void DoUpdateGraphs()
        {
            // The four visible ranges are saved before the series are torn down, so that a redraw
            // of the same result (after reprocessing or a menu toggle) can put the user's zoom
            // back afterwards.
            var xictmpVisibleRange = xic.GraphControl.Series.VisibleXRange;
            var parenttmpVisibleRange = parentSpectrum.GraphControl.Series.VisibleXRange;
            var parenttmpVisibleRange2 = parentSpectrum.GraphControl.Series.VisibleYRange;
            var fragmenttmpVisibleRange = fragmentSpectrum.GraphControl.Series.VisibleXRange;

            xic.GraphControl.Series.Clear();
            xic.GraphControl.XAxis.Annotations.Clear();
            // The peak lists and annotations held by the old parent series are emptied before the
            // series collection itself is cleared. The fragment series only have their peak lists
            // emptied, and the fragment axis markers are cleared separately.
            foreach(var s in parentSpectrum.GraphControl.Series) {
                s.PeakList.Clear();
                s.Annotations.Clear();
            }
            parentSpectrum.GraphControl.Series.Clear();
            foreach (var s in fragmentSpectrum.GraphControl.Series)
            {
                s.PeakList.Clear();
            }
            fragmentSpectrum.GraphControl.Series.Clear();
            fragmentSpectrum.GraphControl.XAxis.Annotations.Clear();

            // The drawing order is XIC, then parent, then MS2. DrawParentSpectrum already sets its
            // own ranges based on _resultHasChanged, and the restore below sets the parent ranges
            // again from the values saved here.
            if (_runResult != null)
            {
                DrawParentXIC();
                DrawParentSpectrum();
                DrawMS2Spectrum();
                // For example, unticking reporter ions rebuilds the fragment plot but leaves the
                // m/z window the user zoomed into unchanged, because the flag is false.
                if(!_resultHasChanged)
                {
                    xic.GraphControl.Series.VisibleXRange = xictmpVisibleRange;
                    parentSpectrum.GraphControl.Series.VisibleXRange = parenttmpVisibleRange;
                    parentSpectrum.GraphControl.Series.VisibleYRange = parenttmpVisibleRange2;
                    fragmentSpectrum.GraphControl.Series.VisibleXRange = fragmenttmpVisibleRange;
                }
                // Clearing the flag here means only the first draw after a bind refits the axes.
                _resultHasChanged = false;
            }
            else
            {
                // This branch is reached only when DoUpdateGraphs is called directly while no
                // result is bound, because OnRender routes that case to DoClearGraphs.
                xic.GraphTitle = "No peptide selected.";
                parentSpectrum.GraphTitle = "No peptide selected.";
                fragmentSpectrum.GraphTitle = "No peptide selected.";
            }

            // The sequence viewer is refreshed after the graphs. The null-conditional call skips
            // it when the element is not available.
            fragmentSequenceViewer?.Update(false);
        }

        /// <summary>
        /// Empties all three graphs and blanks their titles. Unlike DoUpdateGraphs, it also clears
        /// the parent axis annotations, and it tolerates a null parent peak list.
        /// </summary>
        public void DoClearGraphs()
        {
            xic.GraphControl.Series.Clear();
            xic.GraphControl.XAxis.Annotations.Clear();
            foreach (var s in parentSpectrum.GraphControl.Series)
            {
                s.PeakList?.Clear();
            }
            parentSpectrum.GraphControl.Series.Clear();
            parentSpectrum.GraphControl.XAxis.Annotations.Clear();
            foreach (var s in fragmentSpectrum.GraphControl.Series)
            {
                s.PeakList.Clear();
            }
            fragmentSpectrum.GraphControl.Series.Clear();
            fragmentSpectrum.GraphControl.XAxis.Annotations.Clear();
            xic.GraphTitle = String.Empty;
            parentSpectrum.GraphTitle = String.Empty;
            fragmentSpectrum.GraphTitle = String.Empty;
        }

        private void CrossLinkingControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a different ValidationWrapper is taken up; any other non-null DataContext is
            // ignored and the current result stays shown.
            if (e.NewValue != e.OldValue && e.NewValue is ValidationWrapper)
            {
                var vw = e.OldValue as ValidationWrapper;
                if (vw != null)
                {
                    // The previous wrapper is detached and its ComparisonPartner is reset to null
                    // before the new one is stored, so its reprocessing no longer triggers redraws
                    // here.
                    vw.ReprocessingEvent -= OnReprocessing;
                    vw.ComparisonPartner = null;
                }
                _runResult = e.NewValue as ValidationWrapper;
                _runResult.ReprocessingEvent += OnReprocessing;
                // Marks the result as new so the next draw fits the axes to this result instead of
                // keeping the previous zoom.
                _resultHasChanged = true;
                // The heading depends on whether there are complementary results. A null
                // ComplementaryResults collection counts as none and gives the shared-spectrum
                // wording.
                conflictBoxTitle.Text = _runResult?.ComplementaryResults?.Any() == true
                    ? "Conflicting (red) and Complementary (green) results"
                    : "Other results sharing the same MS/MS spectrum:";
                UpdateGraphs();
            }
            else if (e.NewValue == null)
            {
                // Unbinding stores null, so the render pass clears every graph.
                _runResult = null;
                UpdateGraphs();
            }
        }

        private void OnReprocessing(object sender, EventArgs e)
        {
            // Reprocessing keeps the same wrapper, so _resultHasChanged stays false and the redraw
            // keeps the current zoom.
            UpdateGraphs();
        }

        /// <summary>
        /// Draws the cached XIC of one wrapper as a thin line, shades its StartRT to EndRT window,
        /// and marks fragment retention times with downward triangles on the X axis. Marker colour
        /// is the series colour at alpha 153 of 255, about 60 percent. If setTitle is false, the
        /// title is left alone.
        /// </summary>
        private void DrawXIC(ValidationWrapper vw, Color seriesColor, bool setTitle = true)
        {
            var result = vw.RunResult;
            var tColor = Color.FromArgb(153, seriesColor.R, seriesColor.G, seriesColor.B);
            // With no cached XIC, nothing is plotted and only the title reports the absence.
            if (result.CachedXIC != null) 
            {
                var series = new XYDataSeries(result.CachedXIC);
                series.VisualizationType = new MassSpecGraph.Series.Visualization.LinePlotVisualization
                {
                    Thickness = 0.5,
                    Color = new SolidColorBrush(seriesColor)
                };
                xic.GraphControl.Series.Add(series);
                double start = result.StartRT;
                double end = result.EndRT;
                double zero = 0;
                // The shading for the result's own window is built now but added only at the end,
                // after any complementary windows.
                var xicArea = new MassSpecGraph.Series.Annotation.PeakAreaAnnotation(series, XICAreaAnnotationOpacity, start, end, zero);
                if (setTitle)
                {
                    // The title gives the monoisotopic mass to five decimals. The area line is
                    // appended only when it is positive, in two-decimal scientific notation: an
                    // area of 1234567 shows as Area=1.23E+006.
                    xic.GraphTitle = String.Format("XIC of {0:F5} m/z\n", result.LinkedPeptide.MonoIsotopicMass);
                    if(result.XICArea > 0)
                    {
                        xic.GraphTitle += string.Format("Area={0:E2}", result.XICArea);
                    }
                }

                // When fragment retention times exist, each gets a size-13 triangle. Each
                // complementary result also gets a small clickable triangle at its best fragment
                // RT plus a shaded window in its own colour. Otherwise a single size-10 triangle
                // marks the result's RT.
                if (result.FragmentRetentionTimes != null && result.FragmentRetentionTimes.Count > 0)
                {
                    foreach (var ft in result.FragmentRetentionTimes)
                    {
                        var annot = new MassSpecGraph.Series.Annotation.DotAnnotation(tColor, MassSpecGraph.Series.Visualization.PointShape.Inverted_Triangle, 13, ft);
                        xic.GraphControl.XAxis.Annotations.Add(annot);
                    }
                    // A null complementary collection is replaced with an empty one, so the loop
                    // simply does nothing.
                    foreach (var r in vw.ComplementaryResults ?? new ObservableCollection<ValidationWrapper>())
                    {
                        var annotUp = new MassSpecGraph.Series.Annotation.DotAnnotation(r.Colour.Color, MassSpecGraph.Series.Visualization.PointShape.Inverted_Triangle, 6, r.RunResult.BestFragmentRT);
                        // Clicking one of these small triangles selects the complementary result
                        // whose fragment retention time is nearest to the marker.
                        annotUp.AnnotationClick += OnComparisonResultSelectedViaXAxisAnnotation;
                        xic.GraphControl.XAxis.Annotations.Add(annotUp);
                        start = r.RunResult.StartRT;
                        end = r.RunResult.EndRT;
                        zero = 0;
                        series.Annotations.Add(new MassSpecGraph.Series.Annotation.PeakAreaAnnotation(series, new SolidColorBrush(r.Colour.Color), XICAreaAnnotationOpacity, start, end, zero));
                    }
                }
                else
                {
                    var annot = new MassSpecGraph.Series.Annotation.DotAnnotation(tColor, MassSpecGraph.Series.Visualization.PointShape.Inverted_Triangle, 10, result.RT);
                    xic.GraphControl.XAxis.Annotations.Add(annot);
                }
                series.Annotations.Add(xicArea);
            }
            else
            {
                if (setTitle)
                {
                    xic.GraphTitle = "No XIC found.";
                }
            }
        }

        private void DrawParentXIC() 
        {
            // The XIC uses the same resource colour as the parent spectrum line.
            var XICSeriesColor = (Color)Application.Current.Resources["XLParentSpectrumColor"];
            DrawXIC(_runResult, XICSeriesColor);
        }

        /// <summary>
        /// Draws the parent spectrum of the selected sample based on its start and end RTs
        /// </summary>
        private void DrawParentSpectrum()
        {
            var parentSeriesColor = (Color)Application.Current.Resources["XLParentSpectrumColor"];
            // While a comparison partner is set, the result's own isotope bars switch to the
            // inactive colour, their selection colour becomes transparent and the peak colour
            // becomes white, in place of the light-grey defaults.
            var barColor = _runResult.ComparisonPartner == null ? (Color)Application.Current.Resources["XLParentSpectrumColor"] : (Color)Application.Current.Resources["XLInactiveFragmentColor"];
            var peakSelectionColor = _runResult.ComparisonPartner == null ? Colors.LightGray  : Colors.Transparent;
            var peakColor = _runResult.ComparisonPartner == null ? Colors.LightGray : Colors.White;
            // Reference height for scaling. It is the tallest observed isotope peak if a profile
            // exists, otherwise the tallest point of the cached parent spectrum, and 1 if neither
            // has data. The cumulative curves, the theoretical boxes and the fitted Y range all
            // scale to it.
            double intensityMax = 1;
            if (_runResult?.RunResult.ParentIsotopicProfile != null && _runResult.RunResult.ParentIsotopicProfile.Peaks.Any())
            {
                intensityMax = _runResult.RunResult.ParentIsotopicProfile.Max(item => item.Intensity);
            }
            else if (_runResult?.RunResult.CachedParentSpectrum?.YValues != null && _runResult.RunResult.CachedParentSpectrum.YValues.Any())
            {
                intensityMax = _runResult.RunResult.CachedParentSpectrum.YValues.Max();
            }

            // Ranges saved before adding series, to be put back at the end when the result is
            // unchanged.
            var visibleXRange = parentSpectrum.GraphControl.Series.VisibleXRange;
            var visibleYRange = parentSpectrum.GraphControl.Series.VisibleYRange;
            if (_runResult?.RunResult.CachedParentSpectrum != null)
            {
                var series = new XYDataSeries(_runResult.RunResult.CachedParentSpectrum);
                series.VisualizationType = new MassSpecGraph.Series.Visualization.LinePlotVisualization
                {
                    Thickness = 0.5,
                    Color = new SolidColorBrush(parentSeriesColor)
                };
                parentSpectrum.GraphControl.Series.Add(series);
                // ceil rounds to two decimals, so a start RT of 12.3456 shows as 12.35.
                double ceil(double d) { return Math.Round((d), 2); }
                parentSpectrum.GraphTitle = string.Format(
                    "Parent Spectrum: {0} - {1}\nScore={2}", ceil(_runResult.RunResult.CachedParentSpectrum.StartRT),
                    ceil(_runResult.RunResult.CachedParentSpectrum.EndRT),
                    Math.Round(_runResult.RunResult.PrecursorScore, 2));
                // Collects the (low, high) m/z span of each theoretical box drawn below.
                var cas = new List<(double, double)>();

                double sum = 0;
                // Each observed isotope peak becomes a highlighted bar, and a cumulative intensity
                // curve is built alongside. For example, peaks 60, 30 and 10 with a total of 100
                // and intensityMax 60 give curve heights 36, 54 and 60. The curve ends at
                // intensityMax only when the stored total equals the sum of the listed peaks.
                if (_runResult.RunResult.ParentIsotopicProfile != null)
                {
                    double total = _runResult.RunResult.ParentIsotopicProfile.SumOfIsotopicPeakIntensities;
                    // The curve starts at height 0 one isotope spacing below the monoisotopic m/z,
                    // with the spacing divided by charge, so at charge 2 it starts half the global
                    // spacing below.
                    var xError = new List<double>() { _runResult.MonoIsotopicMass - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / _runResult.Charge };
                    var yError = new List<double>() { 0 };
                    for (int i = 0; i < _runResult.RunResult.ParentIsotopicProfile.Count; i++)
                    {
                        var item = _runResult.RunResult.ParentIsotopicProfile[i];
                        var peak = new MSPeakLabel(item.MZ, item.Intensity, string.Empty, string.Empty, true, barColor, peakSelectionColor, peakColor);
                        peak.IsHighlighted = _showHiddenFragments;
                        series.PeakList.Add(peak);
                        sum += item.Intensity;

                        xError.Add(item.MZ);
                        yError.Add((sum / total * intensityMax));
                    }
                    // The same points are added twice: as a scatter with no visible point shape
                    // and as a one-pixel line, both in fuchsia.
                    var errorSeries = new PointSeries(xError, yError);
                    errorSeries.VisualizationType = new MassSpecGraph.Series.Visualization.ScatterPlotVisualization { PointShape = MassSpecGraph.Series.Visualization.PointShape.None, PointSize = 6, Color = new SolidColorBrush(Colors.Fuchsia) };
                    parentSpectrum.GraphControl.Series.Add(errorSeries);
                    var errorSeries2 = new PointSeries(xError, yError);
                    errorSeries2.VisualizationType = new MassSpecGraph.Series.Visualization.LinePlotVisualization { Color = new SolidColorBrush(Colors.Fuchsia), Thickness = 1 };
                    parentSpectrum.GraphControl.Series.Add(errorSeries2);
                }
                // The theoretical boxes below start from an empty annotation list on this series.
                series.Annotations.Clear();

                // Theoretical isotopes above a 1 percent cutoff are drawn as boxes centred on
                // their m/z. The box height is Intensity / 100 * intensityMax, so an isotope at 50
                // against an observed maximum of 8000 reaches 4000. A slate-grey cumulative curve
                // is built the same way as the observed one.
                if (_runResult.ShowTheoreticalValues)
                {
                    sum = 0;
                    double total = _runResult.RunResult.LinkedPeptide.TheoreticalIsotopicProfile.SumOfIsotopicPeakIntensities;
                    var xError = new List<double>() { _runResult.MonoIsotopicMass - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / _runResult.Charge };
                    var yError = new List<double>() { 0 };
                    // Box fill alpha is capped at 50 so the observed bars stay visible through the
                    // boxes.
                    var annotationColor = Color.FromArgb(Math.Min((byte)50, parentSeriesColor.A), parentSeriesColor.R, parentSeriesColor.G, parentSeriesColor.B);
                    // The half-width shrinks with charge: 0.1 / (2 / 3 + 1) is 0.06 at charge 2,
                    // and 0.05 at charge 3.
                    double width = 0.1 / ((_runResult.RunResult.LinkedPeptide.Charge / 3d) + 1);
                    foreach (var item in _runResult.RunResult.LinkedPeptide.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(1))
                    {
                        if (item.MZ > 0 && item.Intensity > 0)
                        {
                            if (useRealMassToleranceForTheoreticalSpectrum)
                            {
                                width = _runResult.Result.GetParentMZToleranceForMass(item.MZ) / 2;
                            }

                            var annotation = new MassSpecGraph.Series.Annotation.RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), annotationColor, 
                                new Thickness(.5), item.MZ - width, 0, item.MZ + width, item.Intensity / 100 * intensityMax);
                            cas.Add((item.MZ - width, item.MZ + width));
                            series.Annotations.Add(annotation);
                        }
                        // The running sum also counts isotopes skipped by the
                        // positive-m/z-and-intensity test, so the curve still follows the
                        // profile's cumulative share.
                        sum += item.Intensity;

                        xError.Add(item.MZ);
                        yError.Add((sum / total * intensityMax));
                    }
                    var errorSeries = new PointSeries(xError, yError);
                    errorSeries.VisualizationType = new MassSpecGraph.Series.Visualization.ScatterPlotVisualization { PointShape = MassSpecGraph.Series.Visualization.PointShape.None, PointSize = 6, Color = new SolidColorBrush(Colors.SlateGray) };
                    parentSpectrum.GraphControl.Series.Add(errorSeries);
                    var errorSeries2 = new PointSeries(xError, yError);
                    errorSeries2.VisualizationType = new MassSpecGraph.Series.Visualization.LinePlotVisualization { Color = new SolidColorBrush(Colors.SlateGray), Thickness = 1 };
                    parentSpectrum.GraphControl.Series.Add(errorSeries2);
                }

                // A comparison partner that is not among the complementary results has its
                // theoretical envelope drawn in the conflict colour over this spectrum. The box
                // widths use the shown peptide's charge, not the partner's.
                if (_runResult.ComparisonPartner != null && _runResult.ComplementaryResults.All(vw => vw != _runResult.ComparisonPartner))
                {
                    var conflictColor = (Color)Application.Current.Resources["XLConflictColor"];
                    var annotationColor = Color.FromArgb(Math.Min((byte)50, conflictColor.A), conflictColor.R, conflictColor.G, conflictColor.B);
                    double width = 0.1 / ((_runResult.RunResult.LinkedPeptide.Charge / 3d) + 1);
                    foreach (var item in _runResult.ComparisonPartner.RunResult.LinkedPeptide.TheoreticalIsotopicProfile.Peaks)
                    {
                        if (item.MZ > 0 && item.Intensity > 0)
                        {
                            if (useRealMassToleranceForTheoreticalSpectrum)
                            {
                                width = _runResult.Result.GetParentMZToleranceForMass(item.MZ) / 2;
                            }
                            
                            var annotation = new MassSpecGraph.Series.Annotation.RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), annotationColor,
                                new Thickness(.5), item.MZ - width, 0, item.MZ + width, item.Intensity / 100 * intensityMax);
                            series.Annotations.Add(annotation);
                            cas.Add((item.MZ - width, item.MZ + width));
                        }
                    }
                }
            }
            else
            {
                parentSpectrum.GraphTitle = "No Parent Spectrum found.";
            }

            if(_resultHasChanged)
            {                
                // For a newly bound result, X is fitted to the spectrum's full m/z span (0 to 0
                // when there is no spectrum) and Y to 0 through 110 percent of intensityMax, so a
                // maximum of 5000 gives a top of 5500.
                parentSpectrum.GraphControl.Series.VisibleXRange = new DataRange(_runResult.RunResult.CachedParentSpectrum?.XValues.Min() ?? 0, _runResult.RunResult.CachedParentSpectrum?.XValues.Max() ?? 0);
                parentSpectrum.GraphControl.Series.VisibleYRange = new DataRange(0, intensityMax * 1.1);
            }
            else
            {
                // Otherwise the ranges saved before drawing are put back, so the zoom survives the
                // rebuild.
                parentSpectrum.GraphControl.Series.VisibleXRange = visibleXRange;
                parentSpectrum.GraphControl.Series.VisibleYRange = visibleYRange;
            }
        }

        /// <summary>
        /// Five translucent colours with alpha at most 75, indexed modulo their count, so a sixth
        /// item reuses the first colour.
        /// </summary>
        private static Color[] ComplementColors { get; set; } =
        {
            Color.FromArgb(Math.Min((byte)75, Colors.DodgerBlue.A), Colors.DodgerBlue.R, Colors.DodgerBlue.G, Colors.DodgerBlue.B),
            Color.FromArgb(Math.Min((byte)75, Colors.Indigo.A), Colors.Indigo.R, Colors.Indigo.G, Colors.Indigo.B),
            Color.FromArgb(Math.Min((byte)75, Colors.Goldenrod.A), Colors.Goldenrod.R, Colors.Goldenrod.G, Colors.Goldenrod.B),
            Color.FromArgb(Math.Min((byte)75, Colors.Teal.A), Colors.Teal.R, Colors.Teal.G, Colors.Teal.B),
            Color.FromArgb(Math.Min((byte)75, Colors.HotPink.A), Colors.HotPink.R, Colors.HotPink.G, Colors.HotPink.B)
        };

        private void DrawComplementRelatedPrecursorAnnotations(List<(double, double)> cas, XYDataSeries series, double intensityMax, 
            Color peakColor, Color peakSelectionColor, Color seriesColor)
        {
            parentSpectrum.GraphControl.XAxis.Annotations.Clear();
            // Complementary results are ranked by Score plus 1000 per observed isotope peak, so
            // the peak count dominates: a score of 40 with 3 peaks (3040) outranks a score of 90
            // with 2 peaks (2090). Only the first, highest-ranked result per charged peptide key
            // is kept.
            var itemCombos = _runResult.ComplementaryResults.Select(vw => vw.RunResult).OrderByDescending(x => x.Score + (x.ParentIsotopicProfile?.Count  ?? 0) * 1000).DistinctBy(x => x.LinkedPeptide.ChargedPeptideKey(true)).ToList();
            if(itemCombos.Any())
            {
                // Complements are drawn in lime green at alpha 50, with the same charge-based
                // half-width as the main theoretical boxes. Their spans are appended to cas.
                cas.AddRange(DrawComplementaryPrecursors(itemCombos, series, 0.1 / ((_runResult.RunResult.LinkedPeptide.Charge / 3d) + 1), Color.FromArgb(50, Colors.LimeGreen.R, Colors.LimeGreen.G, Colors.LimeGreen.B), peakColor));
            }

        }

        /// <summary>
        /// For each complement with observed isotope peaks, adds its observed peaks as labelled
        /// bars with axis dots and its theoretical envelope as boxes scaled to its own tallest
        /// observed peak. The complement's colour is chosen by its position in the sequence.
        /// Returns the m/z spans of the boxes it drew.
        /// </summary>
        private List<(double, double)> DrawComplementaryPrecursors(IEnumerable<RunResult> complements, XYDataSeries series, double relativeWidth, Color barColor, Color peakColor)
        {
            var cas = new List<(double, double)>();
            foreach (var (i, complement) in complements.Enumerate())
            {
                if (complement.ParentIsotopicProfile != null && complement.ParentIsotopicProfile.Count != 0)
                {
                    var color = ComplementColors[i % ComplementColors.Length];
                    var intensityMax = complement.ParentIsotopicProfile.Max(p => p.Intensity);

                    // A complement whose charged peptide key matches the current comparison
                    // partner is emphasised: its fill alpha is 80 instead of 50, and its peaks are
                    // highlighted.
                    var upper = _runResult.ComparisonPartner != null && _runResult.ComparisonPartner.RunResult.LinkedPeptide.ChargedPeptideKey(true) == complement.LinkedPeptide.ChargedPeptideKey(true);
                    var theoreticalPrecursorPeaks = complement.LinkedPeptide.TheoreticalIsotopicProfile.Peaks.ToList();
                    var annotationColor = upper ? Color.FromArgb(80, barColor.R, barColor.G, barColor.B) : Color.FromArgb(50, barColor.R, barColor.G, barColor.B);
                    if(complement.ParentIsotopicProfile != null)
                    {
                        foreach (var pk in complement.ParentIsotopicProfile.Peaks)
                        {
                            if (useRealMassToleranceForTheoreticalSpectrum)
                            {
                                relativeWidth = _runResult.Result.GetParentMZToleranceForMass(pk.MZ) / 2;
                            }

                            var peak = new MSPeakLabel(pk.MZ, pk.Intensity, String.Empty, String.Empty, true, peakColor, annotationColor, color);
                            peak.IsHighlighted = upper;
                            series.PeakList.Add(peak);
                            // Each observed complement peak gets a small dot, nudged right if it
                            // would land on top of the previous axis marker.
                            DrawPrecursorDotMaybeOffset(pk, color, MassSpecGraph.Series.Visualization.PointShape.None, size: 4);
                        }
                    }
                    for (int pk = 0; pk < theoreticalPrecursorPeaks.Count; pk++)
                    {
                        var item = theoreticalPrecursorPeaks[pk];
                        if (item.MZ > 0 && item.Intensity > 0)
                        {
                            if (useRealMassToleranceForTheoreticalSpectrum)
                            {
                                relativeWidth = _runResult.Result.GetParentMZToleranceForMass(item.MZ) / 2;
                            }

                            var annotation = new MassSpecGraph.Series.Annotation.RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), annotationColor,
                                new Thickness(.5), item.MZ - relativeWidth, 0, item.MZ + relativeWidth, item.Intensity / 100 * intensityMax);
                            series.Annotations.Add(annotation);
                            cas.Add((item.MZ - relativeWidth, item.MZ + relativeWidth));
                        }
                    }
                }
            }

            return cas;
        }

        private void DrawAdditionalPrecursorEvidence(List<(double, double)> cas, XYDataSeries series, double relativeWidth, Color peakColor, Color peakSelectionColor) {
            // Draws extra precursor evidence profiles, one palette colour each. The spans are
            // sorted by their lower bound first; the overlap test below scans all of them
            // regardless.
            cas = cas.OrderBy(a => a.Item1).ToList();
            if (_runResult.RunResult.AdditionalPrecursorEvidence != null)
            {
                foreach(var (i, iso) in _runResult.RunResult.AdditionalPrecursorEvidence.Enumerate())
                {
                    var color = ComplementColors[i % ComplementColors.Length];
                    foreach(var pk in iso.Peaks)
                    {
                        // Peaks with negative m/z are skipped outright.
                        if (pk.MZ < 0) continue;
                        // A peak overlaps when it falls inside any box already drawn. For example,
                        // with a span of 500.95 to 501.05, a peak at 501.0 overlaps and gets only
                        // a small dot when positive, with no bar or box.
                        var overlaps = cas.Any(p => pk.MZ <= p.Item2 && pk.MZ >= p.Item1);
                        // A positive peak outside the boxes gets a bar, a box up to its own
                        // intensity, and a dome marker on the axis.
                        if(pk.Intensity > 0)
                        {
                            DrawPrecursorDotMaybeOffset(pk, color, MassSpecGraph.Series.Visualization.PointShape.None, size: 3);
                            if (!overlaps)
                            {
                                if (useRealMassToleranceForTheoreticalSpectrum)
                                {
                                    relativeWidth = _runResult.Result.GetParentMZToleranceForMass(pk.MZ) / 2;
                                }
                                series.PeakList.Add(new MSPeakLabel(pk.MZ, pk.Intensity, String.Empty, String.Empty, true, peakColor, color, color) { IsHighlighted = false });

                                var annotation = new MassSpecGraph.Series.Annotation.RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), color,
                                new Thickness(.5), pk.MZ - relativeWidth, 0, pk.MZ + relativeWidth, pk.Intensity);
                                series.Annotations.Add(annotation);
                                DrawPrecursorDotMaybeOffset(pk, color, MassSpecGraph.Series.Visualization.PointShape.InvertedDome);
                            }
                        }
                        else if (!overlaps)
                        {
                            var annotation = new MassSpecGraph.Series.Annotation.RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), color,
                            new Thickness(.5), pk.MZ - relativeWidth, 0, pk.MZ + relativeWidth, Math.Abs(pk.Intensity));
                            series.Annotations.Add(annotation);
                            series.PeakList.Add(new MSPeakLabel(pk.MZ, Math.Abs(pk.Intensity) + 1, String.Empty, String.Empty, true, peakColor, Colors.Red, color) { });
                            DrawPrecursorDotMaybeOffset(pk, color, MassSpecGraph.Series.Visualization.PointShape.InvertedDome);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds an axis marker at the peak's m/z in the given colour with full opacity. Only the
        /// last existing marker is checked: if it lies within 0.1 m/z, the new one is shifted 0.1
        /// to the right. With markers at 600.00, then a new one at 600.05, the new one is drawn at
        /// 600.15.
        /// </summary>
        private void DrawPrecursorDotMaybeOffset(MSPeak pk, Color barColor, MassSpecGraph.Series.Visualization.PointShape shape, int size = 4)
        {
            var arrow = new MassSpecGraph.Series.Annotation.DotAnnotation(Color.FromRgb(barColor.R, barColor.G, barColor.B), shape, size, pk.MZ);
            if (parentSpectrum.GraphControl.XAxis.Annotations.Count > 0)
            {
                var last = parentSpectrum.GraphControl.XAxis.Annotations.Count - 1;
                if (Math.Abs(parentSpectrum.GraphControl.XAxis.Annotations[last].DataPoint - pk.MZ) <= 0.1)
                {
                    arrow.DataPoint += 0.1;
                }
            }

            parentSpectrum.GraphControl.XAxis.Annotations.Add(arrow);
        }

        /// <summary>
        /// Draw the Selected Sample's MS2 spectrum.
        /// </summary>
        private void DrawMS2Spectrum()
        {
            // Without a cached fragment spectrum, only the title reports the absence.
            if (_runResult.RunResult.CachedFragmentSpectrum != null)
            {
                var series = new XYDataSeries(_runResult.RunResult.CachedFragmentSpectrum);
                series.VisualizationType = new MassSpecGraph.Series.Visualization.LinePlotVisualization
                {
                    Thickness = 0.5,
                    Color = new SolidColorBrush(Colors.Black)
                };
                fragmentSpectrum.GraphControl.Series.Add(series);

                // The title joins the MS level and start scan, the similarity to two decimals, the
                // best fragment RT and precursor m/z on a second line, and the observed precursor
                // ppm.
                fragmentSpectrum.GraphTitle = String.Format("MS{0} Spectrum # {1}", _runResult.RunResult.CachedFragmentSpectrum.Level, _runResult.RunResult.CachedFragmentSpectrum.StartScanNumber)
                    + String.Format(" Distance={0:F2}", _runResult.RunResult.SpectrumSimilarity)
                    + String.Format(" RT = {0:F2}\n m/z = {1:F4}", _runResult.RunResult.BestFragmentRT, _runResult.RunResult.CachedFragmentSpectrum.PrecursorMass)
                    + String.Format(" Precursor PPM={0:F2}", _runResult.RunResult.PrecursorPeakObservedPPM);

                var innerColor = (Color)Application.Current.Resources["XLInnerFragmentColor"];;
                var alphaColor = (Color)Application.Current.Resources["XLAlphaColor"];
                var betaColor = (Color)Application.Current.Resources["XLBetaColor"];
                var reporterColor = (Color)Application.Current.Resources["XLReporterIonColor"];
                var inactiveColor = (Color)Application.Current.Resources["XLInactiveFragmentColor"];
                // A base layer is drawn first. With no site and no partner, all fragments are
                // coloured by type and can be removed. With a partner, all fragments use the
                // inactive colour. With only a best site, fragments that do not fit the site are
                // drawn inactive and no reporters are shown.
                if (_runResult.BestCrossLinkSite == null && _runResult.ComparisonPartner == null)
                {
                    DrawFragmentSeries(series, _runResult.RunResult.CachedFragmentSpectrum, _runResult.RunResult.CachedFragmentMonoisotopicPeaks, _runResult.RunResult.CachedReporterIonMonoisotopicPeaks, 
                        alphaColor, betaColor, innerColor, reporterColor, canRemoveFragments: true);
                }
                else if (_runResult.ComparisonPartner != null)
                {
                    DrawFragmentSeries(series, _runResult.RunResult.CachedFragmentSpectrum, _runResult.RunResult.CachedFragmentMonoisotopicPeaks, _runResult.RunResult.CachedReporterIonMonoisotopicPeaks, 
                        inactiveColor, inactiveColor, inactiveColor, inactiveColor, canRemoveFragments: true);
                }                
                else if (_runResult.BestCrossLinkSite != null)
                {
                    var frags = new Dictionary<CrossLinkFragment, MSPeak>();
                    foreach (var item in _runResult.RunResult.CachedFragmentMonoisotopicPeaks.Keys)
                    {
                        if (!item.EvaluateForSite(_runResult.BestCrossLinkSite.Site))
                        {
                            frags.Add(item, _runResult.RunResult.CachedFragmentMonoisotopicPeaks[item]);
                        }
                    }
                    DrawFragmentSeries(series, _runResult.RunResult.CachedFragmentSpectrum, frags, null, 
                        inactiveColor, inactiveColor, inactiveColor, inactiveColor, canRemoveFragments: true);
                }
                // The overlay is drawn next. With a partner, its fragments go on top in lime green
                // if it is complementary, or red if not, and cannot be removed from the menu. With
                // a best site but no partner, the fragments that fit the site are drawn in their
                // normal type colours with reporters.
                if (_runResult.ComparisonPartner != null)
                {
                    var annotationSeriesColor = _runResult.ComplementaryResults.Contains(_runResult.ComparisonPartner) ? Brushes.LimeGreen : Brushes.Red;
                    var frags = _runResult.ComparisonPartner.RunResult.CachedFragmentMonoisotopicPeaks;
                    var reps = _runResult.ComparisonPartner.RunResult.CachedReporterIonMonoisotopicPeaks;
                    // For a complementary partner, the overlay uses this result's own peaks whose
                    // RelativeKey appears in the first entry of the partner's RTFragmentMap, so
                    // only shared fragments are lit green.
                    if (_runResult.ComplementaryResults.Contains(_runResult.ComparisonPartner))
                    {
                        var shared = new HashSet<string>(_runResult.ComparisonPartner.RunResult.RTFragmentMap.FirstOrDefault().Value.Select(f => f.RelativeKey));
                        frags = _runResult.RunResult.CachedFragmentMonoisotopicPeaks.Where(kvp => shared.Contains(kvp.Key.RelativeKey)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    }
                    DrawFragmentSeries(series, _runResult.RunResult.CachedFragmentSpectrum, 
                        frags, reps,
                        annotationSeriesColor.Color, annotationSeriesColor.Color, annotationSeriesColor.Color, annotationSeriesColor.Color, canRemoveFragments: false);
                } 
                else if (_runResult.BestCrossLinkSite != null)
                {
                    var frags = new Dictionary<CrossLinkFragment, MSPeak>();
                    foreach (var item in _runResult.RunResult.CachedFragmentMonoisotopicPeaks.Keys)
                    {
                        if (item.EvaluateForSite(_runResult.BestCrossLinkSite.Site))
                        {
                            frags.Add(item, _runResult.RunResult.CachedFragmentMonoisotopicPeaks[item]);
                        }
                    }
                    DrawFragmentSeries(series, _runResult.RunResult.CachedFragmentSpectrum, frags, _runResult.RunResult.CachedReporterIonMonoisotopicPeaks, 
                        alphaColor, betaColor, innerColor, reporterColor, canRemoveFragments: true);
                }
            }
            else
            {
                fragmentSpectrum.GraphTitle = "No Fragment Spectrum found.";
            }
        }

        /// <summary>
        /// Adds reporter ion peaks and then fragment peaks to the series as labelled bars. Each bar
        /// gets a zoomed tooltip spectrum and a dome marker on the fragment axis, with marker alpha
        /// capped at 150. Reporters are skipped when hidden or when null is passed; fragments are
        /// skipped only when the dictionary is null.
        /// </summary>
        private void DrawFragmentSeries(SeriesBase series, IXYData data, IDictionary<CrossLinkFragment, MSPeak> fragmentPeaks, IDictionary<double, MSPeak> reporterIonPeaks,
            Color alphaSeriesColor, Color betaSeriesColor, Color innerSeriesColor, Color reporterSeriesColor, bool canRemoveFragments)
        {
            var pointShape = MassSpecGraph.Series.Visualization.PointShape.InvertedDome;
            var pointSize = 5;
            if (_showReporterIonMasses && reporterIonPeaks != null)
            {
                foreach (var key in reporterIonPeaks.Keys)
                {
                    // Reporter labels show the observed m/z rounded to two decimals. The tooltip
                    // compares the observed peak with a single theoretical peak placed at the
                    // dictionary key's m/z, at the observed intensity.
                    var peak = new MSPeakLabel(reporterIonPeaks[key].MZ, reporterIonPeaks[key].Intensity, Math.Round(reporterIonPeaks[key].MZ, 2).ToString(), string.Empty, false, reporterSeriesColor, null);
                    peak.IsHighlighted = _showHiddenFragments;
                    series.PeakList.Add(peak);
                    var tooltip = GenerateToolTipForFragment("Reporter Ion", string.Empty, includeMass: true, data, new List<MSPeak> { reporterIonPeaks[key]}, new List<MSPeak> { new MSPeak(key, reporterIonPeaks [key].Intensity)  }, reporterSeriesColor);
                    peak.ToolTip = tooltip;

                    var arrow = new MassSpecGraph.Series.Annotation.DotAnnotation(Color.FromArgb(Math.Min(reporterSeriesColor.A, (byte)150), reporterSeriesColor.R, reporterSeriesColor.G, reporterSeriesColor.B), pointShape, pointSize, reporterIonPeaks[key].MZ);

                    fragmentSpectrum.GraphControl.XAxis.Annotations.Add(arrow);
                }
            }

            if (fragmentPeaks != null)
            {
                foreach (var item in fragmentPeaks.Keys)
                {
                    Color innerColor = Colors.Black;
                    // Colour rules: a negative Weight gives black at half alpha (255 * 0.5 is
                    // truncated to 127). An inner fragment with no reporter side gets the inner
                    // colour, or is skipped when internal fragments are hidden. An inner fragment
                    // with an alpha reporter takes the beta colour, and one with a beta reporter
                    // takes the alpha colour. Otherwise, a parent type of "α" gives alpha and
                    // anything else gives beta.
                    if (item.Weight < 0)
                    {
                        innerColor = Color.FromArgb((byte)(innerColor.A * 0.5), innerColor.R, innerColor.G, innerColor.B);
                    }
                    else if (item.IsInner)
                    {
                        if (item.AlphaFragment.Type != ModificationType.CLReporter && item.BetaFragment.Type != ModificationType.CLReporter)
                        {
                            if(!_showInternalFragments)
                            {
                                continue;
                            }
                            innerColor = innerSeriesColor;
                        }
                        else if (item.AlphaFragment.Type == ModificationType.CLReporter)
                        {
                            innerColor = betaSeriesColor;
                        }
                        else
                        {
                            innerColor = alphaSeriesColor;
                        }
                    }
                    else if (item.ParentType == "α")
                    {
                        innerColor = alphaSeriesColor;
                    }
                    else
                    {
                        innerColor = betaSeriesColor;
                    }

                    Dictionary<string, EventHandler> contextMenuOptions = null;
                    // The Remove Fragment menu entry is attached only when removal is allowed, so
                    // overlay peaks drawn for a partner have no menu.
                    if(canRemoveFragments)
                    {
                        contextMenuOptions = new Dictionary<string, EventHandler> { { "Remove Fragment", OnRemoveFragment } };
                    }
                    // The fragment is stored as the label's data, so OnRemoveFragment can recover
                    // it from the clicked label.
                    var peak = new MSPeakLabel(fragmentPeaks[item].MZ, fragmentPeaks[item].Intensity, item.IdentifierLabel, item.ChargeLabel, false, innerColor, data: item, menuItems: contextMenuOptions);
                    peak.IsHighlighted = _showHiddenFragments;
                    series.PeakList.Add(peak);
                    // The tooltip's theoretical peaks are the fragment's isotopes from the maximum
                    // onward, down to a 5 percent intensity cutoff.
                    var tooltip = GenerateToolTipForFragment(item.IdentifierLabel, item.ChargeLabel, includeMass: true, data, new List<MSPeak> { fragmentPeaks[item] }, item.TheoreticalIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5), innerColor);
                    peak.ToolTip = tooltip;

                    var arrow = new MassSpecGraph.Series.Annotation.DotAnnotation(Color.FromArgb(Math.Min(innerColor.A, (byte)150), innerColor.R, innerColor.G, innerColor.B), pointShape, pointSize, fragmentPeaks[item].MZ);
                    
                    fragmentSpectrum.GraphControl.XAxis.Annotations.Add(arrow);
                }
            }
        }

        private void SpectrumAxisAnnotationClick(object sender, EventArgs e)
        {
            var d = (MassSpecGraph.Series.Annotation.DotAnnotation)sender;
            // The clicked marker's X position becomes the wrapper's best fragment retention time.
            // The sender must be a DotAnnotation or the cast throws.
            _runResult.BestFragmentRetentionTime = d.DataPoint;
        }

        private void OnComparisonResultSelectedViaXAxisAnnotation(object sender, EventArgs e)
        {
            MassSpecGraph.Series.Annotation.DotAnnotation dot = (MassSpecGraph.Series.Annotation.DotAnnotation)sender;
            // Picks the complementary result whose BestFragmentRetentionTime is closest to the
            // clicked marker; on a tie, OrderBy keeps the first one in collection order. Its run
            // result is then published, or nothing happens if there is no aggregator.
            var cRes = _runResult.ComplementaryResults.OrderBy(x => Math.Abs(x.BestFragmentRetentionTime - dot.DataPoint)).First();
            EventAggregator?.GetEvent<RunResultSelectedEvent>().Publish(cRes.RunResult);
        }

        private void OnAccept(object sender, RoutedEventArgs e)
        {
            // The Accept, Reject and Neutral buttons map to Accepted, Rejected and Unknown, and do
            // nothing when no result is bound.
            if (_runResult != null)
            {
                _runResult.DecisionStatus = RunResultDecisionStatus.Accepted;
            }
        }

        private void OnReject(object sender, RoutedEventArgs e)
        {
            if (_runResult != null)
            {
                _runResult.DecisionStatus = RunResultDecisionStatus.Rejected;
            }
        }

        private void OnNeutral(object sender, RoutedEventArgs e)
        {
            if (_runResult != null)
            {
                _runResult.DecisionStatus = RunResultDecisionStatus.Unknown;
            }
        }

        private void OnListViewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clears the list's selection on every mouse-down, so items never stay selected.
            if (sender != null)
            {
                (sender as ListView).SelectedItem = null;
            }
        }

        private void OnComparisonResultSelected(object sender, RoutedEventArgs e)
        {
            if(EventAggregator != null)
            {
                // The chosen wrapper travels in the menu item's Tag, and its run result is
                // published as the new selection.
                var vw = (e.Source as MenuItem).Tag as ValidationWrapper;
                EventAggregator.GetEvent<RunResultSelectedEvent>().Publish(vw.RunResult);
            }
        }

        private void showSiteButton_Click(object sender, RoutedEventArgs e)
        {
            // The site view is shown only when the toggle is checked; unchecked or indeterminate
            // collapses it.
            if((sender as System.Windows.Controls.Primitives.ToggleButton).IsChecked == true)
            {
                siteView.Visibility = Visibility.Visible;
            }
            else
            {
                siteView.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Generate a view containing a zoomed spectrum centered on the given peaks
        /// </summary>
        /// <param name="name">Name of the larger peak set</param>
        /// <param name="includeMass">Whether to include the m/z of the larger series</param>
        /// <param name="data">The real data of the given spectrum</param>
        /// <param name="realPeaks">The measured peaks from data for the sub-spectrum</param>
        /// <param name="theoreticalPeaks">The theoretical peaks for the sub-spectrum</param>
        /// <returns>A zoom view of the given sub-peaks</returns>
        private ToolTip GenerateToolTipForFragment(string name, string charge, bool includeMass, IXYData data, 
            IEnumerable<MSPeak> realPeaks, IEnumerable<MSPeak> theoreticalPeaks, Color color)
        {
            // Both peak lists are sorted by m/z so that First and Last are the lowest and highest
            // peaks.
            theoreticalPeaks = theoreticalPeaks.OrderBy(p => p.MZ).ToList();
            realPeaks = realPeaks.OrderBy(p => p.MZ).ToList();
            const double marginLow = 1.2;
            // The window spans from the first theoretical m/z minus 1.2 to the last plus 0.5, or
            // plus 1.2 when First and Last are equal, as with a single peak. Peaks at 500.0, 500.5
            // and 501.0 give a window of 498.8 to 501.5.
            double marginHigh = theoreticalPeaks.First() == theoreticalPeaks.Last() ? 1.2 : .5;
            double startX = theoreticalPeaks.First().MZ - marginLow;
            double endX = theoreticalPeaks.Last().MZ + marginHigh;
            var pointsToAdd = new List<XYPoint>();
            // The binary searches return the first raw point at or after the window start and the
            // last one at or before its end. The guard below draws no raw points if they fall
            // outside the data or cross.
            int startIndex = data.XValues.BinarySearch(startX, NotFoundSearchOption.NextHigherScanOrValueToRight);
            int endIndex = data.XValues.BinarySearch(endX, NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
            double max = 0;
            // Zero-height points at both window edges bracket the raw profile, so the line drops
            // to the baseline at the tooltip's borders.
            pointsToAdd.Add(new XYPoint(startX, 0));
            if (startIndex >= 0 && endIndex <= data.Count - 1 && startIndex <= endIndex)
            {
                for (int ind = startIndex; ind <= endIndex; ind++)
                {
                    // max tracks the tallest raw point within 0.1 m/z of the theoretical span and
                    // feeds the final Y range.
                    if (data.XValues[ind] > theoreticalPeaks.First().MZ - .1 && data.XValues[ind] < theoreticalPeaks.Last().MZ + .1)
                    {
                        if(data.YValues[ind] > max)
                        {
                            max = data.YValues[ind];
                        }
                    }
                    pointsToAdd.Add(new XYPoint(data.XValues[ind], data.YValues[ind]));
                }
            }
            pointsToAdd.Add(new XYPoint(endX, 0));
            var xyData = new XYData(pointsToAdd);
            var series = new XYDataSeries(xyData);
            series.VisualizationType = new MassSpecGraph.Series.Visualization.LinePlotVisualization();

            var initalMax = realPeaks.Any() ? realPeaks.First().Intensity : xyData.YValues.Max();
            // The theoretical peaks are scaled so the first theoretical peak matches the first
            // observed peak. For example, an observed 2000 against a theoretical 100 gives a
            // factor of 20, so a theoretical 50 is drawn at 1000. With no observed peaks, the
            // tallest theoretical peak matches the tallest window point instead.
            var scaleFactor = initalMax / (realPeaks.Any() ? theoreticalPeaks.First().Intensity : theoreticalPeaks.Max(item => item.Intensity));
            // The default box half-width uses the shown peptide's charge, not the fragment's.
            double width = 0.1 / ((_runResult.RunResult.LinkedPeptide.Charge / 3d) + 1);
            double yMax = 0, xMax = 0;
            foreach (var item in realPeaks)
            {
                if(item.Intensity > yMax)
                {
                    yMax = item.Intensity;
                }
                if(item.MZ > xMax)
                {
                    xMax = item.MZ;
                }
                series.PeakList.Add(new MSPeakLabel(item.MZ, item.Intensity, name, charge, true, color, null) { IsHighlighted = true });
            }
            var annotationColor = Color.FromArgb(Math.Min((byte)50, color.A), color.R, color.G, color.B);
            foreach (var item in theoreticalPeaks)
            {
                if (item.MZ > 0 && item.Intensity > 0)
                {
                    if (useRealMassToleranceForTheoreticalSpectrum)
                    {
                        width = _runResult.Result.GetFragmentMZToleranceForMass(item.MZ) / 2;
                    }

                    var annotation = new MassSpecGraph.Series.Annotation.RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), annotationColor,
                        new Thickness(.5), item.MZ - width, 0, item.MZ + width, item.Intensity * scaleFactor);
                    if (item.Intensity * scaleFactor > yMax)
                    {
                        yMax = item.Intensity * scaleFactor;
                    }
                    if (item.MZ > xMax)
                    {
                        xMax = item.MZ;
                    }
                    series.Annotations.Add(annotation);
                }
            }

            // The Y axis ends 20 percent above the taller of the raw window maximum and the
            // tallest labelled or scaled peak, so the tallest item stays inside the tooltip.
            var maxAnnotation = Math.Max(max, yMax);
            var tt = new ToolTip { Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), BorderBrush = new SolidColorBrush(Colors.Transparent), Padding = new Thickness(0) };
            var subSpectrumView = new GraphView { Width = 300, Height = 300, XAxisTitle = "m/z", YAxisTitle = "Intensity" };
            subSpectrumView.GraphControl.FontSize = 11;
            subSpectrumView.GraphControl.Series.Add(series);
            subSpectrumView.GraphControl.Series.VisibleYRange.End = maxAnnotation * 1.2;
            // The X axis ends at the window end, unless a peak lies beyond it; then it ends at
            // that peak plus marginHigh.
            subSpectrumView.GraphControl.Series.VisibleXRange.End = endX > xMax ? endX : xMax + marginHigh;

            // The zoom graph sits in a transparent tooltip, wrapped in a 3-pixel rounded border in
            // the peak's colour at 0.7 opacity, at a fixed 300 by 300.
            var border = new Border();
            border.BorderBrush = new SolidColorBrush(color);
            border.BorderBrush.Opacity = .7;
            border.BorderThickness = new Thickness(3);
            border.CornerRadius = new CornerRadius(3);
            border.Child = subSpectrumView;
            tt.Content = border;

            return tt;
        }

        private void OnRemoveFragment(object sender, EventArgs e)
        {
            // Only a peak label that carries a CrossLinkFragment triggers removal, and the removal
            // itself is left to the wrapper.
            if(sender is MSPeakLabel lbl)
            {
                if (lbl.Data is CrossLinkFragment cf)
                {
                    _runResult.RemoveFragment(cf);
                }
            }
        }

        private void OnHideInternalFragments(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                // A checked menu item shows internal fragments and an unchecked one hides them.
                // The redraw keeps the zoom.
                _showInternalFragments = menuItem.IsChecked;
                UpdateGraphs();
            }
        }

        private void OnHideReproterIons(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                // A checked menu item shows reporter ions and an unchecked one hides them. The
                // redraw keeps the zoom.
                _showReporterIonMasses = menuItem.IsChecked;
                UpdateGraphs();
            }
        }

        private void OnExportImage(object sender, RoutedEventArgs e)
        {
            // The graph to export is the element that opened the context menu. Nothing happens if
            // the sender is not a menu item inside a context menu placed on a GraphView.
            GraphView gv = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as GraphView;

            if (gv != null)
            {
                var dialog = new SelvaTor.UI.Controls.GraphControl.ExportDialog(new SelvaTor.UI.Controls.GraphControl.ExportDialogViewModel(gv.GraphControl));
                // The export dialog is opened with Show, not ShowDialog, so it is not modal.
                dialog.Show();
            }
        }

        private void OnExportFragmentMapImage(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "TIFF (*.tiff,*.tif)|*.tiff;*.tif|PNG (*.png)|*.png|JPG (*.jpg,*.jpeg)|*.jpg;*.jpeg|GIF (*.gif)|*.gif|BMP (*.bmp)|*.bmp|WMP (*.wmp)|*.wmp";
            if (dialog.ShowDialog() == true)
            {
                var filePath = dialog.FileName;
                // The extension is taken from the chosen file name and passed along with it, so
                // the viewer can choose the format from it.
                var extension = System.IO.Path.GetExtension(filePath) ?? ".tiff";

                // The viewer is rendered at its current on-screen size at 300 dpi, and a
                // confirmation message names the saved path.
                fragmentSequenceViewer.SaveImage(filePath, extension, width: (int)fragmentSequenceViewer.ActualWidth, height: (int)fragmentSequenceViewer.ActualHeight, dpi: 300);
                MessageBox.Show("Image saved to '" + filePath + "'.", "Image Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
