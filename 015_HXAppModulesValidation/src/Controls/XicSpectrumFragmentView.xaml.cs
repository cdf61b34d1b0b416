/*
 * Shows one selected peptide run result as two graphs: its MS2 fragment spectrum with labelled
 * fragment peaks, and a plot of fragment deuteration against the relative number of labile
 * hydrogens, with the peptide's model and regression lines. The Result and RunResult dependency
 * properties feed private copies that the drawing methods read. Changes to either property, the
 * filter checkbox and the view model's UpdateDisplayEvent only call InvalidateVisual, and OnRender
 * then clears and rebuilds both graphs. Peak-label handlers switch a fragment's use in the
 * calculation on or off, or remove it, then flag run results for recalculation and raise the view
 * model's reprocessing and display events.
 */
namespace HXApp.Modules.Validation.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using HXApp.Core.Domain;
    using MassSpecGraph.Series.Visualization;

    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.UI.Controls;
    using SelvaTor.UI.Controls.GraphControl;

    using ObriRia.Core.Domain;

    /// <summary>
    /// Interaction logic for XicSpectrumFragmentView.xaml
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public partial class XicSpectrumFragmentView
    {
        /// <summary>
        /// Source of the PeptideRunResultMap and FragmentRunResultMap, both looked up by the
        /// selected peptide's Id; changes pass through ResultChanged into _result.
        /// </summary>
        public static readonly DependencyProperty ResultProperty =
            DependencyProperty.Register(
                "Result",
                typeof(Result),
                typeof(XicSpectrumFragmentView),
                new UIPropertyMetadata(ResultChanged));

        /// <summary>
        /// The selected run's view model; RunResultChanged moves the UpdateDisplayEvent
        /// subscription from the old value to the new one and caches it in _runResult.
        /// </summary>
        public static readonly DependencyProperty RunResultProperty =
            DependencyProperty.Register(
                "RunResult",
                typeof(RunResultViewModel),
                typeof(XicSpectrumFragmentView),
                new UIPropertyMetadata(RunResultChanged));

        /// <summary>
        /// Used for the peptide point, the model line and the "Pep" label.
        /// </summary>
        private readonly Color _peptideColor = Colors.RoyalBlue;
        private readonly Color _peptideLabelColor = Colors.DarkBlue;

        /// <summary>
        /// Black draws the spectrum line; red marks fragments used in the calculation and also
        /// draws the regression line.
        /// </summary>
        private readonly Color _fragmentSpectrumColor = Colors.Black;
        private readonly Color _fragmentLabelColor = Colors.Red;

        /// <summary>
        /// Colours for fragments not used in the calculation: black when
        /// IsValidButNotUsedInCalculation is set, gray otherwise; GetFragmentColor and the three
        /// scatter series share this split.
        /// </summary>
        private readonly Color _disabledUsefulColor = Colors.Black;
        private readonly Color _disabledColor = Colors.Gray;

        private readonly double _spectrumThickness = 0.5;
        private readonly double _deuterationPlotLineThickness = 0.5;
        private readonly double _deuterationPlotPointsSize = 8;

        /// <summary>
        /// Cached property values read by the drawing methods and the label handlers.
        /// </summary>
        private Result _result;
        private RunResultViewModel _runResult;
        /// <summary>
        /// Starts true, so the spectrum is first shown cut down to the windows around the
        /// fragments; OnFilterFragmentData toggles it.
        /// </summary>
        private bool _filterDataByFragmentRanges = true;

        /// <summary>
        /// Axis titles are set once after the XAML parts exist; graph titles are set on each
        /// redraw.
        /// </summary>
        public XicSpectrumFragmentView()
        {
            this.InitializeComponent();

            this.deuterationPlot.GraphControl.XAxis.Title = "Relative Number of Labile Hydrogens";
            this.deuterationPlot.GraphControl.YAxis.Title = "% Corrected Deuteration";

            this.fragmentSpectrum.GraphControl.XAxis.Title = "m/z";
            this.fragmentSpectrum.GraphControl.YAxis.Title = "Intensity";
        }

        public Result Result
        {
            get
            {
                return (Result)this.GetValue(ResultProperty);
            }

            set
            {
                this.SetValue(ResultProperty, value);
            }
        }

        public RunResultViewModel RunResult
        {
            get
            {
                return (RunResultViewModel)this.GetValue(RunResultProperty);
            }

            set
            {
                this.SetValue(RunResultProperty, value);
            }
        }

        /// <summary>
        /// Caches the new Result in _result for the drawing methods and requests a redraw.
        /// </summary>
        public static void ResultChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var control = dp as XicSpectrumFragmentView;
            if (control != null && args.NewValue != control._runResult)
            {
                control._result = args.NewValue as Result;
                control.InvalidateVisual();
            }
        }

        /// <summary>
        /// Detaches OnUpdateGraphsRequested from the previous view model before replacing it, so
        /// the old view model no longer redraws this control; any exception while detaching is
        /// swallowed. The handler is then attached to the new view model and a redraw is requested;
        /// a null new value attaches nothing and requests no redraw here.
        /// </summary>
        public static void RunResultChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var control = dp as XicSpectrumFragmentView;
            if (control != null && args.NewValue != control._runResult)
            {
                if (control._runResult != null)
                {
                    try
                    {
                        if (control._runResult.UpdateDisplayEvent != null)
                        {
                            RunResultViewModel vm = control._runResult;
                            // A new delegate over the same target and method compares equal to the
                            // one added earlier, so Delegate.Remove drops that earlier
                            // subscription.
                            vm.UpdateDisplayEvent = (EventHandler)Delegate.Remove(vm.UpdateDisplayEvent, new EventHandler(control.OnUpdateGraphsRequested));
                        }
                    }
                    catch
                    {
                    }
                }

                control._runResult = args.NewValue as RunResultViewModel;

                if (control._runResult != null)
                {
                    RunResultViewModel vm = control._runResult;
                    vm.UpdateDisplayEvent = (EventHandler)Delegate.Combine(vm.UpdateDisplayEvent, new EventHandler(control.OnUpdateGraphsRequested));
                    control.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Reached through the view model's UpdateDisplayEvent, including from this control's own
        /// handlers via RaiseUpdateDisplayEvent.
        /// </summary>
        public void OnUpdateGraphsRequested(object sender, EventArgs e)
        {
            this.InvalidateVisual();
        }

        /// <summary>
        /// Every render pass rebuilds both graphs from the current state, so anything that needs a
        /// redraw only has to call InvalidateVisual.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            this.UpdateGraphs();
        }

        private void UpdateGraphs()
        {
            // these have to be done together because they
            // share space in the UI

            this.DrawFragmentSpectrum();
            this.DrawDeuterationPlot();
        }

        /// <summary>
        /// Rebuilds the MS2 graph. It shows the whole cached spectrum when the peptide has no
        /// fragment entries; otherwise it shows the spectrum, filtered or not, with one label per
        /// fragment that has an observed isotopic profile.
        /// </summary>
        private void DrawFragmentSpectrum()
        {
            // Clearing first means every render starts from an empty graph, and the early returns
            // below leave only a title.
            this.fragmentSpectrum.GraphControl.Series.Clear();

            if (this._runResult == null)
            {
                this.fragmentSpectrum.GraphControl.Title = "No result selected";
                return;
            }

            if (this._runResult.RunResult.CachedFragmentSpectrum == null)
            {
                this.fragmentSpectrum.GraphControl.Title = "No MS data";
                return;
            }

            double startRt = this._runResult.RunResult.StartRt;
            double stopRt = this._runResult.RunResult.StopRt;

            string title;
            // A StartRt of 0 together with a StopRt of double.MaxValue is shown as no RT window;
            // otherwise, for example, 12.345 to 13.1 shows as "RT: 12.35 - 13.10".
            if (stopRt == double.MaxValue && startRt == 0)
            {
                title = $"Id: {this._runResult.RunResult.Peptide.Id}, All RTs";
            }
            else
            {
                title = $"Id: {this._runResult.RunResult.Peptide.Id}, RT: {startRt:0.00} - {stopRt:0.00}";
            }

            // The ion mobility range appears only when both bounds are positive.
            if (this._runResult.IonMobilityStart > 0 && this._runResult.IonMobilityStop > 0)
            {
                title += $", IM: {this._runResult.IonMobilityStart:F2} - {this._runResult.IonMobilityStop:F2} ms";
            }

            if (this._runResult.RunResult.SelectedFragmentationBins != null && this._runResult.RunResult.SelectedFragmentationBins.Any())
            {
                title += ", Bins: " + string.Join(", ", this._runResult.RunResult.SelectedFragmentationBins);
            }

            // ChargeSign adds "+" only for positive charges, so charge 2 prints as "+2", while a
            // negative charge keeps its own minus sign.
            title += Environment.NewLine + $"MS2 for {this._runResult.Sequence} ({this._runResult.MonoIsotopicMass}, {ChargeSign(this._runResult.Charge)}{this._runResult.Charge})";

            this.fragmentSpectrum.GraphControl.Title = title;

            // Without fragment entries for this peptide, the title is replaced entirely and the
            // unfiltered spectrum is drawn without labels.
            if (!this._result.FragmentRunResultMap.ContainsKey(this._runResult.RunResult.Peptide.Id))
            {
                this.fragmentSpectrum.GraphControl.Title = "No fragments found, showing whole MS2 spectrum";
                this.fragmentSpectrum.GraphControl.Series.Add(
                    new XYDataSeries(this._runResult.RunResult.CachedFragmentSpectrum) 
                    { 
                        Title = "Spectrum", 
                        VisualizationType = new LinePlotVisualization
                        {   
                            Color = new SolidColorBrush(this._fragmentSpectrumColor), 
                            Thickness = this._spectrumThickness 
                        }
                    });

                return;
            }

            // Only fragments from the same raw file as the selected run are used, matched by
            // Run.FileName.
            List<RunResult> fragmentRunResults = this._result.FragmentRunResultMap[this._runResult.RunResult.Peptide.Id].Where(item => item.Run.FileName == this._runResult.RunResult.Run.FileName).
                ToList();

            IXYData spectrumData;
            if (!this._filterDataByFragmentRanges)
            {
                spectrumData = this._runResult.RunResult.CachedFragmentSpectrum;
            }
            else
            {
                // Each fragment keeps a window from 2 below to 10 above its MonoIsotopicMass, so
                // 500.25 keeps 498.25 to 510.25; FilterXYRange drops points outside every window.
                spectrumData = FilterXYRange(
                    this._runResult.RunResult.CachedFragmentSpectrum,
                    fragmentRunResults.Select(frag => new Range(frag.FragmentIon.MonoIsotopicMass - 2, frag.FragmentIon.MonoIsotopicMass + 10)));
            }

            // The fragment labels below are attached to this series' PeakList, so they sit on
            // whichever spectrum, filtered or full, was chosen.
            XYDataSeries spectrumSeries = new XYDataSeries(spectrumData)
            {
                Title = "Spectrum",
                VisualizationType = new LinePlotVisualization
                {
                    Color = new SolidColorBrush(this._fragmentSpectrumColor),
                    Thickness = this._spectrumThickness
                }
            };

            this.fragmentSpectrum.GraphControl.Series.Add(spectrumSeries);

            foreach (RunResult frag in fragmentRunResults)
            {
                // Fragments without observed isotopic peaks get no label.
                if (frag.ObservedIsotopicProfile != null && frag.ObservedIsotopicProfile.Any())
                {
                    // The tooltip shows the corrected deuteration and p-value, or the rejection
                    // reason when one is set, with any note added on a second line.
                    string toolTipText = string.IsNullOrEmpty(frag.RejectionReason)
                                             ? string.Format("%D: {0:F2}, p: {1:F2}", frag.CorrectedPercentFittedDeuteration, frag.FittedProfilePValue)
                                             : frag.RejectionReason;

                    if (!string.IsNullOrEmpty(frag.Note))
                    {
                        toolTipText = toolTipText + Environment.NewLine + frag.Note;
                    }

                    // The label sits on the first observed isotopic peak; the RunResult passed
                    // last is what the enable, disable and remove handlers read back from
                    // MSPeakLabel.Data.
                    MSPeakLabel deut = new MSPeakLabel(frag.ObservedIsotopicProfile.First().MZ, frag.ObservedIsotopicProfile.First().Intensity, 
                        frag.FragmentIon.GetIdentifierLabel(false, true), $"{frag.FragmentIon.Charge}+", false, GetFragmentColor(frag), frag)
                        {
                            IsHighlighted = true
                        };

                    const int NumMsUnits = 1;
                    // The offset is 0.1 divided by (Charge / 3 + 1); with integer charges the
                    // division truncates, so charges 1 and 2 give 0.1, 3 to 5 give 0.05 and 6 to 8
                    // give about 0.033.
                    double tooltipLeftOffset = (NumMsUnits * 0.1D) / ((frag.FragmentIon.Charge / 3) + 1);

                    // Observed isotopes, cut at 5 percent intensity past the maximum, are compared
                    // with the fitted deuterated profile, or with the theoretical profile when
                    // there is no fitted one; the full cached spectrum is passed, not the filtered
                    // one.
                    deut.ToolTip = GraphTools.GenerateToolTipForZoomedInPeakData(
                        toolTipText,
                        frag.FragmentIon.GetIdentifierLabel(false, true) ?? string.Empty,
                        $"{frag.FragmentIon.Charge}+",
                        this._runResult.RunResult.CachedFragmentSpectrum,
                        frag.ObservedIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5),
                        (frag.FittedDeuteratedIsotopicProfile?.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5)) ?? frag.FragmentIon.TheoreticalIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5),
                        tooltipLeftOffset,
                        this.GetFragmentColor(frag));

                    spectrumSeries.PeakList.Add(deut);
                }
            }
        }

        /// <summary>
        /// Builds the deuteration plot. Each fragment becomes a point at x = its share of the
        /// precursor's exchangeable hydrogens and y = corrected percent deuteration, split into
        /// three coloured series. The peptide appears as a point at x 1, with a model line from the
        /// origin to it and the peptide's regression line.
        /// </summary>
        private void DrawDeuterationPlot()
        {
            // Clearing first means the early returns below leave only a title.
            this.deuterationPlot.GraphControl.Series.Clear();

            if (this._runResult == null)
            {
                this.deuterationPlot.GraphControl.Title = "No result selected";
                return;
            }

            // The r² is read through the RunResult dependency property rather than _runResult.
            this.deuterationPlot.GraphControl.Title = $"Fragment Deuteration Model (r²={this.RunResult.RunResult.RescuedFittedDeuterationRSquared:F2})";
            // The peptide's own run result for the same file supplies the regression end points;
            // if none is found, the plot stays empty.
            RunResult peptideRunResult = this._result.PeptideRunResultMap[this._runResult.RunResult.Peptide.Id].FirstOrDefault(item => item.Run.FileName == this._runResult.RunResult.Run.FileName);
            if (peptideRunResult == null)
            {
                this.deuterationPlot.GraphControl.Title = "No data";
                return;
            }

            if (!this._result.FragmentRunResultMap.ContainsKey(this._runResult.RunResult.Peptide.Id))
            {
                this.deuterationPlot.GraphControl.Title = "No fragment data";
                return;
            }

            List<RunResult> fragments = this._result.FragmentRunResultMap[this._runResult.RunResult.Peptide.Id].
                Where(item => item.Run.FileName == this._runResult.RunResult.Run.FileName).ToList();
            var allPoints = new Dictionary<RunResult, XYPoint>();
            foreach (RunResult frag in fragments)
            {
                if (frag.ObservedIsotopicProfile != null && frag.ObservedIsotopicProfile.Any())
                {
                    // Casting to double keeps the fraction, so 6 of 12 exchangeable hydrogens
                    // gives x 0.5 instead of integer 0. Each fragment is a dictionary key, so a
                    // fragment can be added only once.
                    allPoints.Add(frag, new XYPoint((double)frag.NumExchangableHydrogensScrambling / (double)frag.NumExchangableHydrogensScramblingForPrecursor, GetDeuteration(frag)));
                }
            }

            // The three lists split allPoints into used, not used but valid, and neither; the
            // label loop and GetFragmentColor apply the same tests.
            var pointsCalculated = allPoints.Where(kvp => kvp.Key.IsUsedInCalculation).Select(kvp => kvp.Value).ToList();
            var pointsDisabledUseful = allPoints.Where(kvp => !kvp.Key.IsUsedInCalculation && kvp.Key.IsValidButNotUsedInCalculation).Select(kvp => kvp.Value).ToList();
            var pointsDisabled = allPoints.Where(kvp => !kvp.Key.IsUsedInCalculation && !kvp.Key.IsValidButNotUsedInCalculation).Select(kvp => kvp.Value).ToList();

            var fragmentSeriesCalculated = new XYDataSeries(new SelvaTor.Core.Domain.XYData(pointsCalculated) { Title = "Fragment Deuteration" })
            {
                VisualizationType = new ScatterPlotVisualization
                {
                    PointSize = this._deuterationPlotPointsSize,
                    PointShape = PointShape.Circle,
                    Color = new SolidColorBrush(this._fragmentLabelColor)
                }
            };

            var fragmentSeriesNotCalculatedUseful = new XYDataSeries(new SelvaTor.Core.Domain.XYData(pointsDisabledUseful) { Title = "Disabled Useful Fragment Deuteration" })
            {
                VisualizationType = new ScatterPlotVisualization
                {
                    PointSize = this._deuterationPlotPointsSize,
                    PointShape = PointShape.Circle,
                    Color = new SolidColorBrush(this._disabledUsefulColor)
                }
            };

            var fragmentSeriesNotCalculated = new XYDataSeries(new SelvaTor.Core.Domain.XYData(pointsDisabled) { Title = "Disabled Fragment Deuteration" })
            {
                VisualizationType = new ScatterPlotVisualization
                {
                    PointSize = this._deuterationPlotPointsSize,
                    PointShape = PointShape.Circle,
                    Color = new SolidColorBrush(this._disabledColor)
                }
            };

            // Each label joins the series its point belongs to, carrying the fragment's name,
            // charge and RunResult for the handlers.
            foreach (KeyValuePair<RunResult, XYPoint> kvp in allPoints)
            {
                bool enabled = kvp.Key.IsUsedInCalculation;
                var point = new MSPeakLabel(kvp.Value.X, kvp.Value.Y, kvp.Key.FragmentIon.GetIdentifierLabel(false, true), $"{kvp.Key.FragmentIon.Charge}+", false, GetFragmentColor(kvp.Key), kvp.Key)
                {
                    IsHighlighted = true
                };

                // The tooltip needs the cached spectrum, so labels get none without it.
                if (this._runResult.RunResult.CachedFragmentSpectrum != null)
                {
                    string toolTipText = string.IsNullOrEmpty(kvp.Key.RejectionReason)
                    ? string.Format("%D: {0:F2}, p: {1:F2}", kvp.Key.CorrectedPercentFittedDeuteration, kvp.Key.FittedProfilePValue)
                    : kvp.Key.RejectionReason;

                    if (!string.IsNullOrEmpty(kvp.Key.Note))
                    {
                        toolTipText = toolTipText + Environment.NewLine + kvp.Key.Note;
                    }

                    const int NumMsUnits = 1;
                    double tooltipLeftOffset = (NumMsUnits * 0.1D) / ((kvp.Key.FragmentIon.Charge / 3) + 1);

                    point.ToolTip = GraphTools.GenerateToolTipForZoomedInPeakData(
                        toolTipText,
                        kvp.Key.FragmentIon.GetIdentifierLabel(false, true) ?? string.Empty,
                        $"{kvp.Key.FragmentIon.Charge}+",
                        this._runResult.RunResult.CachedFragmentSpectrum,
                        kvp.Key.ObservedIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5),
                        (kvp.Key.FittedDeuteratedIsotopicProfile?.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5)) ?? kvp.Key.FragmentIon.TheoreticalIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5),
                        tooltipLeftOffset,
                        this.GetFragmentColor(kvp.Key));
                }

                // The branch order matches the three lists above, so a label always lands in the
                // series holding its point.
                if (enabled)
                {
                    fragmentSeriesCalculated.PeakList.Add(point);
                }
                else if (kvp.Key.IsValidButNotUsedInCalculation)
                {
                    fragmentSeriesNotCalculatedUseful.PeakList.Add(point);
                }
                else
                {
                    fragmentSeriesNotCalculated.PeakList.Add(point);
                }
            }

            // The regression line runs from x 0 at the peptide's intercept to x 1 at its rescued
            // fitted deuteration.
            var regressionSeries =
                    new XYDataSeries(
                        new SelvaTor.Core.Domain.XYData(new List<XYPoint>
                            {
                                new XYPoint(0, peptideRunResult.CorrectedPercentRescuedFittedDeuterationIntercept),
                                new XYPoint(1, peptideRunResult.CorrectedPercentRescuedFittedDeuteration)
                            })
                        { Title = "Regression Deuteration" })
                    {
                        VisualizationType = new LinePlotVisualization
                        {
                            Color = new SolidColorBrush(this._fragmentLabelColor),
                            Thickness = this._deuterationPlotLineThickness
                        }
                    };

            // The peptide's own deuteration sits at x 1, where a fragment would hold all of the
            // precursor's exchangeable hydrogens.
            var points = new List<XYPoint>
                             {
                                 new XYPoint(
                                     1,
                                     GetDeuteration(this._runResult.RunResult))
                             };
            var peptideSeries =
                    new XYDataSeries(
                        new SelvaTor.Core.Domain.XYData(points)
                        { Title = "Peptide Deuteration" })
                    {
                        VisualizationType =
                            new ScatterPlotVisualization
                            {
                                PointSize = this._deuterationPlotPointsSize,
                                PointShape = PointShape.Circle,
                                Color = new SolidColorBrush(this._peptideColor)
                            }
                    };

            // Labelled "Pep" with null data, so the fragment handlers ignore it.
            var peptidePeak =
                    new MSPeakLabel(
                        points[0].X,
                        points[0].Y,
                        "Pep",
                        string.Empty,
                        false,
                        this._peptideLabelColor,
                        null)
                    {
                        IsHighlighted = true
                    };
            peptideSeries.PeakList.Add(peptidePeak);

            // The model line runs from the origin to the peptide point, so its y rises in
            // proportion to the relative number of labile hydrogens.
            var modelSeries =
                new XYDataSeries(
                    new SelvaTor.Core.Domain.XYData(new List<XYPoint>
                                      {
                                          new XYPoint(0,0),
                                          new XYPoint(1, GetDeuteration(this._runResult.RunResult))
                                      })
                    { Title = "Model Deuteration" })
                {
                    VisualizationType = new LinePlotVisualization
                    {
                        Color = new SolidColorBrush(this._peptideColor),
                        Thickness = this._deuterationPlotLineThickness
                    }
                };

            // An invisible series with points at x 0 and 1.1 and y 0, so the plotted data spans
            // that range even when no fragment has points.
            var dummy = new XYDataSeries(new SelvaTor.Core.Domain.XYData(new List<XYPoint> { new XYPoint(0, 0), new XYPoint(1.1, 0) }))
            {
                VisualizationType = new LinePlotVisualization
                {
                    Color = new SolidColorBrush(Colors.Transparent),
                    Thickness = 0,
                }
            };

            this.deuterationPlot.GraphControl.Series.Add(dummy);
            this.deuterationPlot.GraphControl.Series.Add(modelSeries);
            this.deuterationPlot.GraphControl.Series.Add(regressionSeries);
            this.deuterationPlot.GraphControl.Series.Add(fragmentSeriesCalculated);
            this.deuterationPlot.GraphControl.Series.Add(fragmentSeriesNotCalculatedUseful);
            this.deuterationPlot.GraphControl.Series.Add(fragmentSeriesNotCalculated);
            this.deuterationPlot.GraphControl.Series.Add(peptideSeries);
        }

        /// <summary>
        /// Returns "+" only for positive values; zero and negative values get no sign from here.
        /// </summary>
        private static string ChargeSign(int p)
        {
            return p <= 0 ? string.Empty : "+";
        }

        /// <summary>
        /// Keeps only points whose x lies in at least one range, padding each kept run with zero
        /// points 0.0001 outside its ends and adding zero points just before the first x and just
        /// after the last. For x 100, 101, 102, 103 with one range holding 101 and 102, the result
        /// is (99.9999,0), (100.9999,0), 101, 102, (103.0001,0), (103.0001,0). Null or empty data
        /// is returned as it is.
        /// </summary>
        private static IXYData FilterXYRange(IXYData data, IEnumerable<Range> ranges)
        {
            if (data == null || data.Count == 0)
            {
                return data;
            }

            List<double> x = new List<double>();
            List<double> y = new List<double>();

            x.Add(data.XValues.First() - 0.0001);
            y.Add(0);

            // True while inside a kept run: the first point inside adds a leading zero and the
            // first point outside adds a closing zero.
            bool avoid = false;
            for (int index = 0; index < data.Count; index++)
            {
                double currentX = data.XValues[index];
                double currentY = data.YValues[index];

                // The ranges sequence is enumerated again for every point, so a lazy Select, like
                // the one DrawFragmentSpectrum passes, reruns its projection each time.
                if (ranges.Any(range => range.ContainsValue(currentX)))
                {
                    if (!avoid)
                    {
                        avoid = true;
                        x.Add(currentX - 0.0001);
                        y.Add(0);
                    }

                    x.Add(currentX);
                    y.Add(currentY);
                }
                else
                {
                    if (avoid)
                    {
                        avoid = false;
                        x.Add(currentX + 0.0001);
                        y.Add(0);
                    }
                }
            }

            x.Add(data.XValues.Last() + 0.0001);
            y.Add(0);

            x.TrimExcess();
            y.TrimExcess();

            return new SelvaTor.Core.Domain.XYData(x, y);
        }

        /// <summary>
        /// Checkbox handler: reads the state through IsChecked.Value, stores it in the filter flag
        /// and redraws.
        /// </summary>
        private void OnFilterFragmentData(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox)sender;
            this._filterDataByFragmentRanges = checkBox.IsChecked.Value;
            this.InvalidateVisual();
        }

        /// <summary>
        /// Gives the y value for both fragment points and the peptide point.
        /// </summary>
        private static double GetDeuteration(RunResult runResult)
        {
            return runResult.CorrectedPercentFittedDeuteration;
        }

        /// <summary>
        /// The same three-way split as the deuteration series, so a label's colour matches its
        /// point's series.
        /// </summary>
        private Color GetFragmentColor(RunResult fragmentRunResult)
        {
            if (fragmentRunResult.IsUsedInCalculation)
            {
                return this._fragmentLabelColor;
            }

            return fragmentRunResult.IsValidButNotUsedInCalculation ? this._disabledUsefulColor : this._disabledColor;
        }

        /// <summary>
        /// Acts only when the label's Data holds a fragment RunResult. It marks the fragment used,
        /// flags the selected run result for fragment and full recalculation, raises the
        /// reprocessing event and then the display update, and redraws.
        /// </summary>
        private void OnEnableFragment(object sender, EventArgs e)
        {
            var label = sender as MSPeakLabel;
            var fragRunResult = label?.Data as RunResult;
            if (fragRunResult == null || !fragRunResult.IsFragmentRunResult)
            {
                return;
            }

            fragRunResult.IsUsedInCalculation = true;

            this._runResult.RunResult.RequiresFragmentReCalculations = true;
            this._runResult.RunResult.RequiresReCalculations = true;
            this._runResult.RaiseReprocessingEvent();
            this._runResult.RaiseUpdateDisplayEvent();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Mirrors OnEnableFragment but marks the fragment as not used.
        /// </summary>
        private void OnDisableFragment(object sender, EventArgs e)
        {
            var label = sender as MSPeakLabel;
            var fragRunResult = label?.Data as RunResult;
            if (fragRunResult == null || !fragRunResult.IsFragmentRunResult)
            {
                return;
            }

            fragRunResult.IsUsedInCalculation = false;
            this._runResult.RunResult.RequiresFragmentReCalculations = true;
            this._runResult.RunResult.RequiresReCalculations = true;
            this._runResult.RaiseReprocessingEvent();
            this._runResult.RaiseUpdateDisplayEvent();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Enables every fragment entry of this peptide with the same labeling, compared as
        /// strings, and the same GetIdentifierLabel(true, true) label, across all files and not
        /// only the selected one. Adjacent replicates are then flagged for recalculation with
        /// SkipDataExtraction set before their reprocessing events; the selected run is flagged
        /// without SkipDataExtraction.
        /// </summary>
        private void OnEnableFragmentAllReplicates(object sender, EventArgs e)
        {
            var label = sender as MSPeakLabel;
            var fragRunResult = label?.Data as RunResult;
            if (fragRunResult == null || !fragRunResult.IsFragmentRunResult)
            {
                return;
            }

            IList<RunResult> fragmentRunResults;
            // If this peptide has no fragment entries, nothing is changed.
            if (!this._result.FragmentRunResultMap.TryGetValue(this._runResult.RunResult.Peptide.Id, out fragmentRunResults))
            {
                return;
            }

            foreach (var fragment in fragmentRunResults.Where(rr => rr.Run.Labeling.ToString() == this._runResult.RunResult.Run.Labeling.ToString() && rr.FragmentIon.GetIdentifierLabel(true, true) == fragRunResult.FragmentIon.GetIdentifierLabel(true, true)))
            {
                fragment.IsUsedInCalculation = true;
            }

            var adjacentReplicates = this._runResult.AdjacentReplicates;
            foreach (var adjacentReplicate in adjacentReplicates)
            {
                adjacentReplicate.RunResult.RequiresReCalculations = true;
                adjacentReplicate.RunResult.RequiresFragmentReCalculations = true;
                adjacentReplicate.RunResult.SkipDataExtraction = true;
                adjacentReplicate.RaiseReprocessingEvent();
            }

            this._runResult.RunResult.RequiresReCalculations = true;
            this._runResult.RunResult.RequiresFragmentReCalculations = true;
            this._runResult.RaiseReprocessingEvent();
            this._runResult.RaiseUpdateDisplayEvent();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Mirrors OnEnableFragmentAllReplicates but marks the matching fragments as not used.
        /// </summary>
        private void OnDisableFragmentAllReplicates(object sender, EventArgs e)
        {
            var label = sender as MSPeakLabel;
            var fragRunResult = label?.Data as RunResult;
            if (fragRunResult == null || !fragRunResult.IsFragmentRunResult)
            {
                return;
            }

            IList<RunResult> fragmentRunResults;
            if (!this._result.FragmentRunResultMap.TryGetValue(this._runResult.RunResult.Peptide.Id, out fragmentRunResults))
            {
                return;
            }

            foreach (var fragment in fragmentRunResults.Where(rr => rr.Run.Labeling.ToString() == this._runResult.RunResult.Run.Labeling.ToString() && rr.FragmentIon.GetIdentifierLabel(true, true) == fragRunResult.FragmentIon.GetIdentifierLabel(true, true)))
            {
                fragment.IsUsedInCalculation = false;
            }

            var adjacentReplicates = this._runResult.AdjacentReplicates;
            foreach (var adjacentReplicate in adjacentReplicates)
            {
                adjacentReplicate.RunResult.RequiresReCalculations = true;
                adjacentReplicate.RunResult.RequiresFragmentReCalculations = true;
                adjacentReplicate.RunResult.SkipDataExtraction = true;
                adjacentReplicate.RaiseReprocessingEvent();
            }

            this._runResult.RunResult.RequiresReCalculations = true;
            this._runResult.RunResult.RequiresFragmentReCalculations = true;
            this._runResult.RaiseReprocessingEvent();
            this._runResult.RaiseUpdateDisplayEvent();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Removes the fragment from the per-peptide map, keyed by the Id of its precursor's
        /// Peptide, and from the flat FragmentRunResults list, both read through the Result
        /// property. It then flags recalculation and raises events the same way the other handlers
        /// do.
        /// </summary>
        private void OnRemoveFragment(object sender, EventArgs e)
        {
            var label = sender as MSPeakLabel;
            var fragRunResult = label?.Data as RunResult;
            if (fragRunResult == null || !fragRunResult.IsFragmentRunResult)
            {
                return;
            }

            this.Result.FragmentRunResultMap[((Peptide)fragRunResult.Precursor.Molecule).Id].Remove(fragRunResult);
            this.Result.FragmentRunResults.Remove(fragRunResult);
            this._runResult.RunResult.RequiresReCalculations = true;
            this._runResult.RunResult.RequiresFragmentReCalculations = true;
            this._runResult.RaiseReprocessingEvent();
            this._runResult.RaiseUpdateDisplayEvent();
            this.InvalidateVisual();
        }
    }
}
