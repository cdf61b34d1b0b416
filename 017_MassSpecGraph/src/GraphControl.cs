/*
 * Provides a templated WPF control that plots a DataSeriesCollection against X and Y LinearAxis
 * objects and can export the plot as an image file. OnApplyTemplate looks up five named
 * ContentControl parts and fills them with a plot canvas, two axis controls and a header, all
 * built from the property values current at that moment, then points both axes at the series
 * collection. Four boolean properties are not drawn by this class; their change callbacks pass the
 * new value on to the Series collection instead. GetImage lays out and renders an off-screen clone
 * inside a Viewbox, and SaveImage encodes that bitmap to a file.
 */
namespace MassSpecGraph
{
    using MassSpecGraph.Axis;
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Visualization;
    using MassSpecGraph.UI;
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// The template must name these five ContentControls; OnApplyTemplate fetches each one by name
    /// and replaces its content, so renaming a part in the style breaks the lookup.
    /// </summary>
    [TemplatePart(Name = "PART_YAxis", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_XAxis", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_Plot", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_Header", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_SeriesSelection", Type = typeof(ContentControl))]
    public class GraphControl : System.Windows.Controls.Control
    {
        /// <summary>
        /// Defaults to an empty string; the callback pushes later changes into an already built
        /// header, while the first value reaches the header through OnApplyTemplate.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(GraphControl), new PropertyMetadata(string.Empty, new PropertyChangedCallback(TitlePropertyChangedCallback)));
        public static readonly DependencyProperty TitleFontFamilyProperty = DependencyProperty.Register("TitleFontFamily", typeof(FontFamily), typeof(GraphControl), new PropertyMetadata(new FontFamily("Calibri")));
        public static readonly DependencyProperty TitleFontSizeProperty = DependencyProperty.Register("TitleFontSize", typeof(int), typeof(GraphControl), new PropertyMetadata(14));
        public static readonly DependencyProperty TitleColorProperty = DependencyProperty.Register("TitleColor", typeof(Brush), typeof(GraphControl), new PropertyMetadata(Brushes.Black));
        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register("XAxis", typeof(LinearAxis), typeof(GraphControl), new PropertyMetadata(null));
        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register("YAxis", typeof(LinearAxis), typeof(GraphControl), new PropertyMetadata(null));
        /// <summary>
        /// Registered with a null default, but the instance constructor always assigns a fresh
        /// collection, so the change callbacks can dereference Series without a check.
        /// </summary>
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register("Series", typeof(DataSeriesCollection), typeof(GraphControl), new PropertyMetadata(null));
        public static readonly DependencyProperty IsPlotSelectionEnabledProperty = DependencyProperty.Register("IsPlotSelectionEnabled", typeof(bool), typeof(GraphControl), new PropertyMetadata(false, new PropertyChangedCallback(IsPlotSelectionEnabledPropertyChangedCallback)));
        public static readonly DependencyProperty KeepSelectionVisibleProperty = DependencyProperty.Register("KeepSelectionVisible", typeof(bool), typeof(GraphControl), new PropertyMetadata(false, new PropertyChangedCallback(KeepSelectionVisiblePropertyChangedCallback)));
        public static readonly DependencyProperty ShowSelectedPeakPopupProperty = DependencyProperty.Register("ShowSelectedPeakPopup", typeof(bool), typeof(GraphControl), new PropertyMetadata(false, new PropertyChangedCallback(ShowSelectedPeakPopupCallback)));
        public static readonly DependencyProperty ShowIonSeriesLabelsProperty = DependencyProperty.Register("ShowIonSeriesLabels", typeof(bool), typeof(GraphControl), new PropertyMetadata(false, new PropertyChangedCallback(ShowIonSeriesLabelsCallback)));
        /// <summary>
        /// This property, LabelArrangement and OptimizeByDisablingUserPlotInteraction have no
        /// change callback; they are read only in OnApplyTemplate, so changing them later has no
        /// effect until the template is applied again.
        /// </summary>
        public static readonly DependencyProperty ShowSeriesSelectionBoxProperty = DependencyProperty.Register("ShowSeriesSelectionBox", typeof(bool), typeof(GraphControl), new PropertyMetadata(false));
        public static readonly DependencyProperty LabelArrangementProperty = DependencyProperty.Register("LabelArrangement", typeof(LabelArrangement), typeof(GraphControl), new PropertyMetadata(LabelArrangement.OnData));
        public static readonly DependencyProperty OptimizeByDisablingUserPlotInteractionProperty = DependencyProperty.Register("OptimizeByDisablingUserPlotInteraction", typeof(bool), typeof(GraphControl), new PropertyMetadata(false));

