/*
 * Window with one scatter plot of accepted run results, observed retention time on the x axis
 * against indexed retention time on the y axis, split into colored series by a grouping that the
 * view model selects. UpdateRTCorrelation groups all results by the chosen key, then builds one
 * series and one legend entry per group and writes the legend entries into the view model's
 * LegendItems collection. It runs once from the constructor and again whenever the data context or
 * a selection changes.
 */
using System;	
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CrossLink.Core.Domain;
using CrossLink.Modules.Validation.Controls;
using CrossLink.Modules.Validation.Controls.RetentionTimeNormalizationControl;
using CrossLink.Processing.Steps;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core.Extensions;
using Microsoft.Practices.Prism.Mvvm;
using ObriRia.Core.Domain.Alignment;

namespace CrossLink.Modules.Validation.Views
{
    /// <summary>
    /// Interaction logic for MassAccuracyPlotView.xaml
    /// </summary>
    public partial class RetentionTimeSummaryPlots : Window
    {
        private RTNormalizationVM ViewModel;

        #region Constructors

        public RetentionTimeSummaryPlots(RTNormalizationVM viewModel)
        {
            Owner = Application.Current.MainWindow;

            this.ViewModel = viewModel;
            this.DataContext = viewModel;
            // The handler is subscribed after DataContext is assigned, so that first assignment
            // does not trigger a redraw; the explicit call at the end of the constructor draws the
            // plot instead.
            this.DataContextChanged += this.ResultSummaryViewDataContextChanged;

            InitializeComponent();

            this.rtCorrelation.GraphControl.XAxis.Title = "RT (min)"; 
            this.rtCorrelation.GraphControl.YAxis.Title = "iRT"; 
            this.rtCorrelation.GraphControl.Title = "RT v. iRT"; 
            this.rtCorrelation.GraphControl.OptimizeByDisablingUserPlotInteraction = true;
            
            this.UpdateRTCorrelation();
        }

        #endregion

        #region Public Methods

        #endregion

        #region Private Methods

        private void ResultSummaryViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.UpdateRTCorrelation();
        }

        private void UpdateRTCorrelation() {
            this.rtCorrelation.GraphControl.Series.Clear();

			if (this.ViewModel == null)
			{
				return; 
			}

            ConcurrentDictionary<string, List<RunResult>> GroupedRRs;
            // Any selector text other than the four listed, null included, groups by sample
            // identifier. Keys become legend labels; for example, a charge of 3 gives the key
            // "z=3".
            switch (ViewModel.ChosenHueSelector) {
                case "State": GroupedRRs = LinqExtensions.ParallelGroupByToDictionary(ViewModel.Result.RunResults, x => x.Run.ProteinState.Name); break;
                case "FDR Class": GroupedRRs = LinqExtensions.ParallelGroupByToDictionary(ViewModel.Result.RunResults, x => CrimpFDR.GetFDRClassString(x.FDRClass)); break;
                case "Charge": GroupedRRs = LinqExtensions.ParallelGroupByToDictionary(ViewModel.Result.RunResults, x => "z=" + x.Charge); break;
                case "Type": GroupedRRs = LinqExtensions.ParallelGroupByToDictionary(ViewModel.Result.RunResults, x => ConvertType(x.LinkedPeptide.Type)); break;
                default: GroupedRRs = LinqExtensions.ParallelGroupByToDictionary(ViewModel.Result.RunResults, x => x.Sample.Identifier); break;
            }

            // The legend is rebuilt from scratch on every redraw, so it stays at one entry per
            // series.
            this.ViewModel.LegendItems.Clear(); 

            // Grouping uses every result, but each series keeps only accepted ones, so a group
            // with no accepted results still gets a legend entry and an empty series.
            foreach (var (index, field) in GroupedRRs.Enumerate()) {
                var rrs = field.Value;
                // Seeding Random with the group's position gives the same color for that position
                // on every redraw. The upper bound of Next is exclusive, so red stays within 0 to
                // 249, green within 0 to 244 and blue within 0 to 239.
                Random r = new Random(index);
                Color fieldColor = Color.FromRgb((byte)r.Next(0, 250), (byte)r.Next(0, 245), (byte)r.Next(0, 240));
                var series1 = this.CreateRTCorrelationSeries(rrs.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted), fieldColor);
                // The legend brush uses the opaque group color, while the plotted points use the
                // same color at alpha 125.
                ViewModel.LegendItems.Add(NewLegendEntry(new SolidColorBrush(fieldColor), field.Key));
                this.rtCorrelation.GraphControl.Series.Add(series1);
            }

