/*
 * Shows one covalent-labelling run result for validation as three graphs (XIC, parent spectrum,
 * fragment spectrum) plus a residue labelling view, with one colored series per label state.
 * Setting the DataContext to a RunResultValidationWrapper subscribes to its reprocessing and
 * update events, clears selections and redraws. Those events only invalidate the visual, and
 * OnRender then rebuilds every graph through UpdateGraphs. Choosing a state limits all graphs to
 * that series, clicking a PSM marker on the XIC axis switches the fragment graph to that PSM's
 * scan, and dragging over the XIC edits integration ranges, flags reprocessing and redraws.
 */
using CLApp.Core.Domain;
using MassSpecGraph;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using SelvaTor.UI.Controls;
using SelvaTor.UI.Controls.GraphControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace CLApp.Modules.Validation.Controls
{
    public partial class CovalentLabelingDataControl : UserControl
    {
        #region Memebrs

        /// <summary>
        /// Series color for state 0. The four colors are also published as brushes in the
        /// constructor so resource lookups match the graphs.
        /// </summary>
        private static readonly Color _unlabelledColor = Colors.Black;

        private static readonly Color _singleLabelColor = Colors.Blue;

        private static readonly Color _doubleLabelColor = Colors.Green;

        /// <summary>
        /// Used for fragments whose IsConditioned flag is set, in place of their state color, both
        /// for peak labels and for the small circle markers on the fragment spectrum's x axis.
        /// </summary>
        private static readonly Color _conditionedColor = Colors.DarkOrange;

        /// <summary>
        /// These titles double as series titles and as the values of _selectedXICSeriesTitle, so
        /// ValidateXicSelection and the reverse lookup in OnXicSelectionRangeChanged rely on them
        /// matching exactly.
        /// </summary>
        private const string UnlabelledSeriesTitle = "Unlabelled";
        private const string SingleLabelSeriesTitle = "Single Label";
        private const string DoubleLabelSeriesTitle = "Double Label";

        /// <summary>
        /// Keys are state numbers in RunResult.States, matching the label count. Indexing with any
        /// state key other than 0, 1 or 2 throws KeyNotFoundException, here and in _labelColorMap.
        /// </summary>
        private static readonly Dictionary<int, string> _labelTitleMap = new Dictionary<int, string>()
        {
            { 0, UnlabelledSeriesTitle },
            { 1, SingleLabelSeriesTitle },
            { 2, DoubleLabelSeriesTitle }
        };

        private static readonly Dictionary<int, Color> _labelColorMap = new Dictionary<int, Color>()
        {
            { 0, _unlabelledColor },
            { 1, _singleLabelColor },
            { 2, _doubleLabelColor }
        };

        /// <summary>
        /// Current DataContext when it is a RunResultValidationWrapper, otherwise null; every
        /// drawing method returns early or shows placeholder titles while it is null.
        /// </summary>
        private RunResultValidationWrapper _validationWrapper;

        /// <summary>
        /// Set when a new DataContext arrives so the next UpdateGraphs resets zoom; cleared after
        /// that redraw so later redraws keep the user's visible range.
        /// </summary>
        private bool _resultHasChanged;

        /// <summary>
        /// Null means all states are shown; otherwise one of the three series titles, and every
        /// graph then draws only the matching state.
        /// </summary>
        private string _selectedXICSeriesTitle;

        /// <summary>
        /// Scan whose StartRT matches the selected PSM's RT, found in SetSelectedPSM; null whenever
        /// _selectedPSM is null.
        /// </summary>
        private IMassSpectrum _selectedFragmentSpectrum;

        /// <summary>
        /// When null the fragment graph shows integrated spectra for all shown states; when set it
        /// shows only this PSM's scan and fragments.
        /// </summary>
        private CLPSM _selectedPSM;

        #endregion

        #region Initiation

        public CovalentLabelingDataControl()
        {
            InitializeComponent();
            Resources["UnlabelledColor"] = new SolidColorBrush(_unlabelledColor);
            Resources["SingleLabelColor"] = new SolidColorBrush(_singleLabelColor);
            Resources["DoubleLabelColor"] = new SolidColorBrush(_doubleLabelColor);
            Resources["ConditionedColor"] = new SolidColorBrush(_conditionedColor);
            _validationWrapper = null;
            // Subscribed before any DataContext is applied; OnDataContextChanged then wires the
            // wrapper's events and performs the first draw.
            DataContextChanged += OnDataContextChanged;
            xic.GraphControl.XAxis.Title = "Time";
            xic.GraphControl.YAxis.Title = "Intensity";
            // Drag selections on the XIC raise this event, which edits the integration ranges of
            // the selected state.
            xic.GraphControl.Series.SelectionChanged += OnXicSelectionRangeChanged;
            parentSpectrum.GraphControl.XAxis.Title = "m/z";
            parentSpectrum.GraphControl.YAxis.Title = "Intensity";
            fragmentSpectrum.GraphControl.XAxis.Title = "m/z";
            fragmentSpectrum.GraphControl.YAxis.Title = "Intensity";
        }

        #endregion

        /// <summary>
        /// Each render pass rebuilds all graphs from the wrapper; OnReprocessing and
        /// OnUpdateVisuals call InvalidateVisual so wrapper events end up here.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_validationWrapper != null)
                UpdateGraphs();
        }

        #region Graphs

        /// <summary>
        /// Swaps event subscriptions from the old wrapper to the new one so only the current
        /// wrapper can trigger redraws, then clears PSM and state selections and marks the result
        /// as changed so the redraw resets zoom.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue && (e.NewValue is RunResultValidationWrapper))
            {
                var oldWrapper = e.OldValue as RunResultValidationWrapper;
                if (oldWrapper != null)
                {
                    oldWrapper.ReprocessingEvent -= OnReprocessing;
                    oldWrapper.UpdateEvent -= OnUpdateVisuals;
                }
                _validationWrapper = (RunResultValidationWrapper)e.NewValue;
                _validationWrapper.ReprocessingEvent += OnReprocessing;
                _validationWrapper.UpdateEvent += OnUpdateVisuals;
            }
            else
            {
                if (_validationWrapper != null)
                {
                    _validationWrapper.ReprocessingEvent -= OnReprocessing;
                    _validationWrapper.UpdateEvent -= OnUpdateVisuals;
                }
                _validationWrapper = null;
            }

            SetSelectedPSM(null, false);
            ResetXicSelection(false);
            _resultHasChanged = true;
            UpdateGraphs();
        }

        /// <summary>
        /// Passes !_resultHasChanged as keepZoom: the first redraw after a DataContext change uses
        /// default ranges, later ones restore each graph's previous visible x range.
        /// </summary>
        private void UpdateGraphs()
        {
            if (_validationWrapper != null)
            {
                DrawXIC(!_resultHasChanged);
                DrawParentSpectrum(!_resultHasChanged);
                DrawFragmentSpectrum(!_resultHasChanged);
                UpdateResidueLabellingControl();
                _resultHasChanged = false;
            }
            else
            {
                xic.GraphTitle = "No peptide selected.";
                parentSpectrum.GraphTitle = "No peptide selected.";
                fragmentSpectrum.GraphTitle = "No peptide selected.";
            }
        }

        /// <summary>
        /// Builds the residue labelling view from single-label (state 1) data. It is hidden when
        /// there is no wrapper, when the state 0 XIC area is not above zero (the negated test also
        /// hides it for NaN) or when state 1 has no PSMs.
        /// </summary>
        private void UpdateResidueLabellingControl()
        {
            if (_validationWrapper == null || !(_validationWrapper.RunResult.States[0].XicArea > 0) || !_validationWrapper.RunResult.States[1].PSMs.Any())
            {
                residueLabellingControls.Visibility = Visibility.Collapsed;
            }
            else
            {
                var peptideSequence = _validationWrapper.RunResult.Peptide.Sequence;

                // Zero-filled arrays of sequence length and an empty fragment list are what the
                // view receives if state 1 has no PSMFragments.
                var forward = new double[peptideSequence.Length];
                var backward = new double[peptideSequence.Length];
                var average = new double[peptideSequence.Length];
                var fragmentIdentifications = new List<FragmentIdentification>();

                if (_validationWrapper.RunResult.States.ContainsKey(1) && _validationWrapper.RunResult.States[1].PSMFragments != null)
                {
                    if (_selectedPSM != null)
                    {
                        // Only single-label PSMs have per-PSM residue values shown here; selecting
                        // an unlabelled or double-label PSM hides the view and returns without
                        // replacing its ViewModel.
                        if (_selectedPSM.NumLabels == 1)
                        {
                            residueLabellingControls.Visibility = Visibility.Visible;
                            // Takes the fragments of the selected PSM, and only if that PSM is
                            // still used in calculation; otherwise the list stays empty while the
                            // PSM's own residue arrays are still shown.
                            fragmentIdentifications = _validationWrapper.RunResult.States[1].PSMFragments.Where(kvp => kvp.Key == _selectedPSM && kvp.Key.IsUsedInCalculation)
                                                                                                        .SelectMany(item => item.Value)
                                                                                                        .ToList();

                            forward = _selectedPSM.ForwardResidueLabelling;
                            backward = _selectedPSM.BackwardResidueLabelling;
                            average = _selectedPSM.AverageResidueLabelling;
                        }
                        else
                        {
                            residueLabellingControls.Visibility = Visibility.Collapsed;
                            return;
                        }
                    }
                    else
                    {
                        residueLabellingControls.Visibility = Visibility.Visible;
                        // With no PSM selected, fragments of every PSM used in calculation are
                        // grouped by GetFragmentHash so each distinct fragment appears once.
                        // Example: the same ion found in three PSMs gives one group of three
                        // entries.
                        var repsentativeFragments = new Dictionary<string, List<FragmentIdentification>>();
                        foreach (var fragment in _validationWrapper.RunResult.States[1].PSMFragments.Where(kvp => kvp.Key.IsUsedInCalculation).SelectMany(item => item.Value))
                        {
                            var hash = fragment.GetFragmentHash();
                            if (!repsentativeFragments.TryGetValue(hash, out var fragmentGroup))
                            {
                                fragmentGroup = new List<FragmentIdentification>();
                                repsentativeFragments.Add(hash, fragmentGroup);
                            }
                            fragmentGroup.Add(fragment);
                        }

                        foreach (var fragmentGroup in repsentativeFragments.Values)
                        {
                            // One representative per group; the group's combined IsConditioned
                            // value is written on the clone rather than on the stored first
                            // fragment. It is true only if every member is conditioned, so two
                            // conditioned and one unconditioned give false.
                            var fragment = fragmentGroup.First().ShallowClone();
                            fragment.IsConditioned = fragmentGroup.All(fragId => fragId.IsConditioned);
                            fragmentIdentifications.Add(fragment);
                        }

                        // Without a selected PSM the run-level residue arrays are shown instead of
                        // per-PSM ones.
                        forward = _validationWrapper.RunResult.ForwardResidueLabelling;
                        backward = _validationWrapper.RunResult.BackwardResidueLabelling;
                        average = _validationWrapper.RunResult.AverageResidueLabelling;
                    }
                }

                residueLabellingView.ViewModel = new ResidueLabellingResultWrapper(peptideSequence, forward, backward, average, fragmentIdentifications);
            }
        }

        /// <summary>
        /// Redraws the XIC: clears series and x-axis annotations, adds one line per shown state
        /// with non-empty ParentXic, shades each integration range, lists picked peaks and marks
        /// every PSM's retention time on the x axis.
        /// </summary>
        private void DrawXIC(bool keepZoom)
        {
            // Captured before clearing because clearing the series changes the visible range; it
            // is restored at the end when keepZoom is set.
            var previousDataRange = xic.GraphControl.Series.VisibleXRange;

            xic.GraphControl.Title = "No peptide selected";
            
            xic.GraphControl.Series.Clear();
            xic.GraphControl.XAxis.Annotations.Clear();

            if (_validationWrapper == null)
                return;

            xic.GraphControl.Title = _validationWrapper.RunResult.Peptide.SequenceWithModifications + ", " + FormatCharge(_validationWrapper.RunResult.Peptide.Charge);

            foreach (var state in _validationWrapper.RunResult.States.Keys)
            {
                var runResultState = _validationWrapper.RunResult.States[state];
                if (ValidateXicSelection(_labelTitleMap[state]) && runResultState.ParentXic != null && runResultState.ParentXic.Count > 0)
                {
                    // With a single state chosen the title also shows that state's monoisotopic
                    // mass to four decimals, e.g. 1234.56789 becomes "1234.5679".
                    if (_selectedXICSeriesTitle != null)
                        xic.GraphControl.Title = _validationWrapper.RunResult.Peptide.SequenceWithModifications + ", " + FormatCharge(_validationWrapper.RunResult.Peptide.Charge) + ", " + runResultState.MonoisotopicMass.ToString("F4");

                    var xicSeries = new XYDataSeries(runResultState.ParentXic)
                    {
                        Title = _labelTitleMap[state],
                        VisualizationType = new LinePlotVisualization
                        {
                            Color = new SolidColorBrush(_labelColorMap[state]),
                            Thickness = 1
                        }
                    };

                    foreach (var xicRange in runResultState.XicSelections)
                    {
                        // Each stored XicSelection range becomes a shaded area on this series, so
                        // the shading always reflects the ranges edited in
                        // OnXicSelectionRangeChanged.
                        xicSeries.Annotations.Add(new PeakAreaAnnotation(xicSeries, 0.1, xicRange.Minimum, xicRange.Maximum, 0));
                    }

                    xic.GraphControl.Series.Add(xicSeries);

                    if (runResultState.ParentXicPeaks != null)
                    {
                        foreach (var chromPeak in runResultState.ParentXicPeaks)
                        {
                            xicSeries.PeakList.Add(new Peak(chromPeak.RT, chromPeak.Intensity));
                        }
                    }

                    foreach (var psm in runResultState.PSMs)
                    {
                        // Color is a struct, so setting A on this copy makes the marker
                        // semi-transparent (150 of 255) without altering the map entry.
                        var color = _labelColorMap[state];
                        color.A = 150;
                        // Triangles mark PSMs used in calculation and crosses mark excluded ones;
                        // the marker's position is the PSM's RT, which SpectrumAxisAnnotationClick
                        // later matches to find the PSM again.
                        var annotation = new DotAnnotation(color, psm.IsUsedInCalculation ? PointShape.Triangle : PointShape.Cross, 12, psm.RT);
                        annotation.AnnotationClick += SpectrumAxisAnnotationClick;
                        xic.GraphControl.XAxis.Annotations.Add(annotation);
                    }
                }
            }

            // Only restores a finite previous range; a range with infinite width is not reapplied.
            if (keepZoom && !double.IsInfinity(previousDataRange.Delta))
                xic.GraphControl.Series.VisibleXRange = previousDataRange;
        }

        /// <summary>
        /// Redraws the parent spectrum per shown state, adding picked peaks and a gray box at each
        /// theoretical isotope position so observed and expected isotope patterns can be compared.
        /// </summary>
        private void DrawParentSpectrum(bool keepZoom)
        {
            var previousDataRange = parentSpectrum.GraphControl.Series.VisibleXRange;

            parentSpectrum.GraphControl.Title = "No peptide selected";

            parentSpectrum.GraphControl.Series.Clear();
            parentSpectrum.GraphControl.XAxis.Annotations.Clear();

            if (_validationWrapper == null)
                return;

            parentSpectrum.GraphControl.Title = _validationWrapper.RunResult.Peptide.SequenceWithModifications + ", " + FormatCharge(_validationWrapper.RunResult.Peptide.Charge);

            foreach (var state in _validationWrapper.RunResult.States.Keys)
            {
                var runResultState = _validationWrapper.RunResult.States[state];
                if (ValidateXicSelection(_labelTitleMap[state]) && runResultState.ParentSpectrum != null && runResultState.ParentSpectrum.Count > 0)
                {
                    if (_selectedXICSeriesTitle != null)
                        parentSpectrum.GraphControl.Title = _validationWrapper.RunResult.Peptide.SequenceWithModifications + ", " + FormatCharge(_validationWrapper.RunResult.Peptide.Charge) + ", " + runResultState.MonoisotopicMass.ToString("F4");

                    var spectrumSeries = new XYDataSeries(runResultState.ParentSpectrum)
                    {
                        Title = _labelTitleMap[state],
                        VisualizationType = new LinePlotVisualization
                        {
                            Color = new SolidColorBrush(_labelColorMap[state])
                        }
                    };

                    if (runResultState.ParentSpectrumPeaks != null)
                    {
                        foreach (var peak in runResultState.ParentSpectrumPeaks)
                        {
                            spectrumSeries.PeakList.Add(new Peak(peak.MZ, peak.Intensity));
                        }
                    }

                    var isotopicColor = Colors.Gray;
                    isotopicColor.A = 50;
                    // Box half-width narrows as charge rises because isotope spacing shrinks:
                    // charge 2 gives 0.1 / 1.667 = 0.06, charge 3 gives 0.05.
                    var peakRange = 0.1 / ((_validationWrapper.RunResult.Peptide.Charge / 3.0) + 1);

                    // Isotopes with zero m/z or intensity are skipped. Box height is the
                    // theoretical intensity divided by 100 times the spectrum's highest intensity,
                    // so 50 against a maximum of 2,000,000 draws a box 1,000,000 tall.
                    foreach (var isotopicPeak in runResultState.TheoreticalIsotopicProfile)
                    {
                        if (isotopicPeak.MZ > 0d && isotopicPeak.Intensity > 0d)
                        {
                            var isotopeAnnotation = new RectangleAnnotation(Colors.Transparent,
                                                                            isotopicColor,
                                                                            new Thickness(0.5),
                                                                            isotopicPeak.MZ - peakRange,
                                                                            0,
                                                                            isotopicPeak.MZ + peakRange,
                                                                            (isotopicPeak.Intensity / 100.0) * runResultState.ParentSpectrum.YValues.Max());
                            spectrumSeries.Annotations.Add(isotopeAnnotation);
                        }
                    }

                    parentSpectrum.GraphControl.Series.Add(spectrumSeries);
                }
            }

            if (keepZoom && !double.IsInfinity(previousDataRange.Delta))
                parentSpectrum.GraphControl.Series.VisibleXRange = previousDataRange;
        }

        /// <summary>
        /// Draws either the integrated fragment spectra of all shown states (no PSM selected) or
        /// the selected PSM's scan with its fragments, which can then be removed through a label
        /// menu and inspected via tooltips.
        /// </summary>
        public void DrawFragmentSpectrum(bool keepZoom)
        {
            var previousDataRange = fragmentSpectrum.GraphControl.Series.VisibleXRange;

            fragmentSpectrum.GraphControl.Title = "No peptide selected";

            fragmentSpectrum.GraphControl.Series.Clear();
            fragmentSpectrum.GraphControl.XAxis.Annotations.Clear();

            var hilightColor = Colors.Gray;
            hilightColor.A = 50;

            if (_validationWrapper == null)
                return;

            if (_selectedPSM == null)
            {
                // In this mode the XIC state filter still applies, so choosing one state leaves
                // only that state's integrated spectrum.
                fragmentSpectrum.GraphControl.Title = "Integrated Fragment Spectrum";

                foreach (var state in _validationWrapper.RunResult.States.Keys)
                {
                    var runResultState = _validationWrapper.RunResult.States[state];
                    if (ValidateXicSelection(_labelTitleMap[state]) && runResultState.IntegratedFragmentSpectrum != null && runResultState.IntegratedFragmentSpectrum.Count > 0)
                    {
                        var spectrumSeries = new XYDataSeries(runResultState.IntegratedFragmentSpectrum)
                        {
                            Title = _labelTitleMap[state],
                            VisualizationType = new LinePlotVisualization
                            {
                                Color = new SolidColorBrush(_labelColorMap[state])
                            }
                        };

                        fragmentSpectrum.GraphControl.Series.Add(spectrumSeries);

                        if (runResultState.IntegratedFragments != null)
                        {
                            // Unconditioned integrated fragments are labelled in the state color;
                            // conditioned ones are left out here and drawn from the PSM fragments
                            // below instead.
                            foreach (var fragment in runResultState.IntegratedFragments.Where(item => !item.IsConditioned))
                            {
                                var peakLabel = new MSPeakLabel(fragment.Peak.MZ, fragment.Peak.Intensity, fragment.Label, GetChargeSymbol(fragment.Fragment.Charge) + fragment.Fragment.Charge, false, _labelColorMap[state], Colors.Transparent, Colors.Transparent, null, null)
                                {
                                    IsHighlighted = true
                                };
                                spectrumSeries.PeakList.Add(peakLabel);
                            }
                        }

                        // Same grouping by fragment hash as in UpdateResidueLabellingControl, over
                        // PSMs used in calculation. Groups whose members are all conditioned are
                        // drawn once, in orange, at the first member's m/z with intensities
                        // summed: members at 100, 200 and 300 give one label of 600.
                        var repsentativeFragments = new Dictionary<string, List<FragmentIdentification>>();
                        foreach (var fragment in runResultState.PSMFragments.Where(kvp => kvp.Key.IsUsedInCalculation).SelectMany(item => item.Value))
                        {
                            var hash = fragment.GetFragmentHash();
                            if (!repsentativeFragments.TryGetValue(hash, out var fragmentGroup))
                            {
                                fragmentGroup = new List<FragmentIdentification>();
                                repsentativeFragments.Add(hash, fragmentGroup);
                            }
                            fragmentGroup.Add(fragment);
                        }

                        foreach (var fragmentGroup in repsentativeFragments.Values)
                        {
                            if (fragmentGroup.All(fragId => fragId.IsConditioned))
                            {
                                var fragment = fragmentGroup.First();
                                var combinedIntensity = fragmentGroup.Sum(fragId => fragId.Peak.Intensity);
                                var peakLabel = new MSPeakLabel(fragment.Peak.MZ, combinedIntensity, fragment.Label, GetChargeSymbol(fragment.Fragment.Charge) + fragment.Fragment.Charge, false, _conditionedColor, Colors.Transparent, Colors.Transparent, null, null)
                                {
                                    IsHighlighted = true
                                };
                                spectrumSeries.PeakList.Add(peakLabel);

                                var conditioningAnnotation = new DotAnnotation(_conditionedColor, PointShape.Circle, 3, fragment.Peak.MZ);
                                fragmentSpectrum.GraphControl.XAxis.Annotations.Add(conditioningAnnotation);
                            }
                        }
                    }
                }
            }
            else
            {
                // The state is whichever one holds the selected PSM in its PSMs list; it decides
                // the title prefix, series color and which PSMFragments dictionary is read.
                var runResultStateKeyValue = _validationWrapper.RunResult.States.FirstOrDefault(item => item.Value.PSMs.Contains(_selectedPSM));
                var state = runResultStateKeyValue.Key;
                var runResultState = runResultStateKeyValue.Value;

                // Example title: "Single Label [ Scan: #1520, RT: 34.57, Precursor: 812.41234(+2)
                // ]", with RT rounded to two and precursor mass to five decimals.
                fragmentSpectrum.GraphControl.Title = _labelTitleMap[state] +
                                                      " [ " +
                                                      "Scan: #" + _selectedFragmentSpectrum.StartScanNumber
                                                  + ", RT: " + Math.Round(_selectedFragmentSpectrum.StartRT, 2)
                                                  + ", Precursor: " + Math.Round(_selectedFragmentSpectrum.PrecursorMass, 5) + "(" + FormatCharge(_selectedFragmentSpectrum.PrecursorCharge) + ")"
                                                  + " ]";

                var spectrumSeries = new XYDataSeries(_selectedFragmentSpectrum)
                {
                    Title = _labelTitleMap[state],
                    VisualizationType = new LinePlotVisualization
                    {
                        Color = new SolidColorBrush(_labelColorMap[state])
                    }
                };
                fragmentSpectrum.GraphControl.Series.Add(spectrumSeries);

                if (runResultState.PSMFragments[_selectedPSM] != null)
                {
                    // Every fragment of the selected PSM is labelled, conditioned ones in orange
                    // with an axis dot and the rest in the state color. Each label carries the
                    // fragment and a "Remove Fragment" menu entry handled by OnRemoveFragment,
                    // plus a tooltip graph.
                    foreach (var fragment in runResultState.PSMFragments[_selectedPSM])
                    {
                        if (fragment.IsConditioned)
                        {
                            var peakLabel = new MSPeakLabel(fragment.Peak.MZ, fragment.Peak.Intensity, fragment.Label, GetChargeSymbol(fragment.Fragment.Charge) + fragment.Fragment.Charge, false, _conditionedColor, Colors.Transparent, hilightColor, fragment, new Dictionary<string, EventHandler>
                            {
                                { "Remove Fragment", OnRemoveFragment }
                            })
                            {
                                IsHighlighted = true,
                                ToolTip = GenerateToolTipForFragment(fragment.Label, FormatCharge(fragment.Fragment.Charge), _selectedFragmentSpectrum, new List<MSPeak> { fragment.Peak }, fragment.TheoreticalPeaks, _labelColorMap[state])
                            };
                            spectrumSeries.PeakList.Add(peakLabel);

                            var conditioningAnnotation = new DotAnnotation(_conditionedColor, PointShape.Circle, 3, fragment.Peak.MZ);
                            fragmentSpectrum.GraphControl.XAxis.Annotations.Add(conditioningAnnotation);
                        }
                        else
                        {
                            var peakLabel = new MSPeakLabel(fragment.Peak.MZ, fragment.Peak.Intensity, fragment.Label, GetChargeSymbol(fragment.Fragment.Charge) + fragment.Fragment.Charge, false, _labelColorMap[state], Colors.Transparent, hilightColor, fragment, new Dictionary<string, EventHandler>
                            {
                                { "Remove Fragment", OnRemoveFragment }
                            })
                            {
                                IsHighlighted = true,
                                ToolTip = GenerateToolTipForFragment(fragment.Label, FormatCharge(fragment.Fragment.Charge), _selectedFragmentSpectrum, new List<MSPeak> { fragment.Peak }, fragment.TheoreticalPeaks, _labelColorMap[state])
                            };
                            spectrumSeries.PeakList.Add(peakLabel);
                        }
                    }
                }
            }

            if (keepZoom && !double.IsInfinity(previousDataRange.Delta))
                fragmentSpectrum.GraphControl.Series.VisibleXRange = previousDataRange;
        }

        /// <summary>
        /// Builds a 300 by 300 graph tooltip showing the observed profile around a fragment's
        /// theoretical isotope peaks, the matched real peaks as labels and the theoretical peaks as
        /// gray boxes scaled to the observed data. theoreticalPeaks must be non-empty, since First,
        /// Last and Max are called on it.
        /// </summary>
        private ToolTip GenerateToolTipForFragment(string name, string charge, IXYData data, IList<MSPeak> realPeaks, IList<MSPeak> theoreticalPeaks, Color color)
        {
            var tolerance = 1.2;
            // The window runs 1.2 below the first theoretical m/z and 0.5 above the last, or 1.2
            // on both sides when First and Last are equal, as with one peak. Peaks at 500.0 and
            // 501.0 give 498.8 to 501.5.
            var endTolerance = theoreticalPeaks.First() == theoreticalPeaks.Last() ? tolerance : 0.5;
            var start = theoreticalPeaks.First().MZ - tolerance;
            var end = theoreticalPeaks.Last().MZ + endTolerance;
            var theoreticalProfileData = new List<XYPoint>();

            // The two searches give the first index at or above start and the last at or below
            // end; if the guard below fails, for example when no data falls inside the window, the
            // profile is only the two zero points.
            var min = SearchUtility.BinarySearch(data.XValues, start, NotFoundSearchOption.NextHigherScanOrValueToRight);
            var max = SearchUtility.BinarySearch(data.XValues, end, NotFoundSearchOption.PreviousLowerScanOrValueToLeft);
            var maxObservedIntensity = 0.0;
            // Zero points at both window ends close the plotted profile down to the baseline.
            theoreticalProfileData.Add(new XYPoint(start, 0));
            if (min >= 0 && max <= (data.Count - 1) && min <= max)
            {
                for (var i = min; i <= max; i++)
                {
                    // Only points within 0.1 of the theoretical range count toward
                    // maxObservedIntensity, so neighbouring peaks in the 1.2 margins do not set
                    // the y scale.
                    if (data.XValues[i] > theoreticalPeaks.First().MZ - 0.1 && data.XValues[i] < theoreticalPeaks.Last().MZ + 0.1)
                    {
                        if (data.YValues[i] > maxObservedIntensity)
                            maxObservedIntensity = data.YValues[i];
                    }

                    theoreticalProfileData.Add(new XYPoint(data.XValues[i], data.YValues[i]));
                }
            }
            theoreticalProfileData.Add(new XYPoint(end, 0));

            var mz = new XYData(theoreticalProfileData);
            var spectrumSeries = new XYDataSeries(mz)
            {
                VisualizationType = new LinePlotVisualization
                {
                    Color = new SolidColorBrush(color)
                }
            };
            // Factor that scales theoretical intensities to observed ones: first real peak over
            // first theoretical peak, or, with no real peaks, the highest profile value over the
            // highest theoretical one. Real 4000 against theoretical 80 gives 50, so a theoretical
            // 40 is drawn 2000 tall.
            var intensityMatch = (realPeaks.Any() ? realPeaks.First().Intensity : mz.YValues.Max()) / (realPeaks.Any() ? theoreticalPeaks.First().Intensity : theoreticalPeaks.Max(item => item.Intensity));

            // Same charge-dependent half-width as the parent spectrum boxes.
            var peakRange = 0.1 / ((_validationWrapper.RunResult.Peptide.Charge / 3.0) + 1);

            var maxPeakIntensity = 0.0;

            foreach (var peak in realPeaks)
            {
                if (peak.Intensity > maxPeakIntensity)
                    maxPeakIntensity = peak.Intensity;

                var peakLabel = new MSPeakLabel(peak.MZ, peak.Intensity, name, charge, true, color)
                {
                    IsHighlighted = true
                };
                spectrumSeries.PeakList.Add(peakLabel);
            }

            var isotopicColor = Colors.Gray;
            isotopicColor.A = 50;
            foreach (var peak in theoreticalPeaks)
            {
                if (peak.MZ > 0d && peak.Intensity > 0d)
                {

                    var isotopeAnnotation = new RectangleAnnotation(System.Windows.Media.Color.FromArgb(0, 0, 0, 0),
                                                                    isotopicColor,
                                                                    new Thickness(0.5),
                                                                    peak.MZ - peakRange,
                                                                    0,
                                                                    peak.MZ + peakRange,
                                                                    (peak.Intensity * intensityMatch));
                    if ((peak.Intensity * intensityMatch) > maxPeakIntensity)
                        maxPeakIntensity = (peak.Intensity * intensityMatch);
                    spectrumSeries.Annotations.Add(isotopeAnnotation);
                }
            }
            // The y range ends 20% above the tallest of observed profile, real peaks and scaled
            // theoretical boxes, so labels and boxes stay inside the tooltip.
            var maxIntensity = Math.Max(maxObservedIntensity, maxPeakIntensity);
            var tip = new ToolTip
            {
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                Padding = new Thickness(0)
            };
            var graphView = new GraphView { Width = 300, Height = 300, XAxisTitle = "m/z", YAxisTitle = "Intensity" };
            graphView.GraphControl.FontSize = 11;
            graphView.GraphControl.Series.Add(spectrumSeries);
            graphView.GraphControl.Series.VisibleYRange.End = maxIntensity * 1.2;
            var border = new System.Windows.Controls.Border
            {
                BorderBrush = new SolidColorBrush(color)
                {
                    Opacity = 0.7
                },
                BorderThickness = new Thickness(3),
                CornerRadius = new CornerRadius(3),
                Child = graphView
            };
            tip.Content = border;

            return tip;
        }

        /// <summary>
        /// Reacts to the "Remove Fragment" menu entry on a fragment label; acts only when the
        /// sender's Data is a FragmentIdentification and a PSM is selected, and hands removal to
        /// the wrapper together with that PSM.
        /// </summary>
        private void OnRemoveFragment(object sender, EventArgs e)
        {
            if ((sender as MSPeakLabel)?.Data is FragmentIdentification fragment)
            {
                if (_selectedPSM != null)
                {
                    _validationWrapper.RemovePSMFragment(_selectedPSM, fragment);
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Zero counts as positive, giving "+".
        /// </summary>
        private string GetChargeSymbol(int charge)
        {
            return charge >= 0 ? "+" : "-";
        }

        /// <summary>
        /// Prefixes the sign symbol to the number, so charge 2 becomes "+2" and 0 becomes "+0".
        /// </summary>
        private string FormatCharge(int charge)
        {
            return GetChargeSymbol(charge) + charge;
        }

        /// <summary>
        /// True when no state is chosen or the given series title is the chosen one; every Draw
        /// method uses it to filter states.
        /// </summary>
        private bool ValidateXicSelection(string selection)
        {
            return Equals(_selectedXICSeriesTitle, null) || Equals(_selectedXICSeriesTitle, selection);
        }

        #endregion

        #region Interactivities

        /// <summary>
        /// Finds the PSM under a clicked XIC axis marker by comparing RT to the marker's position
        /// within 1e-8, taking the first match across all states, and selects it, which redraws the
        /// fragment spectrum.
        /// </summary>
        private void SpectrumAxisAnnotationClick(object sender, EventArgs e)
        {
            var dot = (DotAnnotation)sender;
            SetSelectedPSM(_validationWrapper.RunResult.States.Values.SelectMany(state => state.PSMs).FirstOrDefault(psm => Math.Abs(psm.RT - dot.DataPoint) < 0.00000001));
        }

        /// <summary>
        /// Edits the integration ranges of the chosen state from a drag on the XIC. It needs a
        /// chosen state, a wrapper and a selection wider than 1e-8; with all states shown, drags
        /// change nothing.
        /// </summary>
        private void OnXicSelectionRangeChanged(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(_selectedXICSeriesTitle) && _validationWrapper != null && xic.GraphControl.Series.SelectedDataRange != null && xic.GraphControl.Series.SelectedDataRange.End - xic.GraphControl.Series.SelectedDataRange.Start > 0.00000001)
            {
                // Reverse lookup from series title to state number; FirstOrDefault would yield 0
                // if no title matched.
                var state = _labelTitleMap.Keys.FirstOrDefault((int key) => _labelTitleMap[key] == _selectedXICSeriesTitle);
                var currentRanges = _validationWrapper.RunResult.States[state].XicSelections;
                if (currentRanges == null)
                    return;

                var deltaRange = new Range(xic.GraphControl.Series.SelectedDataRange.Start, xic.GraphControl.Series.SelectedDataRange.End);
                IList<Range> newRanges = null;
                // Drag direction picks the edit: left to right adds the range and merges overlaps,
                // right to left removes it, and no direction leaves newRanges null so nothing
                // changes.
                switch (xic.GraphControl.Series.SelectionDirection)
                {
                    case SelectionDirection.None:
                        break;
                    case SelectionDirection.LeftToRight:
                        newRanges = Range.AddAndMerge(currentRanges, deltaRange);
                        break;
                    case SelectionDirection.RightToLeft:
                        newRanges = Range.RemoveAndMerge(currentRanges, deltaRange);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("SelectionDirection case not handled: " + xic.GraphControl.Series.SelectionDirection, "SelectionDirection");
                }

                if (newRanges == null)
                    return;

                // The existing list is cleared and refilled rather than replaced, so the state
                // keeps the same XicSelections object.
                currentRanges.Clear();
                foreach (var range in newRanges)
                    currentRanges.Add(range);

                // Range edits flag both MS extraction and recalculation before the wrapper's
                // ReprocessingEvent is raised, then the graphs are redrawn with zoom kept.
                _validationWrapper.RunResult.RequiresMSExtraction = true;
                _validationWrapper.RunResult.RequiresReCalculations = true;
                _validationWrapper.ReprocessingEvent?.Invoke(_validationWrapper, null);
                UpdateGraphs();
            }
        }

        /// <summary>
        /// Resolves the graph through the clicked menu item's ContextMenu PlacementTarget, so one
        /// handler serves every graph's context menu; does nothing when that target is not a
        /// GraphView.
        /// </summary>
        private void OnExportImage(object sender, RoutedEventArgs e)
        {
            var graphView = ((ContextMenu)(sender as MenuItem)?.Parent)?.PlacementTarget as GraphView;
            if (graphView != null)
            {
                var exportDialog = new ExportDialog(new ExportDialogViewModel(graphView.GraphControl));
                exportDialog.Show();
            }
        }

        /// <summary>
        /// Only invalidates; the actual redraw happens in OnRender.
        /// </summary>
        private void OnReprocessing(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        private void OnUpdateVisuals(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Maps each state option control to its series title; the "none" option clears the filter
        /// so all states are shown.
        /// </summary>
        private void OnXicSelection(object sender, RoutedEventArgs e)
        {
            if (Equals(sender, noXicSelection))
            {
                SetXicSelection(null);
            }
            else if (Equals(sender, unlabelledXicSelection))
            {
                SetXicSelection(UnlabelledSeriesTitle);
            }
            else if (Equals(sender, singleLabelXicSelection))
            {
                SetXicSelection(SingleLabelSeriesTitle);
            }
            else if (Equals(sender, doubleLabelXicSelection))
            {
                SetXicSelection(DoubleLabelSeriesTitle);
            }
        }

        /// <summary>
        /// Checks the "none" option so the controls match the cleared filter.
        /// </summary>
        private void ResetXicSelection(bool reDraw = true)
        {
            noXicSelection.IsChecked = true;
            SetXicSelection(null);
        }

        /// <summary>
        /// Changing the state filter always clears the PSM selection, since the selected PSM may
        /// belong to a state no longer shown. On redraw the XIC keeps its zoom while both spectra
        /// reset theirs.
        /// </summary>
        private void SetXicSelection(string title, bool reDraw = true)
        {
            _selectedXICSeriesTitle = title;
            SetSelectedPSM(null, reDraw: false);

            if (reDraw)
            {
                DrawXIC(true);
                DrawParentSpectrum(false);
                DrawFragmentSpectrum(false);
            }
        }

        /// <summary>
        /// Selecting a PSM also looks up its scan by StartRT within 1e-8 across all states'
        /// PSMSpectra, syncs the checkbox with IsUsedInCalculation and shows the PSM controls; the
        /// residue view is refreshed even when reDraw is false.
        /// </summary>
        private void SetSelectedPSM(CLPSM psm, bool reDraw = true)
        {
            _selectedPSM = psm;
            _selectedFragmentSpectrum = _selectedPSM == null ? null : _validationWrapper.RunResult.States.Values.SelectMany(state => state.PSMSpectra.Values).FirstOrDefault(spectrum => Math.Abs(spectrum.StartRT - _selectedPSM.RT) < 0.00000001);

            if (_selectedPSM != null)
            {
                // Setting IsChecked here can raise the checkbox's checked events; the handler then
                // writes back the same value.
                psmIsedInCalculationCheckbox.IsChecked = _selectedPSM.IsUsedInCalculation;
            }

            psmControls.Visibility = _selectedPSM == null ? Visibility.Collapsed : Visibility.Visible;
            if (reDraw)
                DrawFragmentSpectrum(true);

            UpdateResidueLabellingControl();
        }

        /// <summary>
        /// Clears the PSM selection so the fragment graph returns to integrated spectra; ignored
        /// while there is no wrapper.
        /// </summary>
        private void OnFragmentReset(object sender, RoutedEventArgs e)
        {
            if (_validationWrapper != null)
            {
                SetSelectedPSM(null);
            }
        }

        /// <summary>
        /// Writes the checkbox state to the selected PSM (an indeterminate state counts as false),
        /// flags MS2 extraction and recalculation, raises reprocessing and redraws keeping zoom.
        /// </summary>
        private void OnPSMIsUsedInCalculationsChecked(object sender, RoutedEventArgs e)
        {
            if (_selectedPSM != null)
            {
                _selectedPSM.IsUsedInCalculation = psmIsedInCalculationCheckbox.IsChecked == true;
                _validationWrapper.RunResult.RequiresMS2Extraction = true;
                _validationWrapper.RunResult.RequiresReCalculations = true;
                _validationWrapper.ReprocessingEvent?.Invoke(_validationWrapper, null);
                UpdateGraphs();
            }
        }

        #endregion
    }
}
