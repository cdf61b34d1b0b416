/*
 * Draws three graphs for the peptide held by the DataContext view model: a parent ion
 * chromatogram, a parent spectrum with theoretical isotope boxes and expanded spectra, and a
 * fragment spectrum with labelled ions. A data context change to a PeptideDetailViewModel sets
 * _viewModelHasChanged and calls UpdateGraphs, and a combo box selection calls UpdateGraphs
 * directly. UpdateGraphs saves each graph's visible X range, clears all three graphs and redraws
 * them from the view model. It restores the saved ranges only when the view model was not just
 * replaced. The fragment colours come from two brushes that the constructor puts into Resources
 * before any drawing happens.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using MassSpecGraph.Series;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;

using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.UI.Controls;

using ObriRia.Core.Domain;

using Proteomics.Modules.Results.ViewModels;

namespace Proteomics.Modules.Results.Views
{
    [Export]
    public partial class PeptideDetailView : UserControl
    {
        #region Private Fields
        /// <summary>
        /// True between the arrival of a new view model and the next redraw, so that UpdateGraphs
        /// skips restoring zoom ranges that belonged to the previous peptide.
        /// </summary>
        private bool _viewModelHasChanged;
        #endregion

        #region Constructors
        public PeptideDetailView()
        {
            InitializeComponent();

            // Subscribing here means every later switch of the view model redraws all three
            // graphs.
            this.DataContextChanged += PeptideDetailViewDataContextChanged;

            // DrawFragmentSpectrum reads these back and casts them to SolidColorBrush, so putting
            // any other Brush type here would make that cast throw.
            this.Resources["ForwardFragmentBrush"] = System.Windows.Media.Brushes.DodgerBlue;
            this.Resources["BackwardFragmentBrush"] = System.Windows.Media.Brushes.SlateBlue;

            xic.GraphControl.XAxis.Title = "Time";
            xic.GraphControl.YAxis.Title = "Intensity";


            parentSpectrum.GraphControl.XAxis.Title = "m/z";
            parentSpectrum.GraphControl.YAxis.Title = "Intensity";

            
            fragmentSpectrum.GraphControl.XAxis.Title = "m/z";
            fragmentSpectrum.GraphControl.YAxis.Title = "Intensity";
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Null when there is no DataContext or it is of another type; UpdateGraphs and each Draw
        /// method check this before reading from it.
        /// </summary>
        public PeptideDetailViewModel ViewModel
        {
            get
            {
                return this.DataContext as PeptideDetailViewModel;
            }
        }
        #endregion

        #region Overriden Methods
        /// <summary>
        /// Returns a fixed caption instead of the type name.
        /// </summary>
        public override string ToString()
        {
            return "Peptide Inspector";
        }
        #endregion

        #region Public Methods
        public void UpdateGraphs()
        {
            // The ranges are read before the series are cleared so that a redraw of the same
            // peptide keeps the user's current zoom.
            var parentXICRange = xic.GraphControl.Series.VisibleXRange;
            var spectrumRange = parentSpectrum.GraphControl.Series.VisibleXRange;
            var fragmentRange = fragmentSpectrum.GraphControl.Series.VisibleXRange;

            xic.GraphControl.Series.Clear();
            xic.GraphControl.XAxis.Annotations.Clear();

            parentSpectrum.GraphControl.Series.Clear();

            // The peak labels on each fragment series are emptied before the series is removed;
            // the other two graphs only remove their series.
            foreach (var series in fragmentSpectrum.GraphControl.Series)
                series.PeakList.Clear();

            fragmentSpectrum.GraphControl.Series.Clear();
            fragmentSpectrum.GraphControl.XAxis.Annotations.Clear();

            if (ViewModel != null)
            {
                DrawParentXIC();
                DrawParentSpectrum();
                DrawFragmentSpectrum();

                // The ranges are restored only for a redraw of the same view model; after a
                // switch, the freshly drawn series keep their own extents.
                if (!_viewModelHasChanged)
                {
                    xic.GraphControl.Series.VisibleXRange = parentXICRange;
                    parentSpectrum.GraphControl.Series.VisibleXRange = spectrumRange;
                    fragmentSpectrum.GraphControl.Series.VisibleXRange = fragmentRange;
                }
                // Reset here so that the next redraw that is not caused by a data context change
                // restores the zoom again.
                _viewModelHasChanged = false;
            }
            else
            {
                // With no view model, all three graphs stay empty and show this placeholder title.
                xic.GraphTitle = "No peptide selected.";
                parentSpectrum.GraphTitle = "No peptide selected.";
                fragmentSpectrum.GraphTitle = "No peptide selected.";
            }
        }
        #endregion

        #region Private

        private void DrawParentXIC()
        {
            // Both the fill and border highlight colours are black, so every peak gets a black
            // border; only the selected peak gets a light gray label fill, and the rest stay
            // transparent.
            Color highlightFillColor = Colors.Black,
                highlightBorderColor = Colors.Black,
                highlightLabelColor = Colors.Transparent,
                labelColor = Colors.LightGray,
                labelBorderColor = Colors.LightGray;

            if (ViewModel?.CachedXIC != null)
            {
                var series = new XYDataSeries(ViewModel.CachedXIC);

                if (ViewModel?.XICPeaks != null)
                {
                    // Picks the peak whose RT is nearest the peptide's RT. For example, with a
                    // peptide at 20.0 and peaks at 19.5 and 20.3, the distances are 0.5 and 0.3,
                    // so the peak at 20.3 is chosen. OrderBy is stable, so on a tie the earlier
                    // peak wins. An empty list gives null, and then no peak is highlighted.
                    var selectedItem = ViewModel.XICPeaks.OrderBy(item => Math.Abs(item.RT - ViewModel.Peptide.RT)).FirstOrDefault();
                    for (int i = 0; i < ViewModel.XICPeaks.Count; i++)
                    {
                        var peak = ViewModel.XICPeaks[i];

                        bool isSelected = (peak == selectedItem);

                        var label = new MSPeakLabel(peak.RT, peak.Intensity,
                            string.Empty,
                            string.Empty,
                            true,
                            isSelected ? highlightFillColor : highlightBorderColor,      //border
                            isSelected ? labelColor : highlightLabelColor,        //label fill
                            labelBorderColor,
                            null, //Left Mouse
                            null)
                        {
                            IsHighlighted = isSelected
                        };

                        series.PeakList.Add(label);
                    }
                }


                series.VisualizationType = new LinePlotVisualization { Thickness = 1, Color = new SolidColorBrush(highlightFillColor) };

                // Shades the chromatogram between the peptide's StartRT and EndRT.
                series.Annotations.Add(new PeakAreaAnnotation(series, 0.1,
                    ViewModel.Peptide.StartRT,
                    ViewModel.Peptide.EndRT, 0));

                xic.GraphControl.Series.Add(series);
                // The title shows the peptide's monoisotopic mass rounded to 4 decimals.
                xic.GraphTitle = "Parent XIC " + Math.Round(ViewModel.Peptide.Peptide.MonoIsotopicMass, 4).ToString();
            }
            else
            {
                xic.GraphTitle = "No XIC found.";
            }
        }

        private void DrawParentSpectrum()
        {
            Color highlightFillColor = Colors.Black,
                highlightBorderColor = Colors.Black,
                highlightLabelColor = Colors.Transparent,
                labelColor = Colors.LightGray,
                labelBorderColor = Colors.LightGray;
            
            // Black at alpha 50 of 255, a faint outline colour for the theoretical isotope
            // rectangles.
            Color precursorColor = Color.FromArgb(50, 0, 0, 0);

            if (ViewModel?.CachedParentSpectrum != null)
            {
                var series = new XYDataSeries(ViewModel.CachedParentSpectrum);
                series.VisualizationType = new LinePlotVisualization { Thickness = 1, Color = new SolidColorBrush(highlightFillColor) };

                parentSpectrum.GraphControl.Series.Add(series);
                parentSpectrum.GraphTitle = "Parent Spectrum " + Math.Round(ViewModel.Peptide.StartRT, 2) + " - " + Math.Round(ViewModel.Peptide.EndRT, 2);


                if (ViewModel?.MS1Peaks != null)
                {
                    for (int i = 0; i < ViewModel.MS1Peaks.Count; i++)
                    {
                        var peak = ViewModel.MS1Peaks[i];

                        // A peak counts as observed when some observed peak's m/z lies within 1e-8
                        // of it, which in effect needs the same value. ObservedPeaks must be
                        // non-null here.
                        bool isSelected = ViewModel.ObservedPeaks.Any(item => Math.Abs(item.MZ - peak.MZ) < 1e-8);

                        var label = new MSPeakLabel(peak.MZ, peak.Intensity,
                            string.Empty,
                            string.Empty,
                            true,
                            isSelected ? highlightFillColor : highlightBorderColor,      //border
                            isSelected ? labelColor : highlightLabelColor,        //label fill
                            labelBorderColor ,
                            null, //Left Mouse
                            null)
                        {
                            IsHighlighted = isSelected
                        };

                        series.PeakList.Add(label);
                    }
                }

                // Clears the new series' annotations so that it carries only the isotope
                // rectangles added below.
                series.Annotations.Clear();

                // The rectangles are scaled against the largest observed intensity, so they are
                // drawn only when there is at least one observed peak.
                if (ViewModel?.ObservedPeaks.Any() == true)
                {
                    var maxIntensity = ViewModel?.ObservedPeaks.Max(item => item.Intensity) ?? 1;

                    // The box half-width gets smaller as the charge rises. For charge 3 it is 0.1
                    // / (1 + 1) = 0.05, and for charge 6 it is 0.1 / (2 + 1), about 0.033.
                    var dec = 0.1 / ((ViewModel.Peptide.Peptide.Charge / 3) + 1);
                    foreach (var peak in ViewModel.TheoreticalIsotopicProfile.Peaks)
                    {
                        // Theoretical peaks with a zero or negative m/z or intensity are skipped.
                        if (peak.MZ > 0 && peak.Intensity > 0)
                        {
                            // Each box spans m/z ± dec and treats the theoretical intensity as a
                            // percentage of the strongest observed peak. For example, an intensity
                            // of 50 with a maximum of 2,000,000 gives a box 1,000,000 tall. The
                            // first colour is fully transparent.
                            var annotation = new RectangleAnnotation(Color.FromArgb(0, 0, 0, 0), precursorColor, new Thickness(0.5), peak.MZ - dec, 0, peak.MZ + dec, peak.Intensity / 100 * maxIntensity);

                            series.Annotations.Add(annotation);
                        }
                    }
                }

                // The same target ranges are shaded on both expanded series below.
                var ranges = ViewModel.GetTargetExpandedRanges();

                // Expanded Spectrum
                var aggregate = ViewModel.GetAggregatedExpandedSpectrum();
                // The aggregated expanded spectrum is drawn in translucent red and skipped when
                // null.
                if (aggregate != null)
                {
                    var aggregateSeries = new XYDataSeries(aggregate);
                    aggregateSeries.VisualizationType = new LinePlotVisualization { Thickness = 2, Color = new SolidColorBrush(Color.FromArgb(200, Colors.IndianRed.R, Colors.IndianRed.G, Colors.IndianRed.B)) };

                    foreach (var range in ranges)
                        aggregateSeries.Annotations.Add(new PeakAreaAnnotation(aggregateSeries, 0.1, range.Minimum, range.Maximum, 0));

                    parentSpectrum.GraphControl.Series.Add(aggregateSeries);
                }

                // The target's own expanded spectrum is drawn in translucent blue, added after the
                // aggregate, and skipped when null.
                var mainScan = ViewModel.GetTargetExpandedSpectrum();
                if (mainScan != null)
                {
                    var mainScanSeries = new XYDataSeries(mainScan);
                    mainScanSeries.VisualizationType = new LinePlotVisualization { Thickness = 2, Color = new SolidColorBrush(Color.FromArgb(200, Colors.RoyalBlue.R, Colors.RoyalBlue.G, Colors.RoyalBlue.B)) };

                    foreach (var range in ranges)
                        mainScanSeries.Annotations.Add(new PeakAreaAnnotation(mainScanSeries, 0.1, range.Minimum, range.Maximum, 0));

                    parentSpectrum.GraphControl.Series.Add(mainScanSeries);
                }

            }
            else
            {
                parentSpectrum.GraphTitle = "No parent spectrum found.";
            }
        }

        private void DrawFragmentSpectrum()
        {
            Color highlightFillColor = Colors.RoyalBlue,
                labelBorderColor = Colors.White;
            // Color is a struct, so this sets alpha 100 of 255 only on this local copy and leaves
            // Colors.White unchanged.
            labelBorderColor.A = 100;


            Color mixedColor = Colors.White;
            mixedColor.A = 200;

            if (ViewModel?.CachedFragmentSpectrum != null)
            {
                var series = new XYDataSeries(ViewModel.CachedFragmentSpectrum);

                if (ViewModel?.FragmentLabels != null)
                {
                    for (int i = 0; i < ViewModel.FragmentLabels.Count; i++)
                    {
                        var peak = ViewModel.FragmentLabels[i].Item1;
                        var ion = ViewModel.FragmentLabels[i].Item2;

                        // When the tuple's third item is true, the peak is shown in magenta, which
                        // overrides the forward and backward ion colours.
                        Color fillColor = ViewModel.FragmentLabels[i].Item3 ? Colors.Magenta : 
                            (ion.IsForwardIon ? 
                            ((SolidColorBrush)Resources["ForwardFragmentBrush"]).Color : 
                            ((SolidColorBrush)Resources["BackwardFragmentBrush"]).Color);

                        // The label text is the ion name from GetFragmentLabel plus the charge
                        // sign, and every fragment label is drawn highlighted.
                        var label = new MSPeakLabel(peak.MZ, peak.Intensity,
                            GetFragmentLabel(ion),
                            GetChargeSymbol(ion.Charge),
                            false,
                            fillColor,      //border
                            labelBorderColor,        //label fill
                            mixedColor,
                            null, //Left Mouse
                            null)
                        {
                            IsHighlighted = true
                        };

                        series.PeakList.Add(label);
                    }
                }

                series.VisualizationType = new LinePlotVisualization { Thickness = 0.5, Color = new SolidColorBrush(highlightFillColor) };

                fragmentSpectrum.GraphControl.Series.Add(series);
                // The title shows the scan number, the RT to 2 decimals and the precursor mass to
                // 4 decimals.
                fragmentSpectrum.GraphTitle = "Fragment Spectrum #" + ViewModel.CachedFragmentSpectrum.StartScanNumber + " RT = " + 
                    Math.Round(ViewModel.CachedFragmentSpectrum.StartRT, 2) + " m/z = " + Math.Round(ViewModel.CachedFragmentSpectrum.PrecursorMass, 4);
            }
            else
            {
                fragmentSpectrum.GraphTitle = "No fragment spectrum found.";
            }
        }

        /// <summary>
        /// Builds the ion name as its letter plus its number, followed, when it has modifications,
        /// by their count and the first one's title. For example, a b ion numbered 5 with two
        /// modifications whose first title is "M" gives "b5_2*M". A type not listed below gives
        /// just the number.
        /// </summary>
        private string GetFragmentLabel(FragmentIon fragment)
        {
            string sequenceLabel = string.Empty;

            switch (fragment.Type)
            {
                case IonType.A:
                    sequenceLabel = "a";
                    break;

                case IonType.X:
                    sequenceLabel = "x";
                    break;

                case IonType.B:
                    sequenceLabel = "b";
                    break;

                case IonType.Y:
                    sequenceLabel = "y";
                    break;

                case IonType.C:
                    sequenceLabel = "c";
                    break;

                case IonType.Z:
                    sequenceLabel = "z";
                    break;

                case IonType.Parent:
                    sequenceLabel = "Parent";
                    break;
            }

            // Only the second item of each modification site tuple is used, and only the first
            // one's title appears in the label.
            var mods = fragment.ElementalModificationSites.Select(item => item.Item2).ToList();
            if (mods.Any())
            {
                return sequenceLabel + fragment.Number.ToString() + "_" + mods.Count.ToString() + "*" + mods.First().Title;
            }
            else
            {
                return sequenceLabel + fragment.Number.ToString();
            }
        }

        /// <summary>
        /// Only the sign is returned, not the magnitude, and a charge of zero is shown as "+".
        /// </summary>
        private string GetChargeSymbol(int charge)
        {
            if (charge >= 0)
                return "+";

            return "-";

        }
        /// <summary>
        /// Joins the sign and the number, so a charge of 2 gives "+2".
        /// </summary>
        private string FormatCharge(int charge)
        {
            return GetChargeSymbol(charge) + charge.ToString();
        }

        private void PeptideDetailViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Setting the DataContext to null or to another type does not redraw, so the graphs
            // keep their old content. The flag is set before UpdateGraphs so that the new peptide
            // is not shown with the old zoom ranges.
            if (e.NewValue != e.OldValue && e.NewValue is PeptideDetailViewModel)
            {
                _viewModelHasChanged = true;
                UpdateGraphs();
            }
        }
        #endregion

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A redraw from here leaves the flag unset, so the current zoom of each graph is kept.
            UpdateGraphs();
        }
    }
}