        static GraphControl()
        {
            // Makes WPF look up the default style keyed by this type, which is where the template
            // holding the PART_ elements comes from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GraphControl), new FrameworkPropertyMetadata(typeof(GraphControl)));
        }

        public GraphControl()
        {
            // Each instance gets its own collection; a shared default in the property metadata
            // would make every control plot the same series.
            Series = new DataSeriesCollection();
        }

        /// <summary>
        /// Builds a second control for off-screen rendering. The new collection holds the same
        /// series objects, and the axes, title brush and font family are the same references, so
        /// changes made through the clone's series items or axes also reach this control.
        /// </summary>
        internal GraphControl Clone()
        {
            var clone = new GraphControl();
            // A separate collection lets GetImage set collection-level values such as PeakFontSize
            // and the visible ranges on the clone without changing this control's collection.
            clone.Series = new DataSeriesCollection();
            foreach (var serie in Series)
            {
                clone.Series.Add(serie);
            }

            clone.XAxis = XAxis;
            clone.YAxis = YAxis;

            clone.Title = Title;
            clone.TitleFontFamily = TitleFontFamily;
            clone.TitleFontSize = TitleFontSize;
            clone.TitleColor = TitleColor;
            return clone;
        }

        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
            }
        }

        public FontFamily TitleFontFamily
        {
            get
            {
                return (FontFamily)GetValue(TitleFontFamilyProperty);
            }
            set
            {
                SetValue(TitleFontFamilyProperty, value);
            }
        }

        public int TitleFontSize
        {
            get
            {
                return (int)GetValue(TitleFontSizeProperty);
            }
            set
            {
                SetValue(TitleFontSizeProperty, value);
            }
        }

        public Brush TitleColor
        {
            get
            {
                return (Brush)GetValue(TitleColorProperty);
            }
            set
            {
                SetValue(TitleColorProperty, value);
            }
        }

        public LinearAxis XAxis
        {
            get
            {
                return (LinearAxis)GetValue(XAxisProperty);
            }
            set
            {
                SetValue(XAxisProperty, value);
            }
        }

        public LinearAxis YAxis
        {
            get
            {
                return (LinearAxis)GetValue(YAxisProperty);
            }
            set
            {
                SetValue(YAxisProperty, value);
            }
        }

        public DataSeriesCollection Series
        {
            get
            {
                return (DataSeriesCollection)GetValue(SeriesProperty);
            }
            set
            {
                SetValue(SeriesProperty, value);
            }
        }

        public bool IsPlotSelectionEnabled
        {
            get
            {
                return (bool)GetValue(IsPlotSelectionEnabledProperty);
            }
            set
            {
                SetValue(IsPlotSelectionEnabledProperty, value);
            }
        }

        public bool KeepSelectionVisible
        {
            get
            {
                return (bool)GetValue(KeepSelectionVisibleProperty);
            }
            set
            {
                SetValue(KeepSelectionVisibleProperty, value);
            }
        }

        public bool ShowIonSeriesLabels
        {
            get
            {
                return (bool)GetValue(ShowIonSeriesLabelsProperty);
            }
            set
            {
                SetValue(ShowIonSeriesLabelsProperty, value);
            }
        }

        public bool ShowSeriesSelectionBox
        {
            get
            {
                return (bool)GetValue(ShowSeriesSelectionBoxProperty);
            }
            set
            {
                SetValue(ShowSeriesSelectionBoxProperty, value);
            }
        }

        public LabelArrangement LabelArrangement
        {
            get
            {
                return (LabelArrangement)GetValue(LabelArrangementProperty);
            }
            set
            {
                SetValue(LabelArrangementProperty, value);
            }
        }

        private static void ShowIonSeriesLabelsCallback(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var graphControl = (GraphControl)dp;
            // Only the collection assigned at the time of the change receives the value; a
            // collection assigned to Series later does not pick it up from here.
            graphControl.Series.ShowIonSeriesLabels = (bool)args.NewValue;
        }

        public bool ShowSelectedPeakPopup
        {
            get
            {
                return (bool)GetValue(ShowSelectedPeakPopupProperty);
            }
            set
            {
                SetValue(ShowSelectedPeakPopupProperty, value);
            }
        }

        public bool OptimizeByDisablingUserPlotInteraction
        {
            get
            {
                return (bool)GetValue(OptimizeByDisablingUserPlotInteractionProperty);
            }
            set
            {
                SetValue(OptimizeByDisablingUserPlotInteractionProperty, value);
            }
        }

        private static void ShowSelectedPeakPopupCallback(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var graphControl = (GraphControl)dp;
            graphControl.Series.ShowSelectedPeakPopup = (bool)args.NewValue;
        }

        /// <summary>
        /// These fields stay null until OnApplyTemplate runs, which is why the Title callback
        /// checks headerPlaceholder before using it.
        /// </summary>
        private ContentControl headerPlaceholder = null;
        private ContentControl seriesSelectionPlaceholder = null;
        private ContentControl yAxisPlaceholder = null;
        private ContentControl xAxisPlaceholder = null;
        private ContentControl plotPlaceholder = null;
        /// <summary>
        /// Created only in OnApplyTemplate when ShowSeriesSelectionBox is true; otherwise it stays
        /// null on first application and the header receives null.
        /// </summary>
        private ComboBox seriesSelection;

        private static void TitlePropertyChangedCallback(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var graphControl = (GraphControl)dp;

            // Before the template is applied, or if the header part holds something other than a
            // HeaderControlBase, nothing happens here; OnApplyTemplate passes Title into the new
            // HeaderControl instead.
            if ((graphControl.headerPlaceholder != null) && (graphControl.Title != null) &&
                (graphControl.headerPlaceholder.Content is HeaderControlBase))
            {
                ((HeaderControlBase)graphControl.headerPlaceholder.Content).Title = graphControl.Title;
                ((HeaderControlBase)graphControl.headerPlaceholder.Content).ForceRender();
            }
        }

        private static void IsPlotSelectionEnabledPropertyChangedCallback(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var graphControl = (GraphControl)dp;
            graphControl.Series.IsSelectionEnabled = (bool)args.NewValue;
        }

        private static void KeepSelectionVisiblePropertyChangedCallback(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var graphControl = (GraphControl)dp;
            graphControl.Series.KeepSelectionVisible = (bool)args.NewValue;
        }

        /// <summary>
        /// Each time the template is applied, all four parts get newly built content, so values
        /// such as LabelArrangement and the axes are captured again at that point.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            plotPlaceholder = (ContentControl)Template.FindName("PART_Plot", this);
            yAxisPlaceholder = (ContentControl)Template.FindName("PART_YAxis", this);
            xAxisPlaceholder = (ContentControl)Template.FindName("PART_XAxis", this);
            headerPlaceholder = (ContentControl)Template.FindName("PART_Header", this);
            seriesSelectionPlaceholder = (ContentControl)Template.FindName("PART_SeriesSelection", this);

            if ((seriesSelectionPlaceholder != null) && ShowSeriesSelectionBox)
            {
                seriesSelection = new ComboBox();
                // The combo box starts hidden and is handed to the HeaderControl below, which
                // receives it as a constructor argument.
                seriesSelection.Visibility = System.Windows.Visibility.Hidden;
                var seriesSelectionTemplate = (DataTemplate)FindResource("SeriesSelectionTemplate");
                if (seriesSelectionTemplate != null)
                {
                    seriesSelection.ItemTemplate = seriesSelectionTemplate;
                }
                seriesSelectionPlaceholder.Content = seriesSelection;
            }

            plotPlaceholder.Content = new CanvasPlotControl(Series, XAxis, LabelArrangement, OptimizeByDisablingUserPlotInteraction);
            xAxisPlaceholder.Content = new XAxisControl(Series, XAxis != null ? XAxis : new LinearAxis());
            yAxisPlaceholder.Content = new YAxisControl(Series, YAxis != null ? YAxis : new LinearAxis());
            headerPlaceholder.Content = new HeaderControl(Series, Title, TitleFontFamily, TitleFontSize, TitleColor, seriesSelection);

            // Binding the axes to Series here means the last control to apply its template owns
            // the binding, which is what the rebinding at the end of GetImage relies on.
            if (XAxis != null)
            {
                XAxis.DataSeries = Series;
            }

            if (YAxis != null)
            {
                YAxis.DataSeries = Series;
            }
        }

        /// <summary>
        /// File.Create truncates or creates the file before encoding; an ImageFileFormat value with
        /// no matching case leaves an empty file behind.
        /// </summary>
        public void SaveImage(string fileName, ImageFileFormat imageFormat, double dpiAdjustedWidth, double dpiAdjustedHeight,
            int dpi, string titleLabel, string xAxisLabel, string yAxisLabel, double? visibleXStart,
            double? visibleXEnd, double? visibleYStart, double? visibleYEnd, Brush lineColor, FontFamily fontFamily,
            double? lineThickness = 0.5, int? captionFontSize = 11, int? tickFontSize = 11, int? labelFontSize = 11, int? titleFontSize = 14)
        {
            BitmapSource src = GetImage(dpiAdjustedWidth, dpiAdjustedHeight, dpi, titleLabel, xAxisLabel, yAxisLabel, visibleXStart, visibleXEnd, visibleYStart, visibleYEnd, lineColor, fontFamily, lineThickness, captionFontSize, tickFontSize, labelFontSize, titleFontSize);
            using (Stream outputStream = File.Create(fileName))
            {
                switch (imageFormat)
                {
                    case ImageFileFormat.TIFF:
                        SaveAsTiff(src, outputStream);
                        break;
                    case ImageFileFormat.BMP:
                        SaveAsBmp(src, outputStream);
                        break;
                    case ImageFileFormat.GIF:
                        SaveAsGif(src, outputStream);
                        break;
                    case ImageFileFormat.JPEG:
                        SaveAsJpeg(src, outputStream);
                        break;
                    case ImageFileFormat.PNG:
                        SaveAsPng(src, outputStream);
                        break;
                    case ImageFileFormat.WMP:
                        SaveAsWmp(src, outputStream);
                        break;
                }
            }
        }

        public BitmapSource GetImage(double dpiAdjustedWidth, double dpiAdjustedHeight,
            int dpi, string titleLabel, string xAxisLabel, string yAxisLabel, double? visibleXStart,
            double? visibleXEnd, double? visibleYStart, double? visibleYEnd, Brush lineColor, FontFamily fontFamily,
            double? lineThickness = 0.5, int? captionFontSize = 11, int? tickFontSize = 11, int? labelFontSize = 11, int? titleFontSize = 14)
        {
            // The requested size is in device pixels, while WPF layout works in 96-per-inch units.
            // For example, 1920 by 1080 at 192 dpi gives a layout size of 960 by 540, and the
            // bitmap below is still 1920 by 1080 pixels.
            double width = dpiAdjustedWidth / (dpi / 96d);
            double height = dpiAdjustedHeight / (dpi / 96d);

            var viewbox = new Viewbox();
            // Rendering a clone keeps this control's on-screen layout and its collection's visible
            // ranges and font size untouched while the export settings are applied.
            GraphControl clone = Clone();
            if (titleLabel != null)
            {
                clone.Title = titleLabel;
            }

            if (xAxisLabel != null)
            {
                clone.XAxis.Title = xAxisLabel;
            }

            if (fontFamily != null)
            {
                clone.FontFamily = fontFamily;
                clone.TitleFontFamily = fontFamily;
                clone.XAxis.FontFamily = fontFamily;
                clone.YAxis.FontFamily = fontFamily;
            }

            // The optional sizes default to 11 and 14; passing null for any of them keeps the
            // clone's current value, and lineThickness and lineColor work the same way.
            if (captionFontSize.HasValue)
            {
                clone.XAxis.TitleFontSize = captionFontSize.Value;
                clone.YAxis.TitleFontSize = captionFontSize.Value;
            }

            if (titleFontSize.HasValue)
            {
                clone.TitleFontSize = titleFontSize.Value;
            }

            if (tickFontSize.HasValue)
            {
                clone.XAxis.TickFontSize = tickFontSize.Value;
                clone.YAxis.TickFontSize = tickFontSize.Value;
            }

            if (yAxisLabel != null)
            {
                clone.YAxis.Title = yAxisLabel;
            }

            if (labelFontSize.HasValue)
            {
                clone.Series.PeakFontSize = labelFontSize.Value;
            }

            foreach (SeriesBase series in clone.Series)
            {
                // Thickness is set only on line-plot visualizations; other visualization types
                // ignore lineThickness, but every series gets lineColor when it is given.
                if ((lineThickness.HasValue) && (series.VisualizationType is LinePlotVisualization))
                {
                    ((LinePlotVisualization)series.VisualizationType).Thickness = lineThickness.Value;
                }
                if (lineColor != null)
                {
                    series.VisualizationType.Color = lineColor;
                }
            }

            // A range is applied only when both of its ends are given; a start without an end, or
            // the reverse, leaves the clone's range unchanged.
            if (visibleXStart.HasValue && visibleXEnd.HasValue)
            {
                clone.Series.VisibleXRange = new DataRange(visibleXStart.Value, visibleXEnd.Value);
            }

            if (visibleYStart.HasValue && visibleYEnd.HasValue)
            {
                clone.Series.VisibleYRange = new DataRange(visibleYStart.Value, visibleYEnd.Value);
            }

            clone.Width = width;
            clone.Height = height;
            viewbox.Child = clone;
            // The clone is not in a visual tree, so nothing lays it out automatically; this
            // explicit measure, arrange and update builds its template and positions its parts
            // before Render draws them.
            viewbox.Measure(new Size(width, height));
            viewbox.Arrange(new Rect(0, 0, width, height));
            viewbox.UpdateLayout();
            // Fractional pixel sizes are truncated by the cast, so 1000.7 becomes 1000; the dpi
            // passed here makes that pixel count cover the same layout size computed above.
            var rtb = new RenderTargetBitmap((int)dpiAdjustedWidth, (int)dpiAdjustedHeight, dpi, dpi, PixelFormats.Default);
            rtb.Render(viewbox);

            // The clone's template bound the shared axes to its own collection; bind them back
            // to this control's series.
            if (XAxis != null)
            {
                XAxis.DataSeries = Series;
            }

            if (YAxis != null)
            {
                YAxis.DataSeries = Series;
            }

            return rtb;
        }

        /// <summary>
        /// Each encoder helper wraps the bitmap in a single frame and writes it to the open stream;
        /// they differ only in the encoder class, and none of them closes the stream.
        /// </summary>
        private static void SaveAsTiff(BitmapSource src, Stream outputStream)
        {
            var encoder = new TiffBitmapEncoder();
            var outputFrame = BitmapFrame.Create(src);
            encoder.Frames.Add(outputFrame);
            encoder.Save(outputStream);
        }

        private static void SaveAsBmp(BitmapSource src, Stream outputStream)
        {
            var encoder = new BmpBitmapEncoder();
            var outputFrame = BitmapFrame.Create(src);
            encoder.Frames.Add(outputFrame);
            encoder.Save(outputStream);
        }

        private static void SaveAsJpeg(BitmapSource src, Stream outputStream)
        {
            var encoder = new JpegBitmapEncoder();
            var outputFrame = BitmapFrame.Create(src);
            encoder.Frames.Add(outputFrame);
            encoder.Save(outputStream);
        }

        private static void SaveAsPng(BitmapSource src, Stream outputStream)
        {
            var encoder = new PngBitmapEncoder();
            var outputFrame = BitmapFrame.Create(src);
            encoder.Frames.Add(outputFrame);
            encoder.Save(outputStream);
        }

        private static void SaveAsGif(BitmapSource src, Stream outputStream)
        {
            var encoder = new GifBitmapEncoder();
            var outputFrame = BitmapFrame.Create(src);
            encoder.Frames.Add(outputFrame);
            encoder.Save(outputStream);
        }

        /// <summary>
        /// WmpBitmapEncoder writes the Windows Media Photo format that WPF supports alongside the
        /// other five.
        /// </summary>
        private static void SaveAsWmp(BitmapSource src, Stream outputStream)
        {
            var encoder = new WmpBitmapEncoder();
            var outputFrame = BitmapFrame.Create(src);
            encoder.Frames.Add(outputFrame);
            encoder.Save(outputStream);
        }
    }
}
