/*
 * Draws three graphs for a peptide spectrum match view model: the parent ion chromatogram, the
 * parent spectrum with outlines of the theoretical isotopic profile, and the fragment spectrum
 * with annotated fragment ions. When the data context becomes a
 * PeptideSpectrumMatchDetailViewModel, the handler marks the model as changed, resizes the MS1 and
 * MS2 grid rows, and calls UpdateGraphs. UpdateGraphs clears the graphs and then calls the three
 * draw methods in turn. Each draw method reads cached data from the view model and sets a fallback
 * title when that data is null. Visible x ranges carry over between redraws of the same model but
 * are dropped after a model change.
 */
namespace Proteomics.Modules.Results.Views
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Proteomics.Core.Domain;

    using SelvaTor.Core.Domain;
    using SelvaTor.UI.Controls;

    using MassSpecGraph.Axis;
        using MassSpecGraph.Series;
    using MassSpecGraph.Series.Annotation;
    using MassSpecGraph.Series.Label;
    using MassSpecGraph.Series.Visualization;

    using ObriRia.Core.Domain;

    /// <summary>
    /// Interaction logic for PeptideSpectrumMatchDetailView.xaml
    /// </summary>
    [Export]
    public partial class PeptideSpectrumMatchDetailView : UserControl
    {
        /// <summary>
        /// Set by the data context handler just before UpdateGraphs runs, and cleared by
        /// UpdateGraphs once it has drawn, so only the first redraw after a model change skips
        /// restoring the previous zoom.
        /// </summary>
        private bool _viewModelHasChanged;

        /// <summary>
        /// Last row visibility applied by ResizePartitions. Both start true, so for the first model
        /// a row height is written only when that model's flag is false, and afterwards only when
        /// the flag differs from the last one applied.
        /// </summary>
        private bool _lastHasMS1Data;
        private bool _lastHasMS2Data;

        public PeptideSpectrumMatchDetailView()
        {
            // InitializeComponent creates the named XAML elements, so it must run before the axis
            // titles below are set on xic, parentSpectrum and fragmentSpectrum.
            this.InitializeComponent();
            this.DataContextChanged += PeptideSpectrumMatchDetailViewDataContextChanged;

            this.xic.GraphControl.XAxis.Title = "Time";
            this.xic.GraphControl.YAxis.Title = "Intensity";

            this.parentSpectrum.GraphControl.XAxis.Title = "m/z";
            this.parentSpectrum.GraphControl.YAxis.Title = "Intensity";

            this.fragmentSpectrum.GraphControl.XAxis.Title = "m/z";
            this.fragmentSpectrum.GraphControl.YAxis.Title = "Intensity";

            this._lastHasMS1Data = true;
            this._lastHasMS2Data = true;
        }

        /// <summary>
        /// Returns null when the data context is unset or of another type. UpdateGraphs and the
        /// draw methods test for that, while ResizePartitions relies on its caller having checked
        /// the type.
        /// </summary>
        public PeptideSpectrumMatchDetailViewModel ViewModel 
        {
            get { return this.DataContext as PeptideSpectrumMatchDetailViewModel; }
        }

        public override string ToString()
        {
            return "PSM Inspector";
        }

        /// <summary>
        /// Rebuilds all three graphs from the current view model. When it is called without a
        /// preceding data context change, the flag is false and the prior visible ranges are put
        /// back after drawing.
        /// </summary>
        public void UpdateGraphs()
        {
            // Preserve visible ranges to make UI a little more consistent.
            var xicVisibleRange = this.xic.GraphControl.Series.VisibleXRange;
            // The ranges are captured here, before Clear, so they can be reapplied to the new
            // series once drawing is done.
            var parentSpectrumVisibleRange = this.parentSpectrum.GraphControl.Series.VisibleXRange;
            var fragmentSpectrumVisibleRange = this.fragmentSpectrum.GraphControl.Series.VisibleXRange;

            // Reset things.
            this.xic.GraphControl.Series.Clear();
            this.xic.GraphControl.XAxis.Annotations.Clear();

            this.parentSpectrum.GraphControl.Series.Clear();

            // Each fragment series has its peak labels emptied before the series collection itself
            // is cleared.
            foreach (var series in this.fragmentSpectrum.GraphControl.Series)
            {
                series.PeakList.Clear();
            }

            this.fragmentSpectrum.GraphControl.Series.Clear();
            this.fragmentSpectrum.GraphControl.XAxis.Annotations.Clear();

            if (this.ViewModel != null)
            {
                this.DrawParentXIC();
                this.DrawParentSpectrum();
                this.DrawFragmentSpectrum();

                // Restore visible ranges.
                if (!_viewModelHasChanged)
                {
                    this.xic.GraphControl.Series.VisibleXRange = xicVisibleRange;
                    this.parentSpectrum.GraphControl.Series.VisibleXRange = parentSpectrumVisibleRange;
                    this.fragmentSpectrum.GraphControl.Series.VisibleXRange = fragmentSpectrumVisibleRange;
                }
                // Resetting the flag here means later calls to UpdateGraphs for the same model
                // keep the user's zoom.
                _viewModelHasChanged = false;
            }
            else
            {
                // With no model, no series are added, and each graph shows only this title.
                this.xic.GraphTitle = "No peptide selected.";
                this.parentSpectrum.GraphTitle = "No peptide selected.";
                this.fragmentSpectrum.GraphTitle = "No peptide selected.";
            }
        }

        private void DrawParentXIC()
        {
            var pointColor = Colors.Black;
            System.Windows.Media.Color peakLabelTextColor = pointColor;
            System.Windows.Media.Color peakLabelBackgroundColor = Colors.Transparent;
            System.Windows.Media.Color peakLabelBorderColor = Colors.LightGray;

            // The XIC series is built only when the view model supplies a cached chromatogram.
            // Labels are then added one per chromatographic peak, placed at its retention time and
            // intensity, with no text besides the mass label.
            if (this.ViewModel?.CachedXIC != null)
            {
                XYDataSeries xicSeries = new XYDataSeries(ViewModel.CachedXIC);
                LinePlotVisualization xicVisualization = new LinePlotVisualization
                {
                    Color = new SolidColorBrush(pointColor),
                    Thickness =1
                };

                if (this.ViewModel?.XICPeaks != null)
                {
                    for (int j = 0; j < ViewModel.XICPeaks.Count; j++)
                    {
                        ChromatographicPeak chromatographPeak = ViewModel.XICPeaks[j];
                        var label = new MSPeakLabel(
                            x: chromatographPeak.RT, y: chromatographPeak.Intensity,
                            label: string.Empty, chargeLabel: string.Empty,
                            includeMassLabel: true,
                            foregroundColor: peakLabelTextColor, backgroundColor: peakLabelBackgroundColor, selectedColor: peakLabelBorderColor)
                        {
                            IsHighlighted = false,
                        };
                        xicSeries.PeakList.Add(label);
                    }
                }

                xicSeries.VisualizationType = xicVisualization;
                this.xic.GraphControl.Series.Add(xicSeries);
                // The title shows the monoisotopic mass rounded to four decimals, so 1234.56789
                // becomes "Parent XIC 1234.5679".
                this.xic.GraphTitle = "Parent XIC " + Math.Round(ViewModel.PeptideSpectrumMatch.MonoIsotopicMass, 4).ToString();
            }
            else
            {
                this.xic.GraphTitle = "No XIC found.";
            }
        }

        private void DrawParentSpectrum()
        {
            var spectrumColor = Colors.Black;
            System.Windows.Media.Color peakLabelTextColor = spectrumColor;
            System.Windows.Media.Color peakLabelBackgroundColor = Colors.Transparent;
            System.Windows.Media.Color peakLabelBorderColor = Colors.LightGray;

            // An alpha of 50 out of 255 draws the isotope outlines as faint black over the
            // measured trace.
            System.Windows.Media.Color isomassColor = Color.FromArgb(50, 0, 0, 0);

            if (this.ViewModel?.CachedParentSpectrum != null)
            {
                XYDataSeries ms1Series = new XYDataSeries(ViewModel.CachedParentSpectrum);
                LinePlotVisualization ms1Visualization = new LinePlotVisualization
                {
                    Color = new SolidColorBrush(spectrumColor),
                    Thickness = 1
                };
                ms1Series.VisualizationType = ms1Visualization;
                this.parentSpectrum.GraphControl.Series.Add(ms1Series);
                // The title gives the spectrum's start and end retention times, each rounded to
                // two decimals.
                this.parentSpectrum.GraphTitle = "Parent Spectrum " + Math.Round(ViewModel.CachedParentSpectrum.StartRT, 2).ToString() + " - " + Math.Round(ViewModel.CachedParentSpectrum.EndRT, 2).ToString();

                if (this.ViewModel?.MS1Peaks != null)
                {
                    for (int j = 0; j < ViewModel.MS1Peaks.Count; j++)
                    {
                        MSPeak spectrumPeak = ViewModel.MS1Peaks[j];
                        var label = new MSPeakLabel(
                            x: spectrumPeak.MZ, y: spectrumPeak.Intensity,
                            label: string.Empty, chargeLabel: string.Empty,
                            includeMassLabel: true,
                            foregroundColor: peakLabelTextColor, backgroundColor: peakLabelBackgroundColor, selectedColor: peakLabelBorderColor)
                        {
                            IsHighlighted = false,
                        };
                        ms1Series.PeakList.Add(label);
                    }
                }

                ms1Series.Annotations.Clear();

                var simMasses = new List<double>();
                var simIntensities = new List<double>();
                // Profile intensities are percentages of the most intense isotope, so outline
                // heights are scaled to the spectrum's highest point. An empty or null Y set falls
                // back to 1, since Max would throw on an empty set.
                var ymax = ViewModel.CachedParentSpectrum.YValues?.Any() == true ? ViewModel.CachedParentSpectrum.YValues.Max() : 1.0;

                foreach (var element in ViewModel.TheoreticalIsotopicProfile.Peaks)
                {
                    simMasses.Add(element.MZ);
                    simIntensities.Add(element.Intensity / 100.0);
                }

                // Half-width in m/z of each isotope box. It does not grow as charge rises, giving
                // narrower boxes at higher charge, where isotope peaks lie closer together in m/z.
                double delta2 = 0.1 / (ViewModel.PeptideSpectrumMatch.Charge / 3 + 1);

                // One box is drawn per isotope with positive m/z and intensity. It spans MZ ±
                // delta2 and rises from zero to the isotope's intensity taken as a fraction of 100
                // times ymax, so an isotope at 60 with ymax 2000 gives a box 1200 high.
                foreach (var element in ViewModel.TheoreticalIsotopicProfile.Peaks)
                {
                    if (element.MZ > 0 && element.Intensity > 0)
                    {
                        var annotation = new RectangleAnnotation(
                            Color.FromArgb(0, 0, 0, 0),
                            isomassColor,
                            new Thickness(0.5),
                            element.MZ - delta2,
                            0,
                            element.MZ + delta2,
                            (element.Intensity / 100.0 * ymax));
                        ms1Series.Annotations.Add(annotation);
                    }
                }
            }
            else
            {
                this.parentSpectrum.GraphTitle = "No parent spectrum found.";
            }
        }

        private void DrawFragmentSpectrum()
        {
            var spectrumColor = Colors.RoyalBlue;

            var uselessColor = Colors.Black;
            System.Windows.Media.Color peakLabelTextColor = uselessColor;
            System.Windows.Media.Color peakLabelBackgroundColor = Colors.Transparent;
            System.Windows.Media.Color peakLabelBorderColor = Colors.LightGray;

            var labelColor = Colors.RoyalBlue;
            var noTransitionPeakLabelColor = Colors.DeepPink;
            var peakLineColor = Colors.LightGray;
            peakLineColor.A = 200;
            var peakLabelColor = Colors.LightGray;

            // The fragment spectrum is drawn in royal blue. Detected peaks get plain labels, while
            // matched fragment peaks get highlighted labels showing the ion name and charge sign.
            if (this.ViewModel?.CachedFragmentSpectrum != null)
            {
                var spectrumSeries = new XYDataSeries(ViewModel.CachedFragmentSpectrum);
                LinePlotVisualization spectrumVisualization = new LinePlotVisualization
                {
                    Color = new SolidColorBrush(spectrumColor),
                    Thickness = 1
                };

                // Each peak placed in FragmentLabels was removed from MS2Peaks by the view model,
                // so it is not labeled a second time by this loop.
                if (this.ViewModel.MS2Peaks != null)
                {
                    for (int j = 0; j < this.ViewModel.MS2Peaks.Count; j++)
                    {
                        MSPeak spectrumPeak = this.ViewModel.MS2Peaks[j];
                        var label = new MSPeakLabel(
                            x: spectrumPeak.MZ, y: spectrumPeak.Intensity,
                            label: string.Empty, chargeLabel: string.Empty,
                            includeMassLabel: true,
                            foregroundColor: peakLabelTextColor, backgroundColor: peakLabelBackgroundColor, selectedColor: peakLabelBorderColor)
                        {
                            IsHighlighted = false,
                        };
                        spectrumSeries.PeakList.Add(label);
                    }
                }

                if (this.ViewModel?.FragmentLabels != null)
                {
                    for (int j = 0; j < this.ViewModel.FragmentLabels.Count; j++)
                    {
                        MSPeak spectrumPeak = this.ViewModel.FragmentLabels[j].Item1;
                        FragmentIon fragment = this.ViewModel.FragmentLabels[j].Item2;
                        var label = new MSPeakLabel(
                            x: spectrumPeak.MZ, y: spectrumPeak.Intensity,
                            label: GetFragmentLabel(fragment),
                            chargeLabel: GetChargeSymbol(fragment.Charge),
                            includeMassLabel: true,
                            foregroundColor: this.ViewModel.IsTransition(fragment) ? labelColor : noTransitionPeakLabelColor, backgroundColor: peakLabelColor, selectedColor: peakLineColor)
                        {
                            IsHighlighted = true,
                        };
                        spectrumSeries.PeakList.Add(label);
                    }
                }

                spectrumSeries.VisualizationType = spectrumVisualization;
                this.fragmentSpectrum.GraphControl.Series.Add(spectrumSeries);
                // The title gives the scan number, the retention time rounded to two decimals and
                // the precursor mass rounded to four.
                this.fragmentSpectrum.GraphTitle = "Fragment Spectrum #" + ViewModel.CachedFragmentSpectrum.StartScanNumber.ToString() + " RT = " + Math.Round(ViewModel.CachedFragmentSpectrum.StartRT, 2).ToString() + " m/z = " + Math.Round(ViewModel.CachedFragmentSpectrum.PrecursorMass, 4).ToString();
            }
            else
            {
                this.fragmentSpectrum.GraphTitle = "No fragment spectrum found.";
            }
        }

        /// <summary>
        /// Builds the ion letter and number, adding the count of modification sites and the first
        /// site's rule title when there are any. A y ion numbered 7 with two sites whose first rule
        /// is titled "Ox" gives "y7_2*Ox", and with no sites just "y7". Types not listed in the
        /// switch leave the letter empty, so only the number remains.
        /// </summary>
        private string GetFragmentLabel(FragmentIon fragment)
        {
            string name = string.Empty;
            switch (fragment.Type)
            {
                case IonType.A:
                    name = "a";
                    break;
                case IonType.X:
                    name = "x";
                    break;
                case IonType.B:
                    name = "b";
                    break;
                case IonType.Y:
                    name = "y";
                    break;
                case IonType.C:
                    name = "c";
                    break;
                case IonType.Z:
                    name = "z";
                    break;
                case IonType.Parent:
                    name = "Parent";
                    break;
            }

            var labels = fragment.ElementalModificationSites.Select(item => item.Item2).ToList<AminoAcidModificationRule>();
            
            if (labels.Any())
            {
                return name + fragment.Number.ToString() + "_" + labels.Count.ToString() + "*" + labels.First().Title;
            }
            else
            {
                return name + fragment.Number.ToString();
            }
        }

        /// <summary>
        /// Zero and positive charges both give "+"; only negative charges give "-".
        /// </summary>
        private string GetChargeSymbol(int charge)
        {
            if (charge >= 0)
            {
                return "+";
            }
            else
            {
                return "-";
            }
        }

        /// <summary>
        /// Puts the sign before the charge's own text, so a charge of 2 becomes "+2".
        /// </summary>
        private string FormatCharge(int charge)
        {
            return this.GetChargeSymbol(charge) + charge.ToString();
        }

        private void PeptideSpectrumMatchDetailViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a new value of the view model type triggers a redraw. Clearing the data context
            // or setting another type leaves the graphs as they were. The flag is set before
            // UpdateGraphs, so that redraw drops the old model's zoom.
            if (e.NewValue != e.OldValue && e.NewValue is PeptideSpectrumMatchDetailViewModel)
            {
                this._viewModelHasChanged = true;
                ResizePartitions();
                UpdateGraphs();
            }
        }

        /// <summary>
        /// Shows a data row at 5* star height or collapses it to zero height, writing the row only
        /// when its flag changed since the last write.
        /// </summary>
        private void ResizePartitions()
        {
            if (ViewModel.HasMS1Data != _lastHasMS1Data)
            {
                _lastHasMS1Data = ViewModel.HasMS1Data;
                ms1Row.Height = ViewModel.HasMS1Data ? new GridLength(5, GridUnitType.Star) : new GridLength(0);
            }
            if (ViewModel.HasMS2Data != _lastHasMS2Data)
            {
                _lastHasMS2Data = ViewModel.HasMS2Data;
                ms2Row.Height = ViewModel.HasMS2Data ? new GridLength(5, GridUnitType.Star) : new GridLength(0);
            }
        }
    }
}
