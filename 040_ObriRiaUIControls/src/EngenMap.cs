/*
 * A WPF templated control that shows a heat map of an EngenDataCollection with an optional color
 * legend. OnApplyTemplate finds two ContentControl template parts and fills them with a newly
 * built MapControl and LegendControl, seeded from the dependency properties. After that,
 * property-change callbacks push new values into those children, but only once they exist. Values
 * set before the template is applied therefore reach the children only through that initial
 * seeding. The gradient colors and values drive both the map's MapControlProperties and the
 * legend. Image export renders a fresh clone rather than this instance.
 */
using ObriRia.UI.Controls.CommonControls;
using ObriRia.UI.Controls.EngenMapControls;
using ObriRia.UI.Controls.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriRia.UI.Controls
{
    /// <summary>
    /// The template must supply both parts as ContentControls. OnApplyTemplate casts the FindName
    /// results directly and then sets their Content.
    /// </summary>
    [TemplatePart(Name = "PART_Legend", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_Map", Type = typeof(ContentControl))]
    public class EngenMap : Control
    {
        // Template parts
        private ContentControl _legendPlaceholder;
        /// <summary>
        /// Null until OnApplyTemplate runs, which is why every callback reaches the children
        /// through null-conditional checks.
        /// </summary>
        private ContentControl _mapPlaceholder;

        // Dependency properties
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(EngenDataCollection), typeof(EngenMap), 
                new PropertyMetadata(null, OnDataPropertyChanged));

        /// <summary>
        /// Defaults to false, so the legend is built but collapsed unless this is set.
        /// </summary>
        public static readonly DependencyProperty ShowLegendProperty =
            DependencyProperty.Register("ShowLegend", typeof(bool), typeof(EngenMap),
                new PropertyMetadata(false, OnShowLegendPropertyChanged));

        public static readonly DependencyProperty LegendTitleProperty =
            DependencyProperty.Register("LegendTitle", typeof(string), typeof(EngenMap),
                new PropertyMetadata(string.Empty, OnLegendTitlePropertyChanged));

        /// <summary>
        /// The default FontFamily instance lives in the metadata and is shared by every EngenMap
        /// that does not set its own.
        /// </summary>
        public static readonly DependencyProperty LegendFontFamilyProperty =
            DependencyProperty.Register("LegendFontFamily", typeof(FontFamily), typeof(EngenMap),
                new PropertyMetadata(new FontFamily("Calibri"), OnLegendFontFamiliyPropertyChanged));

        public static readonly DependencyProperty LegendFontSizeProperty =
            DependencyProperty.Register("LegendFontSize", typeof(double), typeof(EngenMap),
                new PropertyMetadata(10.0, OnLegendFontSizePropertyChanged));

        public static readonly DependencyProperty LegendIntervalHeightProperty =
            DependencyProperty.Register("LegendIntervalHeight", typeof(double), typeof(EngenMap),
                new PropertyMetadata(20.0, OnLegendIntervalHeightPropertyChanged));

        public static readonly DependencyProperty LegendIntervalWidthProperty =
            DependencyProperty.Register("LegendIntervalWidth", typeof(double), typeof(EngenMap),
                new PropertyMetadata(50.0, OnLegendIntervalWidthPropertyChanged));

        public static readonly DependencyProperty LegendNumberOfIntervalsProperty =
            DependencyProperty.Register("LegendNumberOfIntervals", typeof(int), typeof(EngenMap),
                new PropertyMetadata(4, OnLegendNumberOfIntervalsPropertyChanged));


        /// <summary>
        /// All six gradient properties share OnEngenMapPropertyChanged, which rebuilds the whole
        /// map property set and resyncs every legend value whichever one changed. With the
        /// defaults, red pairs with -50, gray with 0 and blue with 50.
        /// </summary>
        public static readonly DependencyProperty PeptideGradientColorStartProperty =
            DependencyProperty.Register("PeptideGradientColorStart", typeof(Color), typeof(EngenMap),
                new PropertyMetadata(Color.FromRgb(255, 0, 0), OnEngenMapPropertyChanged));

        public static readonly DependencyProperty PeptideGradientColorStopProperty =
            DependencyProperty.Register("PeptideGradientColorStop", typeof(Color), typeof(EngenMap),
                new PropertyMetadata(Color.FromRgb(0, 0, 255), OnEngenMapPropertyChanged));

        public static readonly DependencyProperty PeptideGradientColorMidProperty =
            DependencyProperty.Register("PeptideGradientColorMid", typeof(Color), typeof(EngenMap),
                new PropertyMetadata(Colors.Gray, OnEngenMapPropertyChanged));

        public static readonly DependencyProperty PeptideGradientValueStartProperty =
            DependencyProperty.Register("PeptideGradientValueStart", typeof(double), typeof(EngenMap),
                new PropertyMetadata(-50.0, OnEngenMapPropertyChanged));

        public static readonly DependencyProperty PeptideGradientValueMidProperty =
            DependencyProperty.Register("PeptideGradientValueMid", typeof(double), typeof(EngenMap),
                new PropertyMetadata(0.0, OnEngenMapPropertyChanged));

        public static readonly DependencyProperty PeptideGradientValueStopProperty =
            DependencyProperty.Register("PeptideGradientValueStop", typeof(double), typeof(EngenMap),
                new PropertyMetadata(50.0, OnEngenMapPropertyChanged));

        /// <summary>
        /// Makes WPF look up the default style, and with it the template holding the two parts,
        /// under the EngenMap type key.
        /// </summary>
        static EngenMap()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EngenMap), new FrameworkPropertyMetadata(typeof(EngenMap)));
        }

        public EngenMap()
        {
            // SetCurrentValue gives each instance its own empty collection without creating a
            // local value. A binding or style setter on Data still takes effect, and instances
            // don't share one collection through metadata.
            SetCurrentValue(DataProperty, new EngenDataCollection());
        }

        // Properties
        public EngenDataCollection Data
        {
            get => (EngenDataCollection)GetValue(DataProperty);
            // Assigning a different collection runs OnDataPropertyChanged; adding data sets to the
            // same collection does not.
            set => SetValue(DataProperty, value);
        }

        // Legend properties.
        public bool ShowLegend
        {
            get => (bool)GetValue(ShowLegendProperty);
            set => SetValue(ShowLegendProperty, value);
        }

        public string LegendTitle
        {
            get => (string)GetValue(LegendTitleProperty);
            set => SetValue(LegendTitleProperty, value);
        }

        public FontFamily LegendFontFamily
        {
            get => (FontFamily)GetValue(LegendFontFamilyProperty);
            set => SetValue(LegendFontFamilyProperty, value);
        }

        public double LegendFontSize
        {
            get => (double)GetValue(LegendFontSizeProperty);
            set => SetValue(LegendFontSizeProperty, value);
        }

        public double LegendIntervalWidth
        {
            get => (double)GetValue(LegendIntervalWidthProperty);
            set => SetValue(LegendIntervalWidthProperty, value);
        }

        public double LegendIntervalHeight
        {
            get => (double)GetValue(LegendIntervalHeightProperty);
            set => SetValue(LegendIntervalHeightProperty, value);
        }

        public int LegendNumberOfIntervals
        {
            get => (int)GetValue(LegendNumberOfIntervalsProperty);
            set => SetValue(LegendNumberOfIntervalsProperty, value);
        }

        private static void OnShowLegendPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as EngenMap;
            // Only acts once the legend exists. Collapsed rather than Hidden, so the legend gives
            // up its layout space.
            if (control?._legendPlaceholder?.Content is LegendControl legendControl)
            {
                if ((bool)e.NewValue != false)
                {
                    legendControl.Visibility = Visibility.Visible;
                }
                else
                {
                    legendControl.Visibility = Visibility.Collapsed;
                }
            }
        }

        private static void OnLegendTitlePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as EngenMap;
            if (control?._legendPlaceholder?.Content is LegendControl legendControl)
            {
                // A null title passes through as null.
                legendControl.Title = e.NewValue as string;
            }
        }

        private static void OnLegendFontFamiliyPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as EngenMap;
            if (control?._legendPlaceholder?.Content is LegendControl legendControl)
            {
                legendControl.FontFamily = e.NewValue as FontFamily;
            }
        }

        private static void OnLegendFontSizePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as EngenMap;
            if (control?._legendPlaceholder?.Content is LegendControl legendControl)
            {
                // The interval width, height and count callbacks below each forward just their one
                // value in the same way.
                legendControl.FontSize = (double)e.NewValue;
            }
        }

        private static void OnLegendIntervalWidthPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as EngenMap;
            if (control?._legendPlaceholder?.Content is LegendControl legendControl)
            {
                legendControl.IntervalWidth = (double)e.NewValue;
            }
        }

        private static void OnLegendIntervalHeightPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as EngenMap;
            if (control?._legendPlaceholder?.Content is LegendControl legendControl)
            {
                legendControl.IntervalHeight = (double)e.NewValue;
            }
        }

        private static void OnLegendNumberOfIntervalsPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = sender as EngenMap;
            if (control?._legendPlaceholder?.Content is LegendControl legendControl)
            {
                legendControl.NumberOfIntervals = (int)e.NewValue;
            }
        }

        // Peptide gradient properties.
        public Color PeptideGradientColorStart
        {
            get => (Color)GetValue(PeptideGradientColorStartProperty);
            set => SetValue(PeptideGradientColorStartProperty, value);
        }

        public Color PeptideGradientColorMid
        {
            get => (Color)GetValue(PeptideGradientColorMidProperty);
            set => SetValue(PeptideGradientColorMidProperty, value);
        }

        public Color PeptideGradientColorStop
        {
            get => (Color)GetValue(PeptideGradientColorStopProperty);
            set => SetValue(PeptideGradientColorStopProperty, value);
        }

        public double PeptideGradientValueStart
        {
            get => (double)GetValue(PeptideGradientValueStartProperty);
            set => SetValue(PeptideGradientValueStartProperty, value);
        }

        public double PeptideGradientValueMid
        {
            get => (double)GetValue(PeptideGradientValueMidProperty);
            set => SetValue(PeptideGradientValueMidProperty, value);
        }

        public double PeptideGradientValueStop
        {
            get => (double)GetValue(PeptideGradientValueStopProperty);
            set => SetValue(PeptideGradientValueStopProperty, value);
        }

        private static void OnDataPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is EngenMap control)
            {
                // Compares object references, so any different collection instance, or null,
                // passes.
                if (e.NewValue != e.OldValue)
                {
                    if (control._mapPlaceholder?.Content is MapControl mapControl)
                    {
                        var valueCollection = e.NewValue as EngenDataCollection;
                        // A null Data reaches the map as null. The map keeps this reference, so
                        // later additions to the same collection are not forwarded from here.
                        mapControl.Data = valueCollection;
                    }
                }
            }
        }

        private static void OnEngenMapPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is EngenMap control)
            {
                if (e.NewValue != e.OldValue)
                {
                    if (control._mapPlaceholder?.Content is MapControl mapControl)
                    {
                        // Builds a fresh property object each time, which also picks up the
                        // control's current FontFamily and FontSize for labels.
                        mapControl.Properties = control.GetMapProperties();
                    }

                    if (control._legendPlaceholder?.Content is LegendControl legendControl)
                    {
                        // Besides the gradient values, every legend setting is copied again,
                        // including ones that did not change.
                        legendControl.Title = control.LegendTitle;
                        legendControl.MinColor = control.PeptideGradientColorStart;
                        legendControl.MidColor = control.PeptideGradientColorMid;
                        legendControl.MaxColor = control.PeptideGradientColorStop;
                        legendControl.MinValue = control.PeptideGradientValueStart;
                        legendControl.MidValue = control.PeptideGradientValueMid;
                        legendControl.MaxValue = control.PeptideGradientValueStop;
                        legendControl.FontFamily = control.LegendFontFamily;
                        legendControl.FontSize = control.LegendFontSize;
                        legendControl.IntervalWidth = control.LegendIntervalWidth;
                        legendControl.IntervalHeight = control.LegendIntervalHeight;
                        legendControl.NumberOfIntervals = control.LegendNumberOfIntervals;
                    }
                }
            }
        }

        /// <summary>
        /// Each time the template is applied, new child controls replace the previous content, and
        /// the current property values are read again.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // FindName searches the applied template's name scope with this control as the
            // templated parent.
            _legendPlaceholder = (ContentControl)Template.FindName("PART_Legend", this);
            _mapPlaceholder = (ContentControl)Template.FindName("PART_Map", this);

            // The map receives the current Data at construction. Later replacements arrive through
            // OnDataPropertyChanged.
            var mapControl = new MapControl(GetMapProperties())
            {
                Data = Data
            };

            _mapPlaceholder.Content = mapControl;

            var legendControl = new LegendControl()
            {
                Title = LegendTitle,
                MinColor = PeptideGradientColorStart,
                MidColor = PeptideGradientColorMid,
                MaxColor = PeptideGradientColorStop,
                MinValue = PeptideGradientValueStart,
                MidValue = PeptideGradientValueMid,
                MaxValue = PeptideGradientValueStop,
                FontFamily = LegendFontFamily,
                FontSize = LegendFontSize,
                IntervalWidth = LegendIntervalWidth,
                IntervalHeight = LegendIntervalHeight,
                NumberOfIntervals = LegendNumberOfIntervals
            };

            // The legend is attached before its visibility is decided; later ShowLegend changes go
            // through OnShowLegendPropertyChanged.
            _legendPlaceholder.Content = legendControl;
            if (!ShowLegend)
            {
                legendControl.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Label fonts come from the control's own FontFamily and FontSize, not the Legend font
        /// properties, and cells are fixed at 30 wide by 20 high. This class registers no callback
        /// for FontFamily or FontSize, so they are read only here, when the map is built or a
        /// gradient property changes.
        /// </summary>
        private MapControlProperties GetMapProperties()
        {
            return new MapControlProperties()
            {
                LabelFontFamily = FontFamily,
                LabelFontSize = FontSize,
                CellHeight = 20.0,
                CellWidth = 30.0,
                MinColor = PeptideGradientColorStart,
                MidColor = PeptideGradientColorMid,
                MaxColor = PeptideGradientColorStop,
                MinValue = PeptideGradientValueStart,
                MidValue = PeptideGradientValueMid,
                MaxValue = PeptideGradientValueStop
            };
        }

        /// <summary>
        /// Copies every property this class registers, but not FontFamily or FontSize, so the
        /// clone's labels use whatever it gets from its own style or inheritance. Data is shared by
        /// reference, so the clone shows the same collection.
        /// </summary>
        public EngenMap Clone()
        {
            // The constructor first sets an empty collection through SetCurrentValue; the
            // initializer then replaces it with this control's Data.
            return new EngenMap()
            {
                Data = Data,
                ShowLegend = ShowLegend,
                LegendTitle = LegendTitle,
                LegendFontSize = LegendFontSize,
                LegendFontFamily = LegendFontFamily, 
                LegendNumberOfIntervals = LegendNumberOfIntervals,
                LegendIntervalHeight = LegendIntervalHeight,
                LegendIntervalWidth = LegendIntervalWidth,
                PeptideGradientValueStart = PeptideGradientValueStart,
                PeptideGradientValueMid = PeptideGradientValueMid,
                PeptideGradientValueStop = PeptideGradientValueStop,
                PeptideGradientColorStart = PeptideGradientColorStart,
                PeptideGradientColorMid = PeptideGradientColorMid,
                PeptideGradientColorStop = PeptideGradientColorStop
            };
        }

        public System.Windows.Media.Imaging.BitmapSource GetImage(
            int width,
            int height,
            int dpi)
        {
            // ImageHelper receives a new control with no parent, so this instance's layout and
            // visual parent stay as they are.
            var clone = Clone();
            return ImageHelper.GetImage(clone, width, height, dpi);
        }

        public void SaveImage(
            string fileName,
            string extension,
            int width,
            int height,
            int dpi)
        {
            var clone = Clone();
            // File name, extension, size and dpi are passed through unchanged; the clone is built
            // the same way as in GetImage.
            ImageHelper.SaveImage(clone, fileName, extension, width, height, dpi);
        }
    }
}
