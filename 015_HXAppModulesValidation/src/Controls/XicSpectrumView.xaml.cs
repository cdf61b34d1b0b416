/*
 * Shows one selected run result in four graphs: the precursor XIC, the fragment XICs, the MS
 * spectrum with overlays and swath-window markers, and a deconvoluted spectrum plotted against
 * deuteron count. The Result, RunResult and RoutineUsed dependency properties are mirrored into
 * private fields, and each change requests a redraw through InvalidateVisual. OnRender then
 * rebuilds every graph and clears _runResultHasChanged, the flag that decides whether graphs reset
 * their zoom or keep the user's previous visible ranges. User actions (picking an XIC peak or
 * range, clicking spectrum or deconvolution peaks, clicking window markers, Apply) write new
 * settings into the run result and raise its reprocessing and display events. The display event
 * returns through OnUpdateGraphsRequested to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MassSpecGraph;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.UI.Controls;
using ObriRia.Core.Domain;
using HXApp.Core;
using HXApp.Core.Domain;
using HXApp.Core.Processing;
using HXApp.Core.Utility;
using HXApp.Processing;
using XYPoint = SelvaTor.Core.XYPoint;
using Range = SelvaTor.Core.Range;

namespace HXApp.Modules.Validation.Controls
{
    /// <summary>
    /// XIC, SwathWindow and Spectrum view
    /// </summary>
    public partial class XicSpectrumView
    {
        #region Private Properties

        /// <summary>
        /// Line colour of the precursor XIC trace.
        /// </summary>
        private readonly Color _xicColor = Colors.RoyalBlue;
        private readonly Color _xicFragmentColor = Colors.Red;
        /// <summary>
        /// Used for fragment XIC traces whose key reports IsUsedInCalculation as false; fragments
        /// in use are drawn in _xicFragmentColor.
        /// </summary>
        private readonly Color _disabledColor = Colors.Gray;

        private readonly double _xicThickness = 1;
        private readonly double _xicFragmentThickness = 0.5;

        private readonly Color _spectrumColor = Colors.RoyalBlue;
        private readonly Color _deconvolutedSpectrumColor = Colors.DarkRed;

        private readonly double _spectrumThickness = 1;

        /// <summary>
        /// Set when a new run result is attached or the fragmentation bin selection changes, and
        /// cleared at the end of OnRender once all four graphs have read it. While it is true,
        /// DrawXIC does not restore the old X range, and DrawMSGraph resets the spectrum Y range to
        /// fit the data instead of keeping the previous zoom.
        /// </summary>
        private bool _runResultHasChanged;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Dependency property for result
        /// </summary>
        public static readonly DependencyProperty ResultProperty =
            DependencyProperty.Register("Result", typeof(Result), typeof(XicSpectrumView), 
            new UIPropertyMetadata(ResultChanged));

        /// <summary>
        /// Property accessor for Result
        /// </summary>
        public Result Result
        {
            get { return (Result)GetValue(ResultProperty); }
            set { SetValue(ResultProperty, value); }
        }

        /// <summary>
        /// Cached copy of the Result property. DrawMSGraph reads its MassTolerance.
        /// </summary>
        private Result _result;

        /// <summary>
        /// Changed event handler for Result
        /// </summary>
        public static void ResultChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var control = dp as XicSpectrumView;
            // Comparing against the cached field means setting the same reference again does not
            // trigger a redraw.
            if (control != null && args.NewValue != control._result)
            {
                control._result = args.NewValue as Result;
                control.InvalidateVisual();
            }
        }

        /// <summary>
        /// Dependency property for RunResult
        /// </summary>
        public static readonly DependencyProperty RunResultProperty =
            DependencyProperty.Register("RunResult", typeof(RunResultViewModel), typeof(XicSpectrumView),
            new UIPropertyMetadata(RunResultChanged));

        /// <summary>
        /// Property accessor for RunResult
        /// </summary>
        public RunResultViewModel RunResult
        {
            get { return (RunResultViewModel)GetValue(RunResultProperty); }
            set { SetValue(RunResultProperty, value); }
        }

        /// <summary>
        /// The view model that every draw method and event handler reads. It is kept in a field so
        /// the previous instance can be detached from UpdateDisplayEvent when the property changes.
        /// </summary>
        private RunResultViewModel _runResult;

        /// <summary>
        /// Changed event handler for RunResult
        /// </summary>
        public static void RunResultChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var control = dp as XicSpectrumView;
            if (control != null && args.NewValue != control._runResult)
            {
                // Detach from the outgoing view model first, so its display updates no longer
                // redraw this control.
                if (control._runResult != null)
                {
                    try
                    {
                        control._runResult.UpdateDisplayEvent -= control.OnUpdateGraphsRequested;
                    }
                    catch
                    {
                        // Failing to detach the handler is not a severe issue
                    }
                }

                control._runResult = args.NewValue as RunResultViewModel;
                // The deconvolution settings panel edits the same view model that the graphs
                // display.
                control.deconvControl.DataContext = control._runResult;
                // When the new value is null, no handler is attached and no redraw is requested
                // here, so the graphs keep their last content until another render occurs.
                if (control._runResult != null)
                {
                    control._runResult.UpdateDisplayEvent += control.OnUpdateGraphsRequested;
                    // Makes the next render reset zoom for the newly attached result instead of
                    // reusing ranges left over from the previous one.
                    control._runResultHasChanged = true;
                    control.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Registers RoutineUsed with the same pattern as the other properties: the value is cached
        /// in _routineUsed and a redraw is requested.
        /// </summary>
        public static readonly DependencyProperty RoutineUsedProperty =
            DependencyProperty.Register("RoutineUsed", typeof(HXRoutineBase), typeof(XicSpectrumView),
            new UIPropertyMetadata(RoutineUsedChanged));

        public HXRoutineBase RoutineUsed
        {
            get { return (HXRoutineBase)GetValue(RoutineUsedProperty); }
            set { SetValue(RoutineUsedProperty, value); }
        }

        private HXRoutineBase _routineUsed;

        /// <summary>
        /// Stores the new routine only when the reference differs from the cached one, then
        /// invalidates the visual.
        /// </summary>
        public static void RoutineUsedChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var control = dp as XicSpectrumView;
            if (control != null && args.NewValue != control._routineUsed)
            {
                control._routineUsed = args.NewValue as HXRoutineBase;
                control.InvalidateVisual();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructors
        /// </summary>
        public XicSpectrumView()
        {
            // Must run first, because it creates the named graph controls (xic, fragmentXic,
            // spectrum, deconvolutedSpectrum, deconvControl) that the following lines configure.
            this.InitializeComponent();

            xic.GraphControl.YAxis.Title = "Intensity";
            // Dragging a range on the XIC sets a new retention time window through
            // XicSelectionRangeChanged.
            xic.GraphControl.Series.SelectionChanged += XicSelectionRangeChanged;

            fragmentXic.GraphControl.XAxis.Title = "Time (min.)";
            fragmentXic.GraphControl.YAxis.Title = "Intensity";

            spectrum.GraphControl.XAxis.Title = "m/z";
            spectrum.GraphControl.YAxis.Title = "Intensity";

            // The X axis is in deuterons because DrawDeconvolutedSpectrum maps every m/z through
            // GetDeuteronsFromMz.
            deconvolutedSpectrum.GraphControl.XAxis.Title = "Deuterons";
            deconvolutedSpectrum.GraphControl.YAxis.Title = "Rel. Intensity";
        }

        #endregion

        #region OnRender

        /// <summary>
        /// Visual render
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Update graphs render method called frequently when
            // graph ranges are changed
            UpdateGraphs();

            // Cleared only after all four draw methods have read the flag, so only the first
            // render after a change resets the zoom.
            _runResultHasChanged = false;
        }

        #endregion

        #region UpdateGraphs

        /// <summary>
        /// Redraw all graphs
        /// </summary>
        public void OnUpdateGraphsRequested(object sender, EventArgs e)
        {
            // Handler for the view model's UpdateDisplayEvent. It does no drawing itself; it only
            // schedules a render, and OnRender performs the redraw.
            InvalidateVisual();
        }

        /// <summary>
        /// Redraw all graphs
        /// </summary>
        private void UpdateGraphs()
        {
            // Each draw method clears its own graph and rebuilds it from _runResult, so every
            // render fully replaces the previous series.
            DrawXIC();
            DrawFragmentXICs();
            DrawMSGraph();
            DrawDeconvolutedSpectrum();
        }

        /// <summary>
        /// Update XIC graphs
        /// </summary>
        private void DrawXIC()
        {
            // Saved before Clear so the user's zoom on the time axis can be put back after the
            // series is rebuilt.
            var oldVisibleRange = xic.GraphControl.Series.VisibleXRange;

            xic.GraphControl.Series.Clear();
            // Without a run result the graph stays empty and only shows a message title.
            if (_runResult == null)
            {
                xic.GraphControl.Title = "No result selected";
                return;
            }

            IXYData newXic = null;
            double xicRangeStart = 0;
            double xicRangeEnd = 0;

            // The time span is taken from the first and last X values, which are then used both to
            // filter peak labels and as the fallback visible range.
            if (_runResult.RunResult.XIC != null)
            {
                newXic = _runResult.RunResult.XIC;

                if (newXic != null && newXic.Count > 0)
                {
                    xicRangeStart = _runResult.RunResult.XIC.XValues[0];
                    xicRangeEnd = _runResult.RunResult.XIC.XValues[_runResult.RunResult.XIC.XValues.Count - 1];
                }
            }

	        // An XIC that is null or has no points leaves the graph empty and titled "No XIC
	        // found".
	        if (newXic == null || newXic.Count == 0)
            {
                xic.GraphControl.Title = "No XIC found";
                return;
            }
         
            var seriesMs = new XYDataSeries(newXic);

            //Get the mass of the peptide we've selected to use in the XIC.
            double tmpXicMass = _runResult.RunResult.XicMass > 0 ? _runResult.RunResult.XicMass : _runResult.RunResult.Peptide.MonoIsotopicMass;

            // The mass shown is XicMass when it is positive, otherwise the peptide's monoisotopic
            // mass, with four decimals; for example 523.27 prints as "XIC of 523.2700".
            string title = "XIC of " + tmpXicMass.ToString("0.0000");
            // The ion mobility window is appended only when both bounds are positive; for example
            // 1.5 and 3.25 give ", IM: 1.50 - 3.25 ms".
            if (_runResult.IonMobilityStart > 0 && _runResult.IonMobilityStop > 0)
            {
                title += ", IM: " + _runResult.IonMobilityStart.ToString("F2") + " - " + _runResult.IonMobilityStop.ToString("F2") + " ms";
            }
            xic.GraphControl.Title = title;
            if (_runResult.RunResult.XICPeaks != null)
            {
                // Only peaks whose RT lies inside the XIC's time span get labels. Each label shows
                // the RT to two decimals and carries the peak object as its data.
                foreach (var peak in _runResult.RunResult.XICPeaks.Where(peak => peak.RT >= xicRangeStart && peak.RT <= xicRangeEnd))
                {
                    var peakLabel = new CustomPeakLabel(peak.RT, peak.Intensity, peak.RT.ToString("0.00"), peak)
                    {
                        IsHighlighted = false
                    };

                    seriesMs.PeakList.Add(peakLabel);
                }
            }

            // Each render builds a new series and subscribes here; the series from the previous
            // render was removed by Clear.
            seriesMs.PeakSelectionChanged += XICPeakSelectionChanged;
            xic.GraphControl.Series.Add(seriesMs);
            seriesMs.VisualizationType = new LinePlotVisualization
                {
                    Thickness = _xicThickness,
                    Color = new SolidColorBrush(_xicColor)
                };

            var startRt = _runResult.RunResult.StartRt;
            var stopRt = _runResult.RunResult.StopRt;
            const int order = 0;

            // Shades the current StartRt–StopRt window, the window that the XIC peak and range
            // selection handlers set.
            seriesMs.Annotations.Add(new PeakAreaAnnotation(seriesMs, 0.2, startRt,stopRt, order));

            // For a newly attached result the graph keeps whatever range adding the series
            // produced; otherwise the user's earlier zoom is restored.
            if (!_runResultHasChanged)
            {
                // A start of double.MaxValue or an end of double.MinValue means no range had been
                // established yet, so the full XIC span is used instead.
                if (oldVisibleRange.Start == double.MaxValue ||
                    oldVisibleRange.End == double.MinValue)
                {
                    if (_runResult.RunResult.XIC != null && _runResult.RunResult.XIC.Count > 0)
                    {
                        oldVisibleRange = new DataRange(xicRangeStart, xicRangeEnd);
                    }
                }
                xic.GraphControl.Series.VisibleXRange = oldVisibleRange;
            }
        }

        private void DrawFragmentXICs()
        {
            // Unlike DrawXIC, this graph never saves or restores a visible range; it is rebuilt
            // with its default extent each time.
            fragmentXic.GraphControl.Series.Clear();
            if (_runResult == null)
            {
                fragmentXic.GraphControl.Title = "No result selected";
                return;
            }
            // Only null is checked; an empty collection produces a titled graph with no traces.
            if (_runResult.RunResult.CachedFragmentXICs == null)
            {
                fragmentXic.GraphControl.Title = "No fragment XIC found";
                return;
            }

            //Get the mass of the peptide we've selected to use in the XIC.
            double tmpXicMass = _runResult.RunResult.XicMass > 0 ? _runResult.RunResult.XicMass : _runResult.RunResult.Peptide.MonoIsotopicMass;

            string title = "Fragment XICs of " + tmpXicMass.ToString("0.0000");
            if (_runResult.IonMobilityStart > 0 && _runResult.IonMobilityStop > 0)
            {
                title += ", IM: " + _runResult.IonMobilityStart.ToString("F2") + " - " + _runResult.IonMobilityStop.ToString("F2") + " ms";
            }
            fragmentXic.GraphControl.Title = title;
            // ToList materialises the entries into a new list before the loop adds series for
            // them.
            foreach (var fragmentXIC in _runResult.RunResult.CachedFragmentXICs.ToList())
            {
                // Each entry's value is the trace data, and its key supplies the
                // IsUsedInCalculation flag that picks the colour.
                var seriesMs = new XYDataSeries(fragmentXIC.Value);
                fragmentXic.GraphControl.Series.Add(seriesMs);
                seriesMs.VisualizationType = new LinePlotVisualization
                {
                    Thickness = _xicFragmentThickness,
                    Color = new SolidColorBrush(fragmentXIC.Key.IsUsedInCalculation ? _xicFragmentColor : _disabledColor)
                };

                var startRt = _runResult.RunResult.StartRt;
                var stopRt = _runResult.RunResult.StopRt;
                const int order = 0;

                // Every fragment trace gets the same RT window shading as the precursor XIC.
                seriesMs.Annotations.Add(new PeakAreaAnnotation(seriesMs, 0.2, startRt, stopRt, order));
            }
        }

        /// <summary>
        /// Update Spectrum Graph
        /// </summary>
        private void DrawMSGraph()
        {
            // Both ranges are captured before Clear so they can be restored, or adjusted, at the
            // end of the method.
            var oldVisibleRange = spectrum.GraphControl.Series.VisibleXRange;
            var oldVisibleYRange = spectrum.GraphControl.Series.VisibleYRange;

            // Draw the *observed* spectrum as 1 series and 
            // all the theoretically deuterated species as their own series
            spectrum.GraphControl.Series.Clear();
            if (_runResult == null)
            {
                spectrum.GraphControl.Title = "No result selected";
                return;
            }
            // Intensity scale used for the final Y range reset. It stays 1.0 when there is no
            // spectrum or the spectrum has no Y values.
            var maxIntensity = 1.0;

			List<MSPeak> peakList = _runResult.RunResult.MSPeaks.ToList();              

            // Draw MS Data
            if (_runResult.RunResult.Spectrum != null)
            {
                // The spectrum's RT window. A start of 0 with an end of double.MaxValue is treated
                // as the whole run and titled "All RTs".
                double spectrumRangeStart = _runResult.RunResult.StartRt;
                double spectrumRangeEnd = _runResult.RunResult.StopRt;

                string title;
                if (spectrumRangeEnd == double.MaxValue && spectrumRangeStart == 0)
                {
                    title = $"Id: {_runResult.RunResult.Peptide.Id}, All RTs";
                }
                else
                {
                    title = $"Id: {_runResult.RunResult.Peptide.Id}, RT: {spectrumRangeStart.ToString("0.00")} - {spectrumRangeEnd.ToString("0.00")}";
                }

                if (_runResult.IonMobilityStart > 0 && _runResult.IonMobilityStop > 0)
                {
                    title += ", IM: " + _runResult.IonMobilityStart.ToString("F2") + " - " + _runResult.IonMobilityStop.ToString("F2") + " ms";
                }

                // The second title line shows sequence, mass and charge. ChargeSign adds "+" only
                // for positive charges, so charge 2 prints as "+2".
                title += Environment.NewLine + $@"{_runResult.Sequence} ({_runResult.MonoIsotopicMass}, {ChargeSign(_runResult.Charge)}{_runResult.Charge})";
                spectrum.GraphControl.Title = title;

                var seriesMs = new XYDataSeries(_runResult.RunResult.Spectrum) { Title = "Spectrum" };
                seriesMs.VisualizationType = new LinePlotVisualization
                    {
                        Thickness = _spectrumThickness,
                        Color = new SolidColorBrush(_spectrumColor)
                    };

                seriesMs.PeakSelectionChanged += SpectrumPeakSelectionChanged;
                spectrum.GraphControl.Series.Add(seriesMs);

                if (peakList != null)
                {
                    // Each MS peak is labelled with its m/z to four decimals and carries the
                    // MSPeak itself as data. SpectrumPeakSelectionChanged reads that data back.
                    foreach (var peak in peakList)
                    {
                        var peakLabel = new CustomPeakLabel(peak.MZ, peak.Intensity, peak.MZ.ToString("0.0000"), peak)
                        {
                            IsHighlighted = false
                        };

                        // Labels are highlighted when the peak belongs to the observed isotopic
                        // profile, matched by m/z and intensity within 1e-8 via
                        // MSPeakEqualityComparer.
                        if (_runResult.RunResult.ObservedIsotopicProfile != null && _runResult.RunResult.ObservedIsotopicProfile.Peaks.Contains(peak, new MSPeakEqualityComparer()))
                        {
                            peakLabel.IsHighlighted = true;
                        }

                        seriesMs.PeakList.Add(peakLabel);
                    }
                }

    #region Draw theoretical values

                // Predicted m/z values of the deuterated species, derived from the peptide, the
                // terminal amide exchangeability and the run's labeling percent. They are used
                // both to choose the intensity scale and to place the range rectangles.
                IList<double> massRangeList =
                    DeuteriumCalculationUtility.GetPredictedDeuteratedMasses(
                        RunResult.RunResult.Peptide, 
                        RunResult.RunResult.IsTerminalAmideExchangable,
                        RunResult.RunResult.Run.Labeling.LabelingPercent,
                        1.0d);

                // Falls back to 0.1 Th when the result carries no tolerance.
                var massTolerance = _result.MassTolerance;
                if (massTolerance == null)
                {
                    massTolerance = new MassTolerance { Value = 0.1, Option = MassToleranceOption.Th };
                }

                #region Find appropriate maximum intensity

                // Find the peak with approximately the same m/z as our expected theoretical peaks. 
                // Use that peak's intensity as the max - this make the NON-deuterated, observed peaks
                // already visible before offset is set
                if (((IXYData) _runResult.RunResult.Spectrum).YValues.Any())
                {
                    // Every spectrum point within twice the tolerance delta of any predicted mass
                    // competes for the maximum. For example, if GetDeltaMZ returns 0.1 at that
                    // m/z, points within 0.2 of a predicted mass count.
                    maxIntensity = 0;

                    for (int i = 0; i < _runResult.RunResult.Spectrum.Count; i++)
                    {
                        double mz = _runResult.RunResult.Spectrum.XValues[i];
                        double errorDelta = massTolerance.GetDeltaMZ(mz) * 2;

                        if (massRangeList.Any(mass => Math.Abs(mz - mass) <= errorDelta))
                        {
                            var intensity = _runResult.RunResult.Spectrum.YValues[i];
                            if (intensity > maxIntensity)
                            {
                                maxIntensity = intensity;
                            }
                        }
                    }

                    // take sample's maximumintensity
                    if (maxIntensity == 0)
                    {
                        // Falls back to the tallest point of the whole spectrum when nothing lies
                        // near a predicted mass.
                        maxIntensity = _runResult.RunResult.Spectrum.YValues.Max();
                    }
                }

                // minDaltonsIndex remembers which isotope of the observed profile is tallest. It
                // stays -1 when there is no observed profile or no isotope has positive intensity,
                // and the fitted overlay later uses it to align heights.
                double maxIntensityObservedIsotope = 0;
                int minDaltonsIndex = -1;
                if (_runResult.RunResult.ObservedIsotopicProfile != null && _runResult.RunResult.ObservedIsotopicProfile.Any())
                {
                    // Find observed profile peak
                    for (int i = 0; i < _runResult.RunResult.ObservedIsotopicProfile.Count; i++)
                    {
                        var obsPeak = _runResult.RunResult.ObservedIsotopicProfile[i];
                        if (obsPeak.Intensity > maxIntensityObservedIsotope)
                        {
                            maxIntensityObservedIsotope = obsPeak.Intensity;
                            minDaltonsIndex = i;
                        }
                    }
                }
                else
                {
                    // Without an observed profile, the theoretical overlay is scaled to the
                    // spectrum-derived maximum instead.
                    maxIntensityObservedIsotope = maxIntensity;
                }

                // Makes the Y scale cover the tallest observed isotope. For example, a spectrum
                // maximum of 800 near predicted masses and an observed isotope of 950 give 950.
                if (maxIntensityObservedIsotope > maxIntensity)
                {
                    maxIntensity = maxIntensityObservedIsotope;
                }

                #endregion

                // The highest m/z in the spectrum bounds the range rectangles and the fitted
                // points. It stays 0 for a spectrum with no X values, which suppresses both.
                double mzMax = 0;
                if (_runResult.RunResult.Spectrum.XValues.Count > 0)
                {
                    mzMax = _runResult.RunResult.Spectrum.XValues.Max();
                }

                seriesMs.Annotations.Clear();
                if (_runResult.ShowDeuteratedRanges)
                {
                    // Show max possible range. Might contain fragmentation peaks but we don't know until fragmentation is taken into account
                    foreach (var t in massRangeList)
                    {
                        // Rectangles are drawn only for positive masses up to mzMax. Each
                        // rectangle is one tolerance delta wide, centred on the mass: a delta of
                        // 0.1 at 500 spans 499.95 to 500.05, and it reaches up to the current
                        // visible Y end.
                        if (t > 0 && t <= mzMax)
                        {
                            double delta = massTolerance.GetDeltaMZ(t) / 2;
                            var annotation = new RectangleAnnotation(
                                Color.FromArgb(0, 0, 0, 0),
                                Color.FromArgb(50, 150, 150, 150),
                                new Thickness(0.5),
                                t - delta,
                                0,
                                t + delta,
                                spectrum.GraphControl.Series.VisibleYRange.End);

                            seriesMs.Annotations.Add(annotation);
                        }
                    }
                }

                if (_runResult.ShowTheoreticalValues)
                {
                    var predictedColor = Color.FromArgb(200, 255, 50, 50);

                    // The undeuterated theoretical profile, cut off past its maximum at 1%
                    // intensity, is normalised so its tallest peak is 1.0.
                    var noDeuteration = DeuteriumCalculationUtility.NormalizeMax(
                        _runResult.RunResult.Peptide.TheoreticalIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(1.0).ToList(),
                        1.0d);

                    double maxPeakIntensity = noDeuteration.Max(peak => peak.Intensity);
                    var maxNoDeuteration = noDeuteration.FirstOrDefault(peak => Math.Abs(peak.Intensity - maxPeakIntensity) < 0.00000001);

                    // The correction scales the tallest theoretical peak to the tallest observed
                    // isotope; with a normalised maximum of 1.0 and an observed maximum of 950,
                    // points are multiplied by 950.
                    double intensityCorrection = maxIntensityObservedIsotope / (maxNoDeuteration?.Intensity ?? 1.0);

                    IXYData distributionData = new XYData(noDeuteration.Select(peak => new XYPoint(peak.MZ, peak.Intensity * intensityCorrection)).ToList());
                    var dataSeries = new XYDataSeries(distributionData) { Title = "Theoretical Values" };
                    // The same points are drawn twice: as circles and as a thin connecting line.
                    dataSeries.VisualizationType = new ScatterPlotVisualization { PointShape = PointShape.Circle, PointSize = 10, Color = new SolidColorBrush(predictedColor)};

                    spectrum.GraphControl.Series.Add(dataSeries);

                    var seriesLine = new XYDataSeries(distributionData) { Title = "Theoretical Values Line" };
                    seriesLine.VisualizationType = new LinePlotVisualization { Thickness = 0.5, Color = new SolidColorBrush(predictedColor) };

                    spectrum.GraphControl.Series.Add(seriesLine);
                }

                #endregion

                #region Fittted deuteration profile

                // Plot the fitted deuteration profile - if there is one
                if (_runResult.ShowFittedDeuteration && _runResult.RunResult.FittedDeuteratedIsotopicProfile != null
                    && _runResult.RunResult.FittedDeuteratedIsotopicProfile.Any())
                {
                    var predictedColor = Color.FromArgb(200, 000, 000, 0);

                    var normalizedProfile = DeuteriumCalculationUtility.NormalizeMax(_runResult.RunResult.FittedDeuteratedIsotopicProfile.Peaks.ToList(), 1.0d);
                    double maxPeakIntensity = normalizedProfile.Max(peak => peak.Intensity);
                    var maxPeak = normalizedProfile.FirstOrDefault(peak => Math.Abs(peak.Intensity - maxPeakIntensity) < 0.00000001);
                    // When an observed profile exists, scaling is anchored to the fitted peak at
                    // the same index as the tallest observed isotope. For example, if observed
                    // index 3 is tallest and fitted peak 3 is 0.8 after normalising, the
                    // correction is observed/0.8, so fitted peak 3 is drawn at the observed
                    // height.
                    if (minDaltonsIndex >= 0)
                    {
                        maxPeak = normalizedProfile[minDaltonsIndex];
                    }
                    double intensityCorrection = maxIntensityObservedIsotope / (maxPeak?.Intensity ?? 1.0);

                    // Fitted points at or beyond the spectrum's highest m/z are dropped.
                    var distribution = normalizedProfile
                        .Where(peak => peak.MZ < mzMax)
                        .Select(peak => new XYPoint(peak.MZ, peak.Intensity * intensityCorrection))
                        .ToList();

                    IXYData distributionData = new XYData(distribution);
                    var dataSeries = new XYDataSeries(distributionData) { Title = "Fitted Values" };
                    dataSeries.VisualizationType = new ScatterPlotVisualization { PointShape = PointShape.Cross, PointSize = 10, Color = new SolidColorBrush(predictedColor) };

                    spectrum.GraphControl.Series.Add(dataSeries);

                    var seriesLine = new XYDataSeries(distributionData) { Title = "Fitted Values Line" };
                    seriesLine.VisualizationType = new LinePlotVisualization { Thickness = 0.5, Color = new SolidColorBrush(predictedColor) };

                    spectrum.GraphControl.Series.Add(seriesLine);
                }

                #endregion

                // Window boundary markers are rebuilt on every render. Triangles mark bin
                // minimums, squares mark maximums, red means selected and gray means not selected;
                // clicking a marker toggles that bin.
                spectrum.GraphControl.XAxis.Annotations.Clear();
                if (RunResult.RunResult.SelectedFragmentationBins?.Any() == true &&
                    RunResult.RunResult.Spectrum.Count > 0)
                {
                    // Selected bins get markers whether or not their boundaries fall inside the
                    // spectrum.
                    foreach (var bin in RunResult.RunResult.SelectedFragmentationBins)
                    {
                        var lowerAnnotation = new DotAnnotation(Colors.Red, PointShape.Triangle, 10, bin.Minimum);
                        lowerAnnotation.AnnotationClick += OnSwathWindowMinAnnotationClicked;
                        spectrum.GraphControl.XAxis.Annotations.Add(lowerAnnotation);

                        var upperAnnotation = new DotAnnotation(Colors.Red, PointShape.Square, 10, bin.Maximum);
                        upperAnnotation.AnnotationClick += OnSwathWindowMaxAnnotationClicked;
                        spectrum.GraphControl.XAxis.Annotations.Add(upperAnnotation);
                    }

                    // Unselected bins only get markers for boundaries that lie between the first
                    // and last m/z of the spectrum.
                    var visibleRange = new Range(RunResult.RunResult.Spectrum.XValues.First(), RunResult.RunResult.Spectrum.XValues.Last());
                    foreach (var bin in RunResult.RunResult.Run.FragmentationBins.Where(r => !RunResult.RunResult.SelectedFragmentationBins.Contains(r)))
                    {
                        if (visibleRange.ContainsValue(bin.Minimum))
                        {
                            var lowerAnnotation = new DotAnnotation(Colors.Gray, PointShape.Triangle, 10, bin.Minimum);
                            lowerAnnotation.AnnotationClick += OnSwathWindowMinAnnotationClicked;
                            spectrum.GraphControl.XAxis.Annotations.Add(lowerAnnotation);
                        }
                        if (visibleRange.ContainsValue(bin.Maximum))
                        {
                            var upperAnnotation = new DotAnnotation(Colors.Gray, PointShape.Square, 10, bin.Maximum);
                            upperAnnotation.AnnotationClick += OnSwathWindowMaxAnnotationClicked;
                            spectrum.GraphControl.XAxis.Annotations.Add(upperAnnotation);
                        }
                    }
                }

                // Sets 10% headroom above the tallest observed isotope, or above maxIntensity when
                // there is no observed profile. This end is what the restore branch below applies.
                oldVisibleYRange.End = maxIntensityObservedIsotope * 1.1;
            }
            else
            {
                spectrum.GraphControl.Title = "No MS data";
            }

            // A newly attached result, or a Y end of 1.1 or less, resets Y to 0 through 1.1 ×
            // maxIntensity and leaves X as the series set it; for example, maxIntensity 950 gives
            // 0 to 1045.
            if (_runResultHasChanged || oldVisibleYRange.End <= 1.100)
            {
                spectrum.GraphControl.Series.VisibleYRange = new DataRange(0, maxIntensity * 1.1);
            }
            else
            {
                // A start of double.MaxValue or an end of double.MinValue means no X range existed
                // yet, so the full m/z span of the spectrum is used.
                if (oldVisibleRange.Start == double.MaxValue ||
                    oldVisibleRange.End == double.MinValue)
                {
                    if (_runResult.RunResult.Spectrum != null &&  _runResult.RunResult.Spectrum.Count > 0)
                    {
                        oldVisibleRange = new DataRange(_runResult.RunResult.Spectrum.XValues.First(), _runResult.RunResult.Spectrum.XValues.Last());
                    }
                }

                spectrum.GraphControl.Series.VisibleXRange = oldVisibleRange;
                // X keeps the user's zoom while Y follows the value set above, so the height
                // tracks the observed isotopes on each redraw.
                spectrum.GraphControl.Series.VisibleYRange = oldVisibleYRange;
            }
        }

        /// <summary>
        /// Graph for deconvoluted data
        /// </summary>
        private void DrawDeconvolutedSpectrum()
        {
            // Like the fragment XIC graph, this graph does not restore a previous zoom.
            deconvolutedSpectrum.GraphControl.Series.Clear();
            if (_runResult == null ||
                _runResult.RunResult == null)
            {
                deconvolutedSpectrum.GraphControl.Title = "No result selected";
                return;
            }
            if (_runResult.RunResult.DeconvolutionSpectrum == null ||
                _runResult.RunResult.DeconvolutionSpectrum.Count == 0)
            {
                deconvolutedSpectrum.GraphControl.Title = "No deconvoluted data";
                return;
            }

            deconvolutedSpectrum.GraphControl.Title = "Deconvoluted Deuterated Spectrum";

            var points = new List<XYPoint>();

            // Each point keeps its intensity but moves to a deuteron-count X via
            // GetDeuteronsFromMz.
            for (var i = 0; i < _runResult.RunResult.DeconvolutionSpectrum.Count; i++)
            {
                var mz = _runResult.RunResult.DeconvolutionSpectrum.XValues[i];
                var intensity = _runResult.RunResult.DeconvolutionSpectrum.YValues[i];

                points.Add(new XYPoint(GetDeuteronsFromMz(mz, _runResult), intensity));
            }

            var seriesMs = new XYDataSeries(new XYData(points))
            {
                Title = deconvolutedSpectrum.GraphControl.Title,
                VisualizationType =
                    new LinePlotVisualization
                    {
                        Thickness = _spectrumThickness,
                        Color = new SolidColorBrush(_deconvolutedSpectrumColor)
                    }
            };
            seriesMs.PeakSelectionChanged += DeconvolutionPeakSelectionChanged;

            deconvolutedSpectrum.GraphControl.Series.Add(seriesMs);
            seriesMs.Annotations.Clear();

            if (_runResult.RunResult.DeconvolutionPeaks != null)
            {
                foreach (var peak in _runResult.RunResult.DeconvolutionPeaks)
                {
                    var xCoord = GetDeuteronsFromMz(peak.MZ, _runResult);
                    // Labels show the deuteron position rounded to a whole number but carry the
                    // original MSPeak, whose m/z DeconvolutionPeakSelectionChanged uses.
                    var deconvolutionLabel = new CustomPeakLabel(xCoord, peak.Intensity, xCoord.ToString("F0"), peak)
                    {
                        IsHighlighted = false
                    };
                    if (_runResult.RunResult.DeconvolutionIsotopicProfile != null && _runResult.RunResult.DeconvolutionIsotopicProfile.Peaks.Contains(peak, new MSPeakEqualityComparer()))
                    {
                        deconvolutionLabel.IsHighlighted = true;
                    }
                    seriesMs.PeakList.Add(deconvolutionLabel);
                }
            }

            // Height for the fitted overlay: the tallest isotope of the deconvolution profile,
            // else the tallest spectrum point, else 1.0.
            double maxIntensityObservedIsotope = 1.0;

            if (_runResult.RunResult.DeconvolutionIsotopicProfile != null &&
                _runResult.RunResult.DeconvolutionIsotopicProfile.Count > 0)
            {
                maxIntensityObservedIsotope = _runResult.RunResult.DeconvolutionIsotopicProfile.Peaks.Max(item => item.Intensity);
            }
            else if (_runResult.RunResult.DeconvolutionSpectrum?.YValues != null)
            {
                maxIntensityObservedIsotope = _runResult.RunResult.DeconvolutionSpectrum.YValues.Max();
            }

            // Plot the fitted deuteration profile - if there is one
            if (_runResult.ShowFittedDeuteration && _runResult.RunResult.DeconvolutionFittedIsotopicProfile != null
                && _runResult.RunResult.DeconvolutionFittedIsotopicProfile.Any())
            {
                var predictedColor = Color.FromArgb(200, 000, 000, 0);

                // Normalize the profile
                var profileToDisplay = DeuteriumCalculationUtility.NormalizeMax(_runResult.RunResult.DeconvolutionFittedIsotopicProfile.Peaks.ToList(), 1.0d);

                var distribution = new List<XYPoint>();

                foreach (MSPeak peak in profileToDisplay)
                {
                    // After normalising, the tallest fitted point is drawn exactly at
                    // maxIntensityObservedIsotope.
                    distribution.Add(new XYPoint(GetDeuteronsFromMz(peak.MZ, _runResult), peak.Intensity * maxIntensityObservedIsotope));
                }

                IXYData distributionData = new XYData(distribution);
				var dataSeries = new XYDataSeries(distributionData) { Title = "Fitted Values" };
                dataSeries.VisualizationType = new ScatterPlotVisualization { PointShape = PointShape.Cross, PointSize = 10, Color = new SolidColorBrush(predictedColor) };

                deconvolutedSpectrum.GraphControl.Series.Add(dataSeries);

                var seriesLine = new XYDataSeries(distributionData) { Title = "Fitted Values Line" };
                seriesLine.VisualizationType = new LinePlotVisualization { Thickness = 0.5, Color = new SolidColorBrush(predictedColor) };

                deconvolutedSpectrum.GraphControl.Series.Add(seriesLine);
            }
			
			// Add a single invisible point that always fits the boundaries,
            // so the whole spectrum is shown by default
			if (_runResult.RunResult.DeconvolutionSpectrum != null &&
                _runResult.RunResult.DeconvolutionSpectrum.Count > 0)
			{
				// Drawn with zero thickness and a transparent colour, so the point only extends
				// the data extent to the first deuteron position and to a height of at least 1.2.
				deconvolutedSpectrum.GraphControl.Series.Add(new XYDataSeries(new XYData(
					new List<XYPoint>
					{
						new XYPoint(
							GetDeuteronsFromMz(_runResult.RunResult.DeconvolutionSpectrum.XValues.First(), _runResult),      // MinX
							1.200)       // MaxY
					}))
					{
						VisualizationType = new LinePlotVisualization { Thickness = 0, Color = new SolidColorBrush(Colors.Transparent) }
					});
			}
        }

        /// <summary>
        /// Converts m/z to deuterons as charge × (m/z − monoisotopic mass), using the view model's
        /// Charge and MonoIsotopicMass. For example, charge 2, mass 500.0 and m/z 502.5 give 5.0.
        /// </summary>
        private double GetDeuteronsFromMz(double mz, RunResultViewModel viewModel)
        {
            return viewModel.Charge * (mz - viewModel.MonoIsotopicMass);
        }

        #endregion

        #region Events Handling

        /// <summary>
        /// Select a new retention time range based off the selected peak in the XIC
        /// </summary>
        private void XICPeakSelectionChanged(object sender, EventArgs e)
        {
            // The sender is the XIC series that DrawXIC subscribed.
            var ms = (SeriesBase)sender;
            if (ms.SelectedLabel == null)
            {
                return;
            }

            // Keeps the current window width and re-centres it on the clicked peak. For example, a
            // window of 10–12 and a peak at 15.3 become 14.3–16.3.
            var range = Math.Abs(_runResult.StopRt - _runResult.StartRt) / 2;
            // Get retention time from peak and expand to / 2 left and right
            _runResult.StartRt = ms.SelectedLabel.X - range;
            _runResult.StopRt = ms.SelectedLabel.X + range;
            // Ask for reprocessing at current settings
            _runResult.RunResult.RequiresMSExtraction = true;
            _runResult.RunResult.RequiresReCalculations = true;
            _runResult.RunResult.RequiresFragmentReCalculations = true;
            // Reprocessing is requested before the display update that redraws the graphs.
            _runResult.RaiseReprocessingEvent();
            _runResult.RaiseUpdateDisplayEvent();
        }

        private void SpectrumPeakSelectionChanged(object sender, EventArgs e)
        {
            // Peak edits apply to the observed profile, so there is nothing to change without one.
            if (_runResult?.RunResult?.ObservedIsotopicProfile == null)
            {
                return;
            }

            var seriesBase = (SeriesBase)sender;

            if (seriesBase.SelectedLabel == null)
            {
                return;
            }

            // DrawMSGraph stored the MSPeak as the label's data; labels from any other source are
            // ignored.
            MSPeak item = (seriesBase.SelectedLabel as CustomPeakLabel)?.Data as MSPeak;
            if (item == null)
            {
                return;
            }

            // Isotope index = round((peak m/z − peptide monoisotopic mass) × peptide charge). For
            // example, mass 500.0, charge 2 and m/z 501.02 give round(2.04) = 2.
            int index = (int)Math.Round((item.MZ - _runResult.RunResult.Peptide.MonoIsotopicMass) * 
                _runResult.RunResult.Peptide.Charge);
            // Out of range?? Something is wrong
            if(index < 0)
            {
                return;
            }
            IsotopicProfileOperation op;

            // Clicking the peak already at that index removes it. Otherwise the clicked peak
            // replaces the one at that index if that one has positive intensity, or is inserted
            // there if it does not.
            if (_runResult.RunResult.ObservedIsotopicProfile.HasIsotope(index) &&
                item.EqualsPeak(_runResult.RunResult.ObservedIsotopicProfile[index]))
            {
                // Remove index
                op = new IsotopicProfileOperation
                    {Type = IsotopicProfileOperationType.Remove, PeakIndex = index};
            }
            // Replace because there is a non-0 intensity
            else if (_runResult.RunResult.ObservedIsotopicProfile[index].Intensity > 0)
            {
                // Replace index
                op = new IsotopicProfileOperation
                    {Type = IsotopicProfileOperationType.Replace, PeakIndex = index, NewPeak = item};
            }
            // Insert
            else
            {
                // Insert index
                op = new IsotopicProfileOperation
                    {Type = IsotopicProfileOperationType.Insert, PeakIndex = index, NewPeak = item};
            }

            // The edit is handed to reprocessing as an operation. Only recalculation is requested;
            // the spectrum is not re-extracted.
            _runResult.RunResult.IsotopicProfileOperation = op;
            _runResult.RunResult.RequiresReCalculations = true;
            _runResult.RaiseReprocessingEvent();
            _runResult.RaiseUpdateDisplayEvent();
        }

        private void XicSelectionRangeChanged(object sender, EventArgs e)
        {
            // Zero-width selections are ignored. Min and Max keep Start below Stop when the range
            // is dragged right to left.
            if (xic.GraphControl.Series.SelectedDataRange != null &&
                Math.Abs(xic.GraphControl.Series.SelectedDataRange.End - xic.GraphControl.Series.SelectedDataRange.Start) > 0)
            {
                _runResult.StartRt = Math.Min(xic.GraphControl.Series.SelectedDataRange.Start, 
                    xic.GraphControl.Series.SelectedDataRange.End);
                _runResult.StopRt = Math.Max(xic.GraphControl.Series.SelectedDataRange.Start, 
                    xic.GraphControl.Series.SelectedDataRange.End);
                // Ask for reprocessing at current settings
                _runResult.RunResult.RequiresMSExtraction = true;
                _runResult.RunResult.RequiresReCalculations = true;
                _runResult.RunResult.RequiresFragmentReCalculations = true;

               // Same reprocessing sequence as picking an XIC peak: re-extract, recalculate, then
               // redraw.
               _runResult.RaiseReprocessingEvent();
               _runResult.RaiseUpdateDisplayEvent();
            }
        }

        private void DeconvolutionPeakSelectionChanged(object sender, EventArgs e)
        {
            // Peak edits apply to the deconvolution profile, so there is nothing to change without
            // one.
            if (_runResult?.RunResult?.DeconvolutionIsotopicProfile == null)
            {
                return;
            }

            var seriesBase = (SeriesBase)sender;
            if(seriesBase.SelectedLabel == null)
            {
                return;
            }

            // Get index of MSPeak
            MSPeak item = (seriesBase.SelectedLabel as CustomPeakLabel)?.Data as MSPeak;
            if (item == null)
            {
                return;
            }
         
            // The index uses the label's original m/z, not its deuteron X value, with the same
            // formula as the spectrum handler.
            int index = (int)Math.Round((item.MZ - _runResult.RunResult.Peptide.MonoIsotopicMass) *
                _runResult.RunResult.Peptide.Charge);
            // Out of range?? Something is wrong
            if (index < 0)
            {
                return;
            }
            IsotopicProfileOperation op;

            if (_runResult.RunResult.DeconvolutionIsotopicProfile.HasIsotope(index) &&
                item.EqualsPeak(_runResult.RunResult.DeconvolutionIsotopicProfile[index]))
            {
                // Remove index
                op = new IsotopicProfileOperation
                { Type = IsotopicProfileOperationType.Remove, PeakIndex = index };
            }
            // Replace because there is a non-0 intensity
            else if (_runResult.RunResult.DeconvolutionIsotopicProfile[index].Intensity > 0)
            {
                // Replace index
                op = new IsotopicProfileOperation
                { Type = IsotopicProfileOperationType.Replace, PeakIndex = index, NewPeak = item };
            }
            // Insert
            else
            {
                // Insert index
                op = new IsotopicProfileOperation
                { Type = IsotopicProfileOperationType.Insert, PeakIndex = index, NewPeak = item };
            }

            // SkipDeconvolution is set so the recalculation keeps the current deconvolution while
            // applying the edited profile.
            _runResult.RunResult.DeconvolutionIsotopicProfileOperation = op;
            _runResult.RunResult.SkipDeconvolution = true;
            _runResult.RunResult.RequiresReCalculations = true;
            _runResult.RaiseReprocessingEvent();
            _runResult.RaiseUpdateDisplayEvent();
        }

        /// <summary>
        /// Returns "+" for positive charges and an empty string otherwise. A negative charge prints
        /// its own minus sign when formatted.
        /// </summary>
        private static string ChargeSign(int p)
        {
            if (p <= 0)
            {
                return string.Empty;
            }

            return "+";
        }

        #endregion       
        //Small class that implements IEqualityComparer to compare MSPeaks. It is used to determine if an MSPeak
        //is part of the ObservedIsotopicProfile so that the ObservedIsotopicProfile can be highlighted on the spectrum.
        private class MSPeakEqualityComparer : IEqualityComparer<MSPeak>
        {
            public bool Equals(MSPeak x, MSPeak y)
            {
                // Two peaks are equal only when both are non-null and agree within 1e-8 in both
                // m/z and intensity; two nulls are not equal.
                return x != null && y != null && Math.Abs(x.MZ - y.MZ) < 0.00000001 && Math.Abs(x.Intensity - y.Intensity) < 0.00000001;
            }

            public int GetHashCode(MSPeak obj)
            {
                // Equality uses a tolerance, so all peaks share one hash code
                return 0;
            }
        }

        /// <summary>
        /// Works only when the menu item's parent context menu was opened on a GraphControl. The
        /// export dialog opens non-modally with Show.
        /// </summary>
        private void OnExportImage(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem?.Parent as ContextMenu;
            if (contextMenu?.PlacementTarget is GraphControl graphControl)
            {
                var viewModel = new SelvaTor.UI.Controls.GraphControl.ExportDialogViewModel(graphControl);
                var dialog = new SelvaTor.UI.Controls.GraphControl.ExportDialog(viewModel);
                dialog.Show();
            }
        }

        private void OnApplyClicked(object sender, RoutedEventArgs e)
        {
            // Recalculates with the settings edited in the deconvolution panel, without
            // re-extracting the spectrum.
            _runResult.RunResult.RequiresReCalculations = true;
            _runResult.RaiseReprocessingEvent();
            _runResult.RaiseUpdateDisplayEvent();
        }

        private void OnCollapseDeconvolutionProperties(object sender, RoutedEventArgs e)
        {
            // Toggles the deconvolution settings panel between visible and collapsed.
            deconvControl.Visibility = (deconvControl.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnSwathWindowMinAnnotationClicked(object sender, EventArgs e)
        {
            var annotation = (DotAnnotation)sender;
            // The marker's data point is the bin minimum. The selected bin and the run bin are
            // found by exact equality with it, and selectedWindow is null when that bin is not
            // selected.
            var min = annotation.DataPoint;

            var selectedWindow = _runResult.RunResult.SelectedFragmentationBins.FirstOrDefault(b => b.Minimum == min);
            var removeCandidate = _runResult.RunResult.Run.FragmentationBins.FirstOrDefault(b => b.Minimum == min);
            AddOrRemoveWindows(removeCandidate, selectedWindow);
        }
        private void OnSwathWindowMaxAnnotationClicked(object sender, EventArgs e)
        {
            var annotation = (DotAnnotation)sender;
            // Same lookup as the minimum handler, matched on bin maximum.
            var max = annotation.DataPoint;

            var selectedWindow = _runResult.RunResult.SelectedFragmentationBins.FirstOrDefault(b => b.Maximum == max);
            var removeCandidate = _runResult.RunResult.Run.FragmentationBins.FirstOrDefault(b => b.Maximum == max);
            AddOrRemoveWindows(removeCandidate, selectedWindow);
        }

        /// <summary>
        /// A bin that is not selected is added, unless it is already in the list. A selected bin is
        /// removed unless it is the only one left, so at least one bin always stays selected.
        /// Either change forces re-extraction and recalculation.
        /// </summary>
        private void AddOrRemoveWindows(Range toAdd, Range toRemove)
        {
            // Thrown when no bin of the run matches the clicked boundary exactly.
            if (toAdd == null)
            {
                throw new Exception($"Bin '{toAdd}' not found. Possible rounding error with bin boundaries.");
            }

            if (toRemove == null)
            {
                if (_runResult.RunResult.SelectedFragmentationBins.Contains(toAdd))
                {
                    return;
                }
                _runResult.RunResult.SelectedFragmentationBins.Add(toAdd);
            }
            else
            {
                if (_runResult.RunResult.SelectedFragmentationBins.Count <= 1)
                {
                    return;
                }
                _runResult.RunResult.SelectedFragmentationBins.Remove(toRemove);
            }

            _runResult.RunResult.RequiresMSExtraction = true;
            _runResult.RunResult.RequiresReCalculations = true;
            _runResult.RunResult.RequiresFragmentReCalculations = true;
            // The changed window set alters the spectrum, so the next render resets the spectrum Y
            // range instead of keeping the old zoom.
            _runResultHasChanged = true;

            _runResult.RaiseReprocessingEvent();
            _runResult.RaiseUpdateDisplayEvent();
        }
    }
}
