/*
 * Draws three graphs for the selected scored transition group: its extracted ion chromatograms
 * with the peak's retention-time bounds, its parent spectrum and its fragment spectrum. The
 * injected view model becomes the DataContext, and its SelectedTransitionGroup is bound one-way
 * into a dependency property. A new selection, or a change to any other view model property, only
 * invalidates the visual. Each OnRender then clears and rebuilds all three graphs from the cached
 * data on the selected group, so the graphs change only through rendering.
 */
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core.Domain;
using SelvaTor.UI.Controls;
using OpenDIA.Core.Domain;
using ObriRia.Core.Domain;
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DrawingContext = System.Windows.Media.DrawingContext;
using Environment = System.Environment;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace OpenDIA.Modules.Results.Views
{
    [Export]
    public partial class TransitionGroupDetailView : UserControl
    {
        /// <summary>
        /// Receives the view model's selection through the binding set in OnDataContextChanged, and
        /// OnDataChanged redraws on each new value.
        /// </summary>
        public static readonly DependencyProperty SelectedTransitionGroupProperty =
            DependencyProperty.Register("SelectedTransitionGroup", typeof(ScoredTransitionResultViewModel),
                                      typeof(TransitionGroupDetailView),
                                      new UIPropertyMetadata(OnDataChanged));

        /// <summary>
        /// GetBrush cycles this palette when DifferentColors is on. With 15 brushes, the sixteenth
        /// transition starts again at red.
        /// </summary>
        private readonly SolidColorBrush[] _brushes = {Brushes.Red, Brushes.MediumBlue, Brushes.Green, Brushes.Orange,
                                                       Brushes.YellowGreen, Brushes.Gold, Brushes.MediumVioletRed,
                                                       Brushes.DarkCyan, Brushes.Tan, Brushes.DarkViolet, Brushes.LimeGreen,
                                                       Brushes.SlateBlue, Brushes.OrangeRed, Brushes.Navy, Brushes.SeaGreen};

        [ImportingConstructor]
        public TransitionGroupDetailView(TransitionGroupDetailViewModel viewModel)
        {
            InitializeComponent();

            // Hooked before DataContext is assigned so the handler also runs for the injected view
            // model and wires its binding and PropertyChanged. In the reverse order, the first
            // view model would never be connected.
            DataContextChanged += OnDataContextChanged;

            DataContext = viewModel;

            xic.GraphControl.XAxis.Title = "Time (min)";
            xic.GraphControl.YAxis.Title = "Intensity";

            parentSpectrum.GraphControl.XAxis.Title = "m/z";
            parentSpectrum.GraphControl.YAxis.Title = "Intensity";

            fragmentSpectrum.GraphControl.XAxis.Title = "m/z";
            fragmentSpectrum.GraphControl.YAxis.Title = "Intensity";
        }

        public TransitionGroupDetailViewModel ViewModel => DataContext as TransitionGroupDetailViewModel;

        public ScoredTransitionResultViewModel SelectedTransitionGroup
        {
            get => (ScoredTransitionResultViewModel)GetValue(SelectedTransitionGroupProperty);
            set => SetValue(SelectedTransitionGroupProperty, value);
        }

        /// <summary>
        /// Draws nothing itself; invalidating schedules OnRender, which rebuilds the graphs.
        /// </summary>
        public static void OnDataChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            (dp as TransitionGroupDetailView)?.InvalidateVisual();
        }

        public override string ToString()
        {
            return "Transition Group Result";
        }

        /// <summary>
        /// Graphs are rebuilt on every render pass of this control, not only when data changes, so
        /// any render clears and re-adds all series.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            UpdateGraphs();
        }

        private void UpdateGraphs()
        {
            DrawXIC();
            DrawParentSpecturm();
            DrawFragmentSpecturm();
        }

        private void DrawXIC()
        {
            // With nothing selected, the previous graphs are left as they were rather than
            // cleared.
            if (SelectedTransitionGroup == null)
            {
                return;
            }

            // Clearing is needed because this runs on every render; without it, series and
            // boundary markers would pile up.
            xic.GraphControl.Series.Clear();
            xic.GraphControl.XAxis.Annotations.Clear();
            xic.GraphTitle = $"XIC of {SelectedTransitionGroup.Sequence}, +{SelectedTransitionGroup.Charge}, {SelectedTransitionGroup.MZ:F5}{Environment.NewLine}{SelectedTransitionGroup.TransitionResult.Run.FileName}";

            // ShowParent hides the parent trace even when it is cached, and a missing cache skips
            // it without notice.
            if (ViewModel.ShowParent && SelectedTransitionGroup.CachedParentXIC != null)
            {
                var parentXICSeries = new XYDataSeries(SelectedTransitionGroup.CachedParentXIC)
                {
                    VisualizationType = new LinePlotVisualization { Color = Brushes.Black, Thickness = 1 }
                };
                // Shades the area between LeftWidth and RightWidth, the peak's retention-time
                // bounds, down to zero intensity.
                parentXICSeries.Annotations.Add(new PeakAreaAnnotation(parentXICSeries, opacity: 0.1, startXDataPoint: SelectedTransitionGroup.LeftWidth, endXDataPoint: SelectedTransitionGroup.RightWidth, baselineIntensity: 0));
                foreach (var peak in SelectedTransitionGroup.TransitionResult.CachedParentXICPeaks)
                {
                    parentXICSeries.PeakList.Add(new MSPeakLabel(peak.RT, peak.Intensity, Colors.Black));
                }

                xic.GraphControl.Series.Add(parentXICSeries);
            }

            if (SelectedTransitionGroup.CachedTransitionXICs != null)
            {
                var index = 0;
                // Empty chromatograms are dropped and the rest are sorted by their highest
                // intensity, so the most intense transition gets index 0 and the first palette
                // colour. For example, maxima 500, 900 and 200 are drawn as 900 red, 500 blue and
                // 200 green.
                foreach (var kvp in SelectedTransitionGroup.CachedTransitionXICs.Where(kvp => kvp.Value.Count > 0).OrderByDescending(kvp => kvp.Value.YValues.Max()))
                {
                    var transitionXICSeries = new XYDataSeries(kvp.Value)
                    {
                        VisualizationType = new LinePlotVisualization { Color = ViewModel.DifferentColors ? GetBrush(index) : Brushes.Red, Thickness = 1 }
                    };
                    transitionXICSeries.Annotations.Add(new PeakAreaAnnotation(transitionXICSeries, opacity: 0.1, startXDataPoint: SelectedTransitionGroup.LeftWidth, endXDataPoint: SelectedTransitionGroup.RightWidth, baselineIntensity: 0));
                    // Peak labels come from the result's CachedTransitionXICPeaks under the same
                    // key as the chromatogram being drawn.
                    foreach (var peak in SelectedTransitionGroup.TransitionResult.CachedTransitionXICPeaks[kvp.Key])
                    {
                        // Labels take the line's own colour, so they match whichever of the
                        // palette or red was picked; both choices are SolidColorBrush, which the
                        // cast relies on.
                        transitionXICSeries.PeakList.Add(new MSPeakLabel(peak.RT, peak.Intensity, ((SolidColorBrush)transitionXICSeries.VisualizationType.Color).Color));
                    }

                    xic.GraphControl.Series.Add(transitionXICSeries);
                    // The index advances only for drawn series, so skipped empty chromatograms
                    // leave no gaps in the colour sequence.
                    index++;
                }
            }

            // Triangles on the x axis mark both peak bounds, and they are added even when no XIC
            // series was drawn.
            var leftIndicator = new DotAnnotation(Colors.Black, PointShape.Triangle, 7, SelectedTransitionGroup.LeftWidth);
            var rightIndicator = new DotAnnotation(Colors.Black, PointShape.Triangle, 7, SelectedTransitionGroup.RightWidth);
            xic.GraphControl.XAxis.Annotations.Add(leftIndicator);
            xic.GraphControl.XAxis.Annotations.Add(rightIndicator);
        }

        private void DrawParentSpecturm()
        {
            if (SelectedTransitionGroup == null)
            {
                return;
            }

            parentSpectrum.GraphControl.Series.Clear();
            parentSpectrum.GraphControl.XAxis.Annotations.Clear();
            // The title gives the RT window to two decimals. The spectrum below is read from
            // TransitionResult, so it appears only after spectrum extraction has cached it.
            parentSpectrum.GraphTitle = $"{SelectedTransitionGroup.Sequence}, +{SelectedTransitionGroup.Charge}, RT: {SelectedTransitionGroup.LeftWidth:F2}-{SelectedTransitionGroup.RightWidth:F2}{Environment.NewLine}{SelectedTransitionGroup.TransitionResult.Run.FileName}";

            if (SelectedTransitionGroup.TransitionResult.CachedParentSpectrum != null)
            {
                var parentSpectrumSeries = new XYDataSeries(SelectedTransitionGroup.TransitionResult.CachedParentSpectrum)
                {
                    VisualizationType = new LinePlotVisualization { Color = Brushes.Black, Thickness = 1 }
                };
                // These labels use m/z as x, unlike the XIC labels, which use retention time.
                foreach (var peak in SelectedTransitionGroup.TransitionResult.CachedParentSpectrumPeaks)
                {
                    parentSpectrumSeries.PeakList.Add(new MSPeakLabel(peak.MZ, peak.Intensity, Colors.Black));
                }

                parentSpectrum.GraphControl.Series.Add(parentSpectrumSeries);
            }
        }

        private void DrawFragmentSpecturm()
        {
            if (SelectedTransitionGroup == null)
            {
                return;
            }

            fragmentSpectrum.GraphControl.Series.Clear();
            fragmentSpectrum.GraphControl.XAxis.Annotations.Clear();
            // With no SWATH window, the null-conditional access leaves the range in the title
            // blank.
            fragmentSpectrum.GraphTitle = $"SWATH Window: {SelectedTransitionGroup.SwathWindow?.Minimum}-{SelectedTransitionGroup.SwathWindow?.Maximum}, RT: {SelectedTransitionGroup.LeftWidth:F2}-{SelectedTransitionGroup.RightWidth:F2}{Environment.NewLine}{SelectedTransitionGroup.TransitionResult.Run.FileName}";

            if (SelectedTransitionGroup.TransitionResult.CachedFragmentSpectrum != null)
            {
                // The fragment spectrum is drawn in red and has no peak labels.
                var fragmentSpectrumSeries = new XYDataSeries(SelectedTransitionGroup.TransitionResult.CachedFragmentSpectrum)
                {
                    VisualizationType = new LinePlotVisualization { Color = Brushes.Red, Thickness = 1 }
                };

                fragmentSpectrum.GraphControl.Series.Add(fragmentSpectrumSeries);
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so a
        /// replaced view model no longer triggers redraws here.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is TransitionGroupDetailViewModel oldVM)
            {
                oldVM.PropertyChanged -= OnPropertyChanged;
            }

            if (e.NewValue is TransitionGroupDetailViewModel newVM)
            {
                newVM.PropertyChanged += OnPropertyChanged;
                // The binding path resolves against the new DataContext. It is one-way, so the
                // view never writes a selection back.
                SetBinding(SelectedTransitionGroupProperty, new Binding("SelectedTransitionGroup") { Mode = BindingMode.OneWay });
            }
        }

        /// <summary>
        /// Selection changes are skipped because the binding already invalidates through
        /// OnDataChanged. ShowParent, DifferentColors, Result and CanExtractSpectrum notifications
        /// redraw from here.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SelectedTransitionGroup))
            {
                InvalidateVisual();
            }
        }

        private Brush GetBrush(int index)
        {
            // The modulo wraps any transition count into the 15 palette entries; index 17 gives
            // entry 2, Green.
            return _brushes[index % _brushes.Length];
        }
    }
}