            // Forces a layout pass, so the window measures the new series and legend right away.
            UpdateLayout(); 
        }

        private static (int, int) FindSharedPrefixSuffixLength(string left, string right) {
            var reversedLeft = new String(left.Reverse().ToArray());
            var reversedRight = new String(right.Reverse().ToArray());
            var leftUnreversed = reversedLeft;
            var rightUnreversed = reversedRight;
            int count = 0;
            int prefixLen= 0;
            int suffixLen = 0;
            bool prefixFinished = false;
            bool suffixFinished = false;
            while (count < left.Length && count < right.Length) {
                if (!prefixFinished && left[count] == right[count])
                    prefixLen++;
                else
                    prefixFinished = true;
                if (!suffixFinished && leftUnreversed[count] == rightUnreversed[count])
                    suffixLen++;
                else
                    suffixFinished = true;
                count++;
            }
            return (prefixLen, suffixLen);
        }

		/// <summary>
		/// Accepts any IPeptideLightable, which the run results passed in satisfy. RT and IndexedRT
		/// are appended in lockstep, so each index pairs one result's two values.
		/// </summary>
		private PointSeries CreateRTCorrelationSeries(IEnumerable<IPeptideLightable> rrs, Color color)
		{
			List<double> rtData = new List<double>();
			List<double> irtData = new List<double>();

			foreach (var rr in rrs)
			{
				irtData.Add(rr.IndexedRT);
				rtData.Add(rr.RT);
			}

			var color1 = Color.FromArgb((byte)125, color.R, color.G, color.B);

			var series1 = new PointSeries(rtData, irtData);
			var vis1 = new ScatterPlotVisualization { PointShape = PointShape.Circle, PointSize = 7.0 };
			vis1.Color = new SolidColorBrush(color1);
			vis1.DimmedPercentage = 0.5;

			series1.VisualizationType = vis1;
			return series1; 
		}

        /// <summary>
        /// Maps a link type to the label used as the grouping key under "Type". Any unlisted value
        /// returns an empty string, so those results share one group with an empty legend label.
        /// </summary>
        public static string ConvertType(CrossLinkType type) {
            switch (type) {
                case CrossLinkType.CleavedCrossLink: return "Cleaved XL";
                case CrossLinkType.CrossLinked: return "Crosslink";
                case CrossLinkType.DeadEnd: return "Mono-Link";
                case CrossLinkType.SelfLinked: return "Loop-Link";
                case CrossLinkType.Free: return "Free Pep.";
                case CrossLinkType.CrossLinkedPlusDeadEnd: return "XL + Mono";
                default: return "";
            }
        }

        #endregion

        /// <summary>
        /// Redraws from scratch, reading ChosenHueSelector again for the new grouping.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            this.UpdateRTCorrelation();
        }

        /// <summary>
        /// Each legend entry is a short 20-unit line stroked in the group color, next to a label
        /// that shows the group key.
        /// </summary>
        private StackPanel NewLegendEntry(Brush b, string label) {
            return new StackPanel {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = {
                    new Line { Stroke = b, StrokeThickness = 2.5, X1 = 0, X2 = 20, VerticalAlignment = VerticalAlignment.Center },
                    new Label { Content = label, VerticalAlignment = VerticalAlignment.Center }
                }
            };
        }


    }   
}
