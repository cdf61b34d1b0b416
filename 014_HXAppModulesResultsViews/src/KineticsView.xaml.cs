/*
 * Plots deuteration against labeling time for one peptide as lines, bubbles and error bars on an
 * embedded graph, with the target result set always drawn and a control set drawn when present. A
 * KineticsViewModel supplies the data and display settings through one-way bindings, which are
 * created when it becomes the DataContext. Any change to those dependency properties invalidates
 * the visual, and OnRender then rebuilds every graph series from scratch. Color changes also
 * rebuild a normal and a half-brightness brush per series group in Resources, and the drawing code
 * reads those brushes back by key. A run-results event from the event aggregator forces a redraw
 * only when it shares a replicate with the displayed results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Visualization;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core.Domain;
using SelvaTor.UI.Controls;
using System.ComponentModel.Composition;

namespace HXApp.Modules.Results.Views
{
	[Export]
	public partial class KineticsView : UserControl
	{
		/// <summary>
		/// Used only in the constructor, to subscribe to run-result updates.
		/// </summary>
		private readonly IEventAggregator _eventAggregator;

		#region DEPENDENCY PROPERY DECLARATION

		/// <summary>
		/// Every data and layout property below calls VisualMustChange on change, so any new value
		/// from the view model leads to a full redraw on the next render pass.
		/// </summary>
		public static readonly DependencyProperty ControlResultsProperty = DependencyProperty.Register("ControlResults", typeof(IList<DeuterationResult>), typeof(KineticsView), new UIPropertyMetadata(VisualMustChange));

		public static readonly DependencyProperty TargetResultsProperty = DependencyProperty.Register("TargetResults", typeof(IList<DeuterationResult>), typeof(KineticsView), new UIPropertyMetadata(VisualMustChange));

		/// <summary>
		/// The defaults apply until the bindings made in OnDataContextChanged supply values: bubble
		/// size 30, line thickness 2, error bars shown at 2 standard deviations, linear time scale,
		/// seconds.
		/// </summary>
		public static readonly DependencyProperty MaxBubbleSizeProperty = DependencyProperty.Register("MaxBubbleSize", typeof(double), typeof(KineticsView), new UIPropertyMetadata(30.0, VisualMustChange));

		public static readonly DependencyProperty LineThicknessProperty = DependencyProperty.Register("LineThickness", typeof(double), typeof(KineticsView), new UIPropertyMetadata(2.0, VisualMustChange));

		public static readonly DependencyProperty ShowErrorBarsProperty = DependencyProperty.Register("ShowErrorBars", typeof(bool), typeof(KineticsView), new UIPropertyMetadata(true, VisualMustChange));

		public static readonly DependencyProperty ErrorSdtevMultiplierProperty = DependencyProperty.Register("ErrorSdtevMultiplier", typeof(double), typeof(KineticsView), new UIPropertyMetadata(2.0, VisualMustChange));

		public static readonly DependencyProperty TimeScaleProperty = DependencyProperty.Register("TimeScale", typeof(KineticsTimeScale), typeof(KineticsView), new UIPropertyMetadata(KineticsTimeScale.Linear, VisualMustChange));

		public static readonly DependencyProperty TimeUnitProperty = DependencyProperty.Register("TimeUnit", typeof(KineticsTimeUnit), typeof(KineticsView), new UIPropertyMetadata(KineticsTimeUnit.Seconds, VisualMustChange));

		/// <summary>
		/// The color properties use ColorsChanged, which also rebuilds the brushes in Resources;
		/// DrawKinetics reads brushes from Resources, not from these properties.
		/// </summary>
		public static readonly DependencyProperty TargetColorProperty = DependencyProperty.Register("TargetColor", typeof(Color), typeof(KineticsView), new UIPropertyMetadata(Colors.RoyalBlue, ColorsChanged));

		public static readonly DependencyProperty ControlColorProperty = DependencyProperty.Register("ControlColor", typeof(Color), typeof(KineticsView), new UIPropertyMetadata(Colors.DarkRed, ColorsChanged));

		public static readonly DependencyProperty RescuedTargetColorProperty = DependencyProperty.Register("RescuedTargetColor", typeof(Color), typeof(KineticsView), new UIPropertyMetadata(Colors.Green, ColorsChanged));

		public static readonly DependencyProperty RescuedControlColorProperty = DependencyProperty.Register("RescuedControlColor", typeof(Color), typeof(KineticsView), new UIPropertyMetadata(Colors.DarkOrange, ColorsChanged));

		public static readonly DependencyProperty FinalTargetColorProperty = DependencyProperty.Register("FinalTargetColor", typeof(Color), typeof(KineticsView), new UIPropertyMetadata(Colors.Green, ColorsChanged));

		public static readonly DependencyProperty FinalControlColorProperty = DependencyProperty.Register("FinalControlColor", typeof(Color), typeof(KineticsView), new UIPropertyMetadata(Colors.DarkOrange, ColorsChanged));

		#endregion

		/// <summary>
		/// One plotted point: the x position after time conversion, the y average, the spread used
		/// for error bars and the bubble size ratio.
		/// </summary>
		private class ValueContainer
		{
			public ValueContainer(double labeling, double average, double standardDeviation, double ratio)
			{
				Labeling = labeling;
				Average = average;
				StandardDeviation = standardDeviation;
				// Clamps the ratio into [0, 1], so 1.3 becomes 1 and -0.2 becomes 0; a NaN ratio
				// stays NaN because Math.Max and Math.Min return NaN for NaN input.
				Ratio = Math.Min(Math.Max(ratio, 0), 1);
			}

			public double Labeling { get; }

			public double Average { get; }

			public double StandardDeviation { get; }

			public double Ratio { get; }
		}

		/// <summary>
		/// The order matters: the DataContext handler must be attached before DataContext is
		/// assigned, or the bindings in OnDataContextChanged would never be created for the
		/// injected view model.
		/// </summary>
		[ImportingConstructor]
		public KineticsView(KineticsViewModel viewModel, IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;

			DataContextChanged += OnDataContextChanged;

			// Fills Resources from the default color values before the markup is loaded, so the
			// brush keys that DrawKinetics casts to Brush exist before any binding delivers a
			// color.
			UpdateResourceColors();

			InitializeComponent();

			DataContext = viewModel;

			// ThreadOption.UIThread makes the handler run on the dispatcher thread, which reading
			// dependency properties and editing graph series require.
			_eventAggregator.GetEvent<RunResultsUpdated>().Subscribe(OnResultsUpdated, ThreadOption.UIThread);
		}

        #region PROPERTIES

        /// <summary>
        /// Exposes the graph inside the element named kinetics in markup.
        /// </summary>
        public MassSpecGraph.GraphControl GraphControl { get { return kinetics.GraphControl; } }

		#endregion
		public override string ToString() { return "Kinetics"; }

		/// <summary>
		/// Returns null when DataContext is anything other than a KineticsViewModel.
		/// </summary>
		public KineticsViewModel ViewModel { get { return DataContext as KineticsViewModel; } }

		/// <summary>
		/// The wrappers are private, but bindings target the public DependencyProperty fields, so
		/// outside code can still set these values.
		/// </summary>
		private IList<DeuterationResult> TargetResults
		{
			get { return (IList<DeuterationResult>)GetValue(TargetResultsProperty); }
			set { SetValue(TargetResultsProperty, value); }
		}

		private IList<DeuterationResult> ControlResults
		{
			get { return (IList<DeuterationResult>)GetValue(ControlResultsProperty); }
			set { SetValue(ControlResultsProperty, value); }
		}

		private double MaxBubbleSize
		{
			get { return (double)GetValue(MaxBubbleSizeProperty); }
			set { SetValue(MaxBubbleSizeProperty, value); }
		}

		private double LineThickness
		{
			get { return (double)GetValue(LineThicknessProperty); }
			set { SetValue(LineThicknessProperty, value); }
		}

		private bool ShowErrorBars
		{
			get { return (bool)GetValue(ShowErrorBarsProperty); }
			set { SetValue(ShowErrorBarsProperty, value); }
		}

		private double ErrorSdtevMultiplier
		{
			get { return (double)GetValue(ErrorSdtevMultiplierProperty); }
			set { SetValue(ErrorSdtevMultiplierProperty, value); }
		}

		private KineticsTimeScale TimeScale
		{
			get { return (KineticsTimeScale)GetValue(TimeScaleProperty); }
			set { SetValue(TimeScaleProperty, value); }
		}

		private KineticsTimeUnit TimeUnit
		{
			get { return (KineticsTimeUnit)GetValue(TimeUnitProperty); }
			set { SetValue(TimeUnitProperty, value); }
		}

		private Color TargetColor
		{
			get { return (Color)GetValue(TargetColorProperty); }
			set { SetValue(TargetColorProperty, value); }
		}

		private Color ControlColor
		{
			get { return (Color)GetValue(ControlColorProperty); }
			set { SetValue(ControlColorProperty, value); }
		}

		private Color RescuedTargetColor
		{
			get { return (Color)GetValue(RescuedTargetColorProperty); }
			set { SetValue(RescuedTargetColorProperty, value); }
		}

		private Color RescuedControlColor
		{
			get { return (Color)GetValue(RescuedControlColorProperty); }
			set { SetValue(RescuedControlColorProperty, value); }
		}

		private Color FinalTargetColor
		{
			get { return (Color)GetValue(FinalTargetColorProperty); }
			set { SetValue(FinalTargetColorProperty, value); }
		}

		private Color FinalControlColor
		{
			get { return (Color)GetValue(FinalControlColorProperty); }
			set { SetValue(FinalControlColorProperty, value); }
		}
		#region EVENTS

		/// <summary>
		/// Invalidating the visual schedules OnRender, and OnRender rebuilds the graph; nothing is
		/// redrawn synchronously here.
		/// </summary>
		private static void VisualMustChange(DependencyObject dp, DependencyPropertyChangedEventArgs args)
		{
			var temp = dp as KineticsView;

			if (temp != null && args.OldValue != args.NewValue)
			{
				temp.InvalidateVisual();
			}
		}

		/// <summary>
		/// The brushes are rebuilt before the invalidation, so the redraw reads the new brushes
		/// from Resources.
		/// </summary>
		private static void ColorsChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
		{
			var temp = dp as KineticsView;

			if (temp != null && args.OldValue != args.NewValue)
			{
				temp.UpdateResourceColors();
				temp.InvalidateVisual();
			}
		}

		/// <summary>
		/// Every render pass redraws all series, which covers changes to any of the dependency
		/// properties.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			UpdateGraphs(true);
		}

		#endregion

		#region DATACONTEXT CHANGED

		/// <summary>
		/// Binding paths resolve against the new view model. These bindings are only created when
		/// the new context is a KineticsViewModel.
		/// </summary>
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is KineticsViewModel)
			{
				SetBinding(TargetResultsProperty, new Binding("TargetDeuterationResults") { Mode = BindingMode.OneWay });
				SetBinding(ControlResultsProperty, new Binding("ControlDeuterationResults") { Mode = BindingMode.OneWay });

				SetBinding(MaxBubbleSizeProperty, new Binding("MaxBubbleSize") { Mode = BindingMode.OneWay });
				SetBinding(LineThicknessProperty, new Binding("LineThickness") { Mode = BindingMode.OneWay });
				SetBinding(ShowErrorBarsProperty, new Binding("ShowErrorBars") { Mode = BindingMode.OneWay });
				SetBinding(ErrorSdtevMultiplierProperty, new Binding("ErrorSdtevMultiplier") { Mode = BindingMode.OneWay });
				SetBinding(TimeScaleProperty, new Binding("TimeScale") { Mode = BindingMode.OneWay });
				SetBinding(TimeUnitProperty, new Binding("TimeUnit") { Mode = BindingMode.OneWay });
				SetBinding(TargetColorProperty, new Binding("TargetColor") { Mode = BindingMode.OneWay });
				SetBinding(ControlColorProperty, new Binding("ControlColor") { Mode = BindingMode.OneWay });
				SetBinding(RescuedTargetColorProperty, new Binding("RescuedTargetColor") { Mode = BindingMode.OneWay });
				SetBinding(RescuedControlColorProperty, new Binding("RescuedControlColor") { Mode = BindingMode.OneWay });
				SetBinding(FinalTargetColorProperty, new Binding("FinalTargetColor") { Mode = BindingMode.OneWay });
				SetBinding(FinalControlColorProperty, new Binding("FinalControlColor") { Mode = BindingMode.OneWay });
			}
		}

		#endregion
		/// <summary>
		/// Stores two brushes per color in Resources: the color itself and a darker one with each
		/// RGB channel halved and truncated, keeping alpha.
		/// </summary>
		private void UpdateResourceColors()
		{
			Resources["TargetColor"] = new SolidColorBrush(TargetColor);
			// For RoyalBlue (65, 105, 225) the dark brush is (32, 52, 112), because 32.5, 52.5 and
			// 112.5 are truncated by the byte cast.
			Resources["TargetDarkColor"] = new SolidColorBrush(Color.FromArgb(TargetColor.A, (byte)(TargetColor.R * 0.5), (byte)(TargetColor.G * 0.5), (byte)(TargetColor.B * 0.5)));

			Resources["ControlColor"] = new SolidColorBrush(ControlColor);
			Resources["ControlDarkColor"] = new SolidColorBrush(Color.FromArgb(ControlColor.A, (byte)(ControlColor.R * 0.5), (byte)(ControlColor.G * 0.5), (byte)(ControlColor.B * 0.5)));

			Resources["RescuedTargetColor"] = new SolidColorBrush(RescuedTargetColor);
			Resources["RescuedTargetDarkColor"] = new SolidColorBrush(Color.FromArgb(RescuedTargetColor.A, (byte)(RescuedTargetColor.R * 0.5), (byte)(RescuedTargetColor.G * 0.5), (byte)(RescuedTargetColor.B * 0.5)));

			Resources["RescuedControlColor"] = new SolidColorBrush(RescuedControlColor);
			Resources["RescuedControlDarkColor"] = new SolidColorBrush(Color.FromArgb(RescuedControlColor.A, (byte)(RescuedControlColor.R * 0.5), (byte)(RescuedControlColor.G * 0.5), (byte)(RescuedControlColor.B * 0.5)));

			Resources["FinalTargetColor"] = new SolidColorBrush(FinalTargetColor);
			Resources["FinalTargetDarkColor"] = new SolidColorBrush(Color.FromArgb(FinalTargetColor.A, (byte)(FinalTargetColor.R * 0.5), (byte)(FinalTargetColor.G * 0.5), (byte)(FinalTargetColor.B * 0.5)));

			Resources["FinalControlColor"] = new SolidColorBrush(FinalControlColor);
			Resources["FinalControlDarkColor"] = new SolidColorBrush(Color.FromArgb(FinalControlColor.A, (byte)(FinalControlColor.R * 0.5), (byte)(FinalControlColor.G * 0.5), (byte)(FinalControlColor.B * 0.5)));
		}
		/// <summary>
		/// OnRender passes true, so DrawKinetics gets false; the results event handler uses the
		/// default, so DrawKinetics gets true.
		/// </summary>
		private void UpdateGraphs(bool resultHasChanged = false) { DrawKinetics(!resultHasChanged); }

		#region GRAPH

		/// <summary>
		/// Rebuilds all graph series: it draws the selected measurement types for control and
		/// target, then adds an invisible series that fixes the plotted extents.
		/// </summary>
		private void DrawKinetics(bool keepXRange)
		{
			kinetics.GraphControl.YAxis.Title = GetYAxisLabel();
			// Series are cleared before the empty check, so with no data the graph shows only the
			// title "No results".
			kinetics.GraphControl.Series.Clear();
			// Empty means a null or empty target list, or target results that together hold no
			// replicate results.
			if (TargetResults == null || !TargetResults.Any() || !TargetResults.SelectMany(item => item.ReplicateResults).Any())
			{
				kinetics.GraphControl.Title = "No results";
				return;
			}
			// Sequence, charge and mass come from the first target result only.
			var seq = TargetResults.First().Peptide.Sequence;
			var charge = TargetResults.First().Peptide.Charge;
			var mass = TargetResults.First().Peptide.MonoIsotopicMass;
			// For mass 1234.567891 and charge 2 the title ends in "(1234.56789, +2)".
			kinetics.GraphControl.Title = $"{seq} ({mass.ToString("F5")}, {GetChargeSign(charge)}{charge})";
			var unit = TimeUnit == KineticsTimeUnit.Minutes ? "min" : "sec";
			switch (TimeScale)
			{
				case KineticsTimeScale.Log10:
					kinetics.GraphControl.XAxis.Title = "Log Time (" + unit + ")";
					break;
				case KineticsTimeScale.Ln:
					kinetics.GraphControl.XAxis.Title = "Ln Time (" + unit + ")";
					break;
				default:
					kinetics.GraphControl.XAxis.Title = "Time (" + unit + ")";
					break;
			}
			// Each selected type falls into one of three pairs, and each pair has its own target
			// and control brushes. For each type, control is drawn first (if present), then
			// target.
			foreach (var type in ViewModel.SelectedResultMeasurementTypes)
			{
				if (type == ResultDeuterationMeasurementType.MeasuredDeuteration || type == ResultDeuterationMeasurementType.PercentCorrectedDeuteration)
				{
					if (ControlResults != null && ControlResults.Any())
					{
						RenderKineticsResults(ControlResults, (Brush) Resources["ControlColor"], (Brush) Resources["ControlDarkColor"], type);
					}
					RenderKineticsResults(TargetResults, (Brush) Resources["TargetColor"], (Brush) Resources["TargetDarkColor"], type);
				}

				if (type == ResultDeuterationMeasurementType.RescuedDeuteration || type == ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration)
				{
					if (ControlResults != null && ControlResults.Any())
					{
						RenderKineticsResults(ControlResults, (Brush) Resources["RescuedControlColor"], (Brush) Resources["RescuedControlDarkColor"], type);
					}
					RenderKineticsResults(TargetResults, (Brush) Resources["RescuedTargetColor"], (Brush) Resources["RescuedTargetDarkColor"], type);
				}

				if (type == ResultDeuterationMeasurementType.FinalDeuteration || type == ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration)
				{
					if (ControlResults != null && ControlResults.Any())
					{
						RenderKineticsResults(ControlResults, (Brush) Resources["FinalControlColor"], (Brush) Resources["FinalControlDarkColor"], type);
					}
					RenderKineticsResults(TargetResults, (Brush) Resources["FinalTargetColor"], (Brush) Resources["FinalTargetDarkColor"], type);
				}
			}
			// Draw the background boundary box to get around graph's short comings.
			var xMin = TargetResults.Union(ControlResults ?? new List<DeuterationResult>()).Min(item => GetLabelingTime(item));
			var xMax = TargetResults.Union(ControlResults ?? new List<DeuterationResult>()).Max(item => GetLabelingTime(item));
			// The box will be 10% wider
			var xBuffer = Math.Max(0.2, 0.1 * (xMax - xMin));
			// 100 is used when any percent-corrected type is selected; otherwise the top is the
			// first target result's number of exchangeable hydrogens.
			double yMax = 100;
			if (!ViewModel.SelectedResultMeasurementTypes.Contains(ResultDeuterationMeasurementType.PercentCorrectedDeuteration) &&
			!ViewModel.SelectedResultMeasurementTypes.Contains(ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration) &&
			!ViewModel.SelectedResultMeasurementTypes.Contains(ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration))
			{
				yMax = TargetResults.First().NumExchangeableHydrogens;
			}
			// The two corner points span the x range plus the buffer and the y range from 0 to
			// yMax, so the graph's extents include this box.
			var annotationBoundary = new XYDataSeries(new SelvaTor.Core.Domain.XYData(new List<XYPoint>{
				new XYPoint(xMin - xBuffer, 0),
				new XYPoint(xMax + xBuffer, yMax)}));

			// Zero thickness and a transparent brush keep the box from being seen while it still
			// counts toward the extents.
			annotationBoundary.VisualizationType = new LinePlotVisualization
			{
				Thickness = 0,
				Color = new SolidColorBrush(Colors.Transparent)
			};

			kinetics.GraphControl.Series.Add(annotationBoundary);
		}

		/// <summary>
		/// Draws one result set as two lines, two bubble series and optional error bars. color1 is
		/// used for the first value of each pair and color2 (the darker brush from DrawKinetics)
		/// for the second.
		/// </summary>
		private void RenderKineticsResults(IList<DeuterationResult> results, Brush color1, Brush color2, ResultDeuterationMeasurementType measurementType)
		{
			var highData = new List<ValueContainer>();
			var lowData = new List<ValueContainer>();
			// Sorting by converted labeling time makes the line series connect points from left to
			// right.
			foreach (var result in results.OrderBy(item => GetLabelingTime(item)))
			{
				var values = result.GetExValues(measurementType);
				//Excluding measurements where deuteration is NaN from graph
				if (values != null && !double.IsNaN(values.Item1) && !double.IsNaN(values.Item2))
				{
					// The value tuple is read as follows: Item1 and Item2 are the plotted
					// averages, Item3 and Item4 their spreads, Item5 and Item6 the bubble ratios.
					highData.Add(new ValueContainer(GetLabelingTime(result), values.Item1, values.Item3, values.Item5));
					lowData.Add(new ValueContainer(GetLabelingTime(result), values.Item2, values.Item4, values.Item6));
				}
			}
			// The second-value line uses the darker brush; the first-value line is added after it.
			var lowSeries = new XYDataSeries(new SelvaTor.Core.Domain.XYData(lowData.Select(item => new XYPoint(item.Labeling, item.Average)).ToList())) { VisualizationType = new LinePlotVisualization { Thickness = LineThickness, Color = color2 } };
			kinetics.GraphControl.Series.Add(lowSeries);
			var highSeries = new XYDataSeries(new SelvaTor.Core.Domain.XYData(highData.Select(item => new XYPoint(item.Labeling, item.Average)).ToList())) { VisualizationType = new LinePlotVisualization { Thickness = LineThickness, Color = color1 } };
			kinetics.GraphControl.Series.Add(highSeries);

			// The series held in highBubbles plots lowData with color2, and lowBubbles plots
			// highData with color1. The z value is the clamped ratio, which together with
			// MaximumBubbleSize sets the bubble size.
			var highBubbles = new XYZDataSeries("Binomial 2 Bubble Series", lowData.Select(item => new XYZPoint(item.Labeling, item.Average, item.Ratio))) { VisualizationType = new BubblePlotVisualization { MaximumBubbleSize = MaxBubbleSize, Color = color2 } };
			kinetics.GraphControl.Series.Add(highBubbles);
			var lowBubbles = new XYZDataSeries("Binomial 1 Bubble Series", highData.Select(item => new XYZPoint(item.Labeling, item.Average, item.Ratio))) { VisualizationType = new BubblePlotVisualization { MaximumBubbleSize = MaxBubbleSize, Color = color1 } };
			kinetics.GraphControl.Series.Add(lowBubbles);
			// Each bar spans the average plus or minus the multiplier times the spread. For
			// example, average 3.0, spread 0.25 and multiplier 2 give a bar from 2.5 to 3.5.
			if (ShowErrorBars)
			{
				foreach (var item in lowData)
				{
					highBubbles.Annotations.Add(new ErrorBarAnnotation(Colors.Black, 0.5, 8, DashStyles.Solid, item.Labeling, item.Average + ErrorSdtevMultiplier * item.StandardDeviation, item.Average - ErrorSdtevMultiplier * item.StandardDeviation));
				}
				foreach (var item in highData)
				{
					lowBubbles.Annotations.Add(new ErrorBarAnnotation(Colors.Black, 0.5, 8, DashStyles.Solid, item.Labeling, item.Average + ErrorSdtevMultiplier * item.StandardDeviation, item.Average - ErrorSdtevMultiplier * item.StandardDeviation));

				}
			}
		}

		/// <summary>
		/// Uses the percent label when no view model is set, or when any percent-corrected type is
		/// selected, matching the 100 ceiling used in DrawKinetics.
		/// </summary>
		private string GetYAxisLabel()
		{
			if (ViewModel == null)
			{
				return "% Corrected Deuteration";
			}
			if (ViewModel.SelectedResultMeasurementTypes.Contains(ResultDeuterationMeasurementType.PercentCorrectedDeuteration) ||
				ViewModel.SelectedResultMeasurementTypes.Contains(ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration) ||
				ViewModel.SelectedResultMeasurementTypes.Contains(ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration))
			{
				return "% Corrected Deuteration";
			}
			return "Deuteration";
		}

		/// <summary>
		/// Converts a stored labeling time to an x coordinate in the current unit and scale.
		/// </summary>
		private double GetLabelingTime(DeuterationResult result)
		{
			// A zero time maps to 0 on every scale; without this check the log scales would
			// produce negative infinity.
			if (result.Labeling.LabelingTime == 0)
			{
				return 0;
			}
			// Multiplies by 60 for Seconds and by 1 for Minutes. A stored 0.5 in Seconds gives 30
			// on the linear scale, about 1.477 on Log10 and about 3.401 on Ln; a negative time
			// gives NaN on either log scale.
			var secondsMultiplier = TimeUnit == KineticsTimeUnit.Seconds ? 60.0 : 1.0;
			switch (TimeScale)
			{
				case KineticsTimeScale.Log10:
					return Math.Log10(result.Labeling.LabelingTime * secondsMultiplier);
				case KineticsTimeScale.Ln:
					return Math.Log(result.Labeling.LabelingTime * secondsMultiplier);
				default:
					return result.Labeling.LabelingTime * secondsMultiplier;
			}
		}

		/// <summary>
		/// Intersect uses default equality between the displayed replicate results and the updated
		/// runs. The redraw here is immediate rather than waiting for a render pass.
		/// </summary>
		private void OnResultsUpdated(IList<RunResult> runResults)
		{
			if ((TargetResults != null && TargetResults.SelectMany(item => item.ReplicateResults).Intersect(runResults).Any()) ||
				(ControlResults != null && ControlResults.SelectMany(item => item.ReplicateResults).Intersect(runResults).Any()))
			{
				UpdateGraphs();
			}
		}

		#endregion

		/// <summary>
		/// When Return is pressed, pushes the text box's current Text to its binding source without
		/// waiting for focus to leave. Other keys, and text boxes without a Text binding, are
		/// ignored.
		/// </summary>
		private void TextBox_KeyEnterUpdate(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				var textBox = (TextBox)sender;
				var dp = TextBox.TextProperty;
				var bindingExpression = BindingOperations.GetBindingExpression(textBox, dp);
				if (bindingExpression != null)
				{
					bindingExpression.UpdateSource();
				}
			}
		}

		/// <summary>
		/// Zero and positive charges get "+"; the title then adds the charge value itself after
		/// this sign.
		/// </summary>
		private string GetChargeSign(int charge)
		{
			return (charge < 0) ? "-" : "+";
		}
	}
}
