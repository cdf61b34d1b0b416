/*
 * Displays a text sequence with fragment bars, between a title header and a color legend, as a
 * templated WPF control. The static constructor registers every dependency property with a change
 * callback. OnApplyTemplate then fills the three template parts with a HeaderControl,
 * SequenceControl and LegendControl built from the current values. Until then the placeholder
 * fields are null and every callback does nothing, so values set early are read only by
 * OnApplyTemplate. Fragments flow from FragmentsItemsSource through GetOrderedFragments, which
 * also assigns their rows. They are recomputed when the sequence, the source, auto-arrange or a
 * notifying source's contents change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObriRia.UI.Controls.CommonControls;
using ObriRia.UI.Controls.Helpers;
using ObriRia.UI.Controls.SequenceViewerControls;

namespace ObriRia.UI.Controls
{
    /// <summary>
    /// The control template must supply these three parts as ContentControls. OnApplyTemplate looks
    /// each one up by name and fills it with a child control it creates itself.
    /// </summary>
    [TemplatePart(Name = "PART_Header", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_Sequence", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_Legend", Type = typeof(ContentControl))]
    public class SequenceViewer : Control
    {
        /// <summary>
        /// Registers all dependency properties before any instance exists, each with its default
        /// and change callback. Title, legend and visibility properties use dedicated callbacks
        /// that forward one value to one child. Every rendering property from
        /// EqualSpacingBetweenSequences through HighlightEmptySequence shares
        /// OnSequenceRendererPropertyChanged instead, which rebuilds all renderer and legend
        /// settings at once.
        /// </summary>
        static SequenceViewer()
        {
            TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(SequenceViewer), new PropertyMetadata(string.Empty, OnTitlePropertyChanged));
            TitleFontFamilyProperty = DependencyProperty.Register("TitleFontFamily", typeof(FontFamily), typeof(SequenceViewer), new PropertyMetadata(new FontFamily("Calibri"), OnTitleFontFamiliyPropertyChanged));
            TitleFontSizeProperty = DependencyProperty.Register("TitleFontSize", typeof(double), typeof(SequenceViewer), new PropertyMetadata(20.0, OnTitleFontSizePropertyChanged));
            TitleBrushProperty = DependencyProperty.Register("TitleBrush", typeof(Brush), typeof(SequenceViewer), new PropertyMetadata(new SolidColorBrush(Colors.Black), OnTitleBrushPropertyChanged));

            ShowTitleProperty = DependencyProperty.Register("ShowTitle", typeof(bool), typeof(SequenceViewer), new PropertyMetadata(true, OnShowTitlePropertyChanged));
            SequenceProperty = DependencyProperty.Register("Sequence", typeof(string), typeof(SequenceViewer), new PropertyMetadata(string.Empty, OnSequencePropertyChanged));
            FragmentsItemsSourceProperty = DependencyProperty.Register("FragmentsItemsSource", typeof(IEnumerable), typeof(SequenceViewer), new PropertyMetadata(null, OnFragmentsItemsSourcePropertyChanged));

            ShowLegendProperty = DependencyProperty.Register("ShowLegend", typeof(bool), typeof(SequenceViewer), new PropertyMetadata(false, OnShowLegendPropertyChanged));
            LegendTitleProperty = DependencyProperty.Register("LegendTitle", typeof(string), typeof(SequenceViewer), new PropertyMetadata(string.Empty, OnLegendTitlePropertyChanged));
            LegendFontFamilyProperty = DependencyProperty.Register("LegendFontFamily", typeof(FontFamily), typeof(SequenceViewer), new PropertyMetadata(new FontFamily("Calibri"), OnLegendFontFamiliyPropertyChanged));
            LegendFontSizeProperty = DependencyProperty.Register("LegendFontSize", typeof(double), typeof(SequenceViewer), new PropertyMetadata(12.0, OnLegendFontSizePropertyChanged));
            LegendIntervalHeightProperty = DependencyProperty.Register("LegendIntervalHeight", typeof(double), typeof(SequenceViewer), new PropertyMetadata(20.0, OnLegendIntervalHeightPropertyChanged));
            LegendIntervalWidthProperty = DependencyProperty.Register("LegendIntervalWidth", typeof(double), typeof(SequenceViewer), new PropertyMetadata(50.0, OnLegendIntervalWidthPropertyChanged));
            LegendNumberOfIntervalsProperty = DependencyProperty.Register("LegendNumberOfIntervals", typeof(int), typeof(SequenceViewer), new PropertyMetadata(4, OnLegendNumberOfIntervalsPropertyChanged));

            AutoArrangeFragmentsProperty = DependencyProperty.Register("AutoArrangeFragments", typeof(bool), typeof(SequenceViewer), new PropertyMetadata(true, OnAutoArrangeFragmentsPropertyChanged));
            EqualSpacingBetweenSequencesProperty = DependencyProperty.Register("EqualSpacingBetweenSequences", typeof(bool), typeof(SequenceViewer), new PropertyMetadata(false, OnSequenceRendererPropertyChanged));
            FragmentDefaultBrushProperty = DependencyProperty.Register("FragmentDefaultBrush", typeof(Brush), typeof(SequenceViewer), new PropertyMetadata(Brushes.RoyalBlue, OnSequenceRendererPropertyChanged));
            FragmentBorderBrushProperty = DependencyProperty.Register("FragmentBorderBrush", typeof(Brush), typeof(SequenceViewer), new PropertyMetadata(Brushes.Transparent, OnSequenceRendererPropertyChanged));
            FragmentSelectedBorderBrushProperty = DependencyProperty.Register("FragmentSelectedBorderBrush", typeof(Brush), typeof(SequenceViewer), new PropertyMetadata(Brushes.LimeGreen, OnSequenceRendererPropertyChanged));
            // The default gradient runs from red at value -50 through gray at 0 to blue at 50,
            // pairing these colors with the three value properties below. The legend receives the
            // same six settings as its min, mid and max.
            FragmentGradientColorStartProperty = DependencyProperty.Register("FragmentGradientColorStart", typeof(Color), typeof(SequenceViewer), new PropertyMetadata(Color.FromRgb(255, 0, 0), OnSequenceRendererPropertyChanged));
            FragmentGradientColorStopProperty = DependencyProperty.Register("FragmentGradientColorStop", typeof(Color), typeof(SequenceViewer), new PropertyMetadata(Color.FromRgb(0, 0, 255), OnSequenceRendererPropertyChanged));
            FragmentGradientColorMidProperty = DependencyProperty.Register("FragmentGradientColorMid", typeof(Color), typeof(SequenceViewer), new PropertyMetadata(Colors.Gray, OnSequenceRendererPropertyChanged));
            FragmentGradientValueStartProperty = DependencyProperty.Register("FragmentGradientValueStart", typeof(double), typeof(SequenceViewer), new PropertyMetadata(-50.0, OnSequenceRendererPropertyChanged));
            FragmentGradientValueMidProperty = DependencyProperty.Register("FragmentGradientValueMid", typeof(double), typeof(SequenceViewer), new PropertyMetadata(0.0, OnSequenceRendererPropertyChanged));
            FragmentGradientValueStopProperty = DependencyProperty.Register("FragmentGradientValueStop", typeof(double), typeof(SequenceViewer), new PropertyMetadata(50.0, OnSequenceRendererPropertyChanged));
            ColorFragmentsBasedOnValueProperty = DependencyProperty.Register("ColorFragmentsBasedOnValue", typeof(bool), typeof(SequenceViewer), new PropertyMetadata(false, OnSequenceRendererPropertyChanged));



            // Bar height and bar spacing are ints and pass unchanged into
            // SequenceControlProperties.
            FragmentBarHeightProperty = DependencyProperty.Register("FragmentBarHeight", typeof(int), typeof(SequenceViewer), new PropertyMetadata(12, OnSequenceRendererPropertyChanged));
            SpaceBetweenFragmentBarsProperty = DependencyProperty.Register("SpaceBetweenFragmentBars", typeof(int), typeof(SequenceViewer), new PropertyMetadata(0, OnSequenceRendererPropertyChanged));
            SequenceFontProperty = DependencyProperty.Register("SequenceFont", typeof(FontFamily), typeof(SequenceViewer), new PropertyMetadata(new FontFamily("Courier New"), OnSequenceRendererPropertyChanged));
            SequenceFontSizeProperty = DependencyProperty.Register("SequenceFontSize", typeof(double), typeof(SequenceViewer), new PropertyMetadata(16.0, OnSequenceRendererPropertyChanged));
            NumberingSequenceFontProperty = DependencyProperty.Register("NumberingSequenceFont", typeof(FontFamily), typeof(SequenceViewer), new PropertyMetadata(new FontFamily("Courier New"), OnSequenceRendererPropertyChanged));
            NumberingSequenceFontSizeProperty = DependencyProperty.Register("NumberingSequenceFontSize", typeof(double), typeof(SequenceViewer), new PropertyMetadata(10.0, OnSequenceRendererPropertyChanged));
            NumberingSequenceSubsetSizeProperty = DependencyProperty.Register("NumberingSequenceSubsetSize", typeof(int), typeof(SequenceViewer), new PropertyMetadata(10, OnSequenceRendererPropertyChanged));
            HighlightEmptySequenceProperty = DependencyProperty.Register("HighlightEmptySequence", typeof(bool), typeof(SequenceViewer), new PropertyMetadata(false, OnSequenceRendererPropertyChanged));

           

            // Points the default style key at this type, so WPF looks up a theme style and
            // template keyed to SequenceViewer rather than to Control.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SequenceViewer), new FrameworkPropertyMetadata(typeof(SequenceViewer)));
        }

        #region Properties

        #region TITLE

        public static readonly DependencyProperty TitleProperty;
        public string Title
        {
            get => (string) GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        /// Pushes the new title into the header control once the template has been applied. Before
        /// that, _headerPlaceholder is null, the call does nothing, and OnApplyTemplate reads Title
        /// later. Every title and legend callback below follows this same pattern.
        /// </summary>
        private static void OnTitlePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
           var baseControl = seqViewer?._headerPlaceholder?.Content as HeaderControl;

            if (baseControl != null)
            {
                baseControl.Title = e.NewValue as string;
            }
        }

        public static readonly DependencyProperty TitleFontFamilyProperty;
        public FontFamily TitleFontFamily
        {
            get => (FontFamily) GetValue(TitleFontFamilyProperty);
            set => SetValue(TitleFontFamilyProperty, value);
        }

        private static void OnTitleFontFamiliyPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._headerPlaceholder?.Content as HeaderControl;

            if (baseControl != null)
            {
                baseControl.FontFamily = e.NewValue as FontFamily;
            }
        }

        public static readonly DependencyProperty TitleFontSizeProperty;
        public double TitleFontSize
        {
            get => (double) GetValue(TitleFontSizeProperty);
            set => SetValue(TitleFontSizeProperty, value);
        }

        private static void OnTitleFontSizePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._headerPlaceholder?.Content as HeaderControl;

            if (baseControl != null)
            {
                // The unboxing cast matches the double type the property was registered with; a
                // different type here would throw.
                baseControl.FontSize = (double) e.NewValue;
            }
        }

        public static readonly DependencyProperty TitleBrushProperty;
        public Brush TitleBrush
        {
            get => (Brush) GetValue(TitleBrushProperty);
            set => SetValue(TitleBrushProperty, value);
        }

        private static void OnTitleBrushPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._headerPlaceholder?.Content as HeaderControl;

            if (baseControl != null)
            {
                baseControl.Brush = e.NewValue as Brush;
            }
        }

        #endregion

        #region LEGEND

        public static readonly DependencyProperty LegendTitleProperty;
        public string LegendTitle
        {
            get => (string)GetValue(LegendTitleProperty);
            set => SetValue(LegendTitleProperty, value);
        }

        /// <summary>
        /// LegendTitle is also rewritten, along with every other legend setting, whenever any
        /// rendering property changes.
        /// </summary>
        private static void OnLegendTitlePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._legendPlaceholder?.Content as LegendControl;

            if (baseControl != null)
            {
                baseControl.Title = e.NewValue as string;
            }
        }

        public static readonly DependencyProperty LegendFontFamilyProperty;
        public FontFamily LegendFontFamily
        {
            get => (FontFamily)GetValue(LegendFontFamilyProperty);
            set => SetValue(LegendFontFamilyProperty, value);
        }

        private static void OnLegendFontFamiliyPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._legendPlaceholder?.Content as LegendControl;

            if (baseControl != null)
            {
                baseControl.FontFamily = e.NewValue as FontFamily;
            }
        }

        public static readonly DependencyProperty LegendFontSizeProperty;
        public double LegendFontSize
        {
            get => (double)GetValue(LegendFontSizeProperty);
            set => SetValue(LegendFontSizeProperty, value);
        }

        private static void OnLegendFontSizePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._legendPlaceholder?.Content as LegendControl;

            if (baseControl != null)
            {
                baseControl.FontSize = (double)e.NewValue;
            }
        }

        public static readonly DependencyProperty LegendIntervalWidthProperty;
        public double LegendIntervalWidth
        {
            get => (double)GetValue(LegendIntervalWidthProperty);
            set => SetValue(LegendIntervalWidthProperty, value);
        }

        /// <summary>
        /// Only the legend's interval width is updated; the sequence renderer does not receive this
        /// value.
        /// </summary>
        private static void OnLegendIntervalWidthPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._legendPlaceholder?.Content as LegendControl;

            if (baseControl != null)
            {
                baseControl.IntervalWidth = (double)e.NewValue;
            }
        }

        public static readonly DependencyProperty LegendIntervalHeightProperty;
        public double LegendIntervalHeight
        {
            get => (double)GetValue(LegendIntervalHeightProperty);
            set => SetValue(LegendIntervalHeightProperty, value);
        }

        private static void OnLegendIntervalHeightPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._legendPlaceholder?.Content as LegendControl;

            if (baseControl != null)
            {
                baseControl.IntervalHeight = (double)e.NewValue;
            }
        }

        public static readonly DependencyProperty LegendNumberOfIntervalsProperty;
        public int LegendNumberOfIntervals
        {
            get => (int)GetValue(LegendNumberOfIntervalsProperty);
            set => SetValue(LegendNumberOfIntervalsProperty, value);
        }

        private static void OnLegendNumberOfIntervalsPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._legendPlaceholder?.Content as LegendControl;

            if (baseControl != null)
            {
                baseControl.NumberOfIntervals = (int)e.NewValue;
            }
        }

        #endregion



        public static readonly DependencyProperty ShowTitleProperty;
        public bool ShowTitle
        {
            get => (bool)GetValue(ShowTitleProperty);
            set => SetValue(ShowTitleProperty, value);
        }
        /// <summary>
        /// Uses Collapsed rather than Hidden, so a hidden header gives up its layout space.
        /// OnApplyTemplate applies the same rule when it first creates the header.
        /// </summary>
        private static void OnShowTitlePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._headerPlaceholder?.Content as HeaderControl;

            if (baseControl != null)
            {
                if ((bool) e.NewValue)
                    baseControl.Visibility = Visibility.Visible;
                else
                {
                    baseControl.Visibility = Visibility.Collapsed;
                }
            }
        }
        public static readonly DependencyProperty ShowLegendProperty;
        public bool ShowLegend
        {
            get => (bool)GetValue(ShowLegendProperty);
            set => SetValue(ShowLegendProperty, value);
        }

        /// <summary>
        /// ShowLegend defaults to false, so the legend stays collapsed until this is set to true.
        /// </summary>
        private static void OnShowLegendPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            var baseControl = seqViewer?._legendPlaceholder?.Content as LegendControl;

            if (baseControl != null)
            {
                if ((bool)e.NewValue)
                    baseControl.Visibility = Visibility.Visible;
                else
                {
                    baseControl.Visibility = Visibility.Collapsed;
                }
            }
        }

        public static readonly DependencyProperty SequenceProperty;
        public string Sequence
        {
            get => (string)GetValue(SequenceProperty);
            set => SetValue(SequenceProperty, value);
        }

        /// <summary>
        /// Changing the sequence also recomputes the fragments. Fragments given as strings are
        /// located by searching this sequence, so their positions change with it.
        /// </summary>
        private static void OnSequencePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            if (seqViewer?._sequencePlaceholder == null)
            {
                return;
            }

            if (e.NewValue != e.OldValue)
            {
                var seqControl = seqViewer._sequencePlaceholder.Content as SequenceControl;

                if (seqControl != null)
                {
                    seqControl.Sequence = e.NewValue as string;
                    // Reads seqViewer.Sequence rather than e.NewValue. WPF has already stored the
                    // new value when the callback runs, so both are the same string.
                    seqControl.Fragments = seqViewer.GetOrderedFragments(seqViewer.FragmentsItemsSource, seqViewer.Sequence, seqViewer.AutoArrangeFragments);
                }
            }
        }

        /// <summary>
        /// Items may be strings or ISequenceFragment objects; GetOrderedFragments decides which
        /// from the first item.
        /// </summary>
        public static readonly DependencyProperty FragmentsItemsSourceProperty;
        public IEnumerable FragmentsItemsSource
        {
            get => (IEnumerable)GetValue(FragmentsItemsSourceProperty);
            set => SetValue(FragmentsItemsSourceProperty, value);
        }

        /// <summary>
        /// Before the template is applied, this returns without subscribing to the new collection.
        /// OnApplyTemplate later subscribes to whatever source is current at that point.
        /// </summary>
        private static void OnFragmentsItemsSourcePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            if (seqViewer?._sequencePlaceholder == null)
            {
                return;
            }

            seqViewer.OnFragmentsItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue);
        }
        
        public static readonly DependencyProperty AutoArrangeFragmentsProperty;
        public bool AutoArrangeFragments
        {
            get => (bool) GetValue(AutoArrangeFragmentsProperty);
            set => SetValue(AutoArrangeFragmentsProperty, value);
        }
        /// <summary>
        /// Toggling auto-arrange only reassigns the fragments, because it decides whether
        /// GetOrderedFragments writes Depth. When it is false no Depth is written at all, so each
        /// fragment keeps whatever Depth it already carries.
        /// </summary>
        private static void OnAutoArrangeFragmentsPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            if (seqViewer?._sequencePlaceholder == null)
            {
                return;
            }

            if (e.NewValue != e.OldValue)
            {
                var seqControl = seqViewer._sequencePlaceholder.Content as SequenceControl;

                if (seqControl != null)
                {
                    seqControl.Fragments = seqViewer.GetOrderedFragments(seqViewer.FragmentsItemsSource, seqViewer.Sequence, seqViewer.AutoArrangeFragments);

                }
            }
        }

        #region sequence renderer properties
        /// <summary>
        /// Shared by all rendering properties. Rather than forwarding the one changed value, it
        /// builds a complete SequenceControlProperties from the current properties. It also
        /// reapplies every legend setting, since the legend shows the same gradient colors and
        /// values the renderer uses. Each child is checked for null separately, because either may
        /// be absent before the template is applied.
        /// </summary>
        private static void OnSequenceRendererPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var seqViewer = sender as SequenceViewer;
            if (e.NewValue != e.OldValue)
            {
                var seqControl = seqViewer?._sequencePlaceholder?.Content as SequenceControl;
                if (seqControl != null)
                {
                    // Assigns a new properties object each time instead of changing the existing
                    // one.
                    seqControl.Properties = seqViewer.GetNewSequenceControlProperties();
                }

                var legendControl = seqViewer?._legendPlaceholder?.Content as LegendControl;
                if (legendControl != null)
                {
                    legendControl.Title = seqViewer.LegendTitle;
                    legendControl.MinColor = seqViewer.FragmentGradientColorStart;
                    legendControl.MidColor = seqViewer.FragmentGradientColorMid;
                    legendControl.MaxColor = seqViewer.FragmentGradientColorStop;
                    legendControl.MinValue = seqViewer.FragmentGradientValueStart;
                    legendControl.MidValue = seqViewer.FragmentGradientValueMid;
                    legendControl.MaxValue = seqViewer.FragmentGradientValueStop;
                    legendControl.FontFamily = seqViewer.LegendFontFamily;
                    legendControl.FontSize = seqViewer.LegendFontSize;
                    legendControl.IntervalWidth = seqViewer.LegendIntervalWidth;
                    legendControl.IntervalHeight = seqViewer.LegendIntervalHeight;
                    legendControl.NumberOfIntervals = seqViewer.LegendNumberOfIntervals;
                }

            }
        }

        public static readonly DependencyProperty EqualSpacingBetweenSequencesProperty;
        public bool EqualSpacingBetweenSequences
        {
            get => (bool)GetValue(EqualSpacingBetweenSequencesProperty);
            set => SetValue(EqualSpacingBetweenSequencesProperty, value);
        }

        public static readonly DependencyProperty FragmentDefaultBrushProperty;
        public Brush FragmentDefaultBrush
        {
            get => (Brush)GetValue(FragmentDefaultBrushProperty);
            set => SetValue(FragmentDefaultBrushProperty, value);
        }

        public static readonly DependencyProperty FragmentBorderBrushProperty;
        public Brush FragmentBorderBrush
        {
            get => (Brush)GetValue(FragmentBorderBrushProperty);
            set => SetValue(FragmentBorderBrushProperty, value);
        }

        public static readonly DependencyProperty FragmentSelectedBorderBrushProperty;
        public Brush FragmentSelectedBorderBrush
        {
            get => (Brush)GetValue(FragmentSelectedBorderBrushProperty);
            set => SetValue(FragmentSelectedBorderBrushProperty, value);
        }

        /// <summary>
        /// The Start, Mid and Stop colors pair with the value properties below. The legend shows
        /// them as MinColor, MidColor and MaxColor.
        /// </summary>
        public static readonly DependencyProperty FragmentGradientColorStartProperty;
        public Color FragmentGradientColorStart
        {
            get => (Color)GetValue(FragmentGradientColorStartProperty);
            set => SetValue(FragmentGradientColorStartProperty, value);
        }

        public static readonly DependencyProperty FragmentGradientColorMidProperty;
        public Color FragmentGradientColorMid
        {
            get => (Color)GetValue(FragmentGradientColorMidProperty);
            set => SetValue(FragmentGradientColorMidProperty, value);
        }

        public static readonly DependencyProperty FragmentGradientColorStopProperty;
        public Color FragmentGradientColorStop
        {
            get => (Color)GetValue(FragmentGradientColorStopProperty);
            set => SetValue(FragmentGradientColorStopProperty, value);
        }
        /// <summary>
        /// Gradient anchor values that the legend shows as MinValue, MidValue and MaxValue.
        /// </summary>
        public static readonly DependencyProperty FragmentGradientValueStartProperty;
        public double FragmentGradientValueStart
        {
            get => (double)GetValue(FragmentGradientValueStartProperty);
            set => SetValue(FragmentGradientValueStartProperty, value);
        }

        public static readonly DependencyProperty FragmentGradientValueMidProperty;
        public double FragmentGradientValueMid
        {
            get => (double)GetValue(FragmentGradientValueMidProperty);
            set => SetValue(FragmentGradientValueMidProperty, value);
        }

        public static readonly DependencyProperty FragmentGradientValueStopProperty;
        public double FragmentGradientValueStop
        {
            get => (double)GetValue(FragmentGradientValueStopProperty);
            set => SetValue(FragmentGradientValueStopProperty, value);
        }

        /// <summary>
        /// Only forwarded to SequenceControlProperties; nothing in this class reads it to choose a
        /// color.
        /// </summary>
        public static readonly DependencyProperty ColorFragmentsBasedOnValueProperty;
        public bool ColorFragmentsBasedOnValue
        {
            get => (bool)GetValue(ColorFragmentsBasedOnValueProperty);
            set => SetValue(ColorFragmentsBasedOnValueProperty, value);
        }


        public static readonly DependencyProperty FragmentBarHeightProperty;
        public int FragmentBarHeight
        {
            get => (int)GetValue(FragmentBarHeightProperty);
            set => SetValue(FragmentBarHeightProperty, value);
        }

        public static readonly DependencyProperty SpaceBetweenFragmentBarsProperty;
        public int SpaceBetweenFragmentBars
        {
            get => (int)GetValue(SpaceBetweenFragmentBarsProperty);
            set => SetValue(SpaceBetweenFragmentBarsProperty, value);
        }

        public static readonly DependencyProperty SequenceFontProperty;
        public FontFamily SequenceFont
        {
            get => (FontFamily)GetValue(SequenceFontProperty);
            set => SetValue(SequenceFontProperty, value);
        }

        public static readonly DependencyProperty SequenceFontSizeProperty;
        public double SequenceFontSize
        {
            get => (double)GetValue(SequenceFontSizeProperty);
            set => SetValue(SequenceFontSizeProperty, value);
        }

        public static readonly DependencyProperty NumberingSequenceFontProperty;
        public FontFamily NumberingSequenceFont
        {
            get => (FontFamily)GetValue(NumberingSequenceFontProperty);
            set => SetValue(NumberingSequenceFontProperty, value);
        }

        public static readonly DependencyProperty NumberingSequenceFontSizeProperty;
        public double NumberingSequenceFontSize
        {
            get => (double)GetValue(NumberingSequenceFontSizeProperty);
            set => SetValue(NumberingSequenceFontSizeProperty, value);
        }

        public static readonly DependencyProperty NumberingSequenceSubsetSizeProperty;
        public int NumberingSequenceSubsetSize
        {
            get => (int)GetValue(NumberingSequenceSubsetSizeProperty);
            set => SetValue(NumberingSequenceSubsetSizeProperty, value);
        }

        public static readonly DependencyProperty HighlightEmptySequenceProperty;
        public bool HighlightEmptySequence
        {
            get => (bool)GetValue(HighlightEmptySequenceProperty);
            set => SetValue(HighlightEmptySequenceProperty, value);
        }

        #endregion

        #endregion

        /// <summary>
        /// These template parts are found in OnApplyTemplate and stay null until then. A null field
        /// is how every property callback tells that no child controls exist yet.
        /// </summary>
        private ContentControl _headerPlaceholder;
        private ContentControl _legendPlaceholder;

        private ContentControl _sequencePlaceholder;

        /// <summary>
        /// A public delegate field, not an event, so outside code can assign it or invoke it
        /// directly. Clone does not copy it. OnSequenceFragmentClicked forwards clicks from the
        /// inner SequenceControl to it.
        /// </summary>
        public SequenceFragmentClickedHandler SequenceFragmentClicked;

        /// <summary>
        /// Builds a new, untemplated viewer with the same property values for image export.
        /// FragmentsItemsSource, brushes and fonts are copied as references, so the clone shares
        /// the source collection. Because the clone has no template parts yet, its property
        /// callbacks do nothing, and the values are read only when its own template is applied.
        /// </summary>
        public SequenceViewer Clone()
        {
            return new SequenceViewer
            {
                Sequence = Sequence,
                FragmentsItemsSource = FragmentsItemsSource,
                Title = Title,
                TitleBrush = TitleBrush,
                TitleFontFamily = TitleFontFamily,
                TitleFontSize = TitleFontSize,
                AutoArrangeFragments = AutoArrangeFragments,
                ShowLegend=ShowLegend,
                LegendTitle = LegendTitle,
                LegendFontSize = LegendFontSize,
                LegendFontFamily = LegendFontFamily,
                LegendNumberOfIntervals = LegendNumberOfIntervals,
                LegendIntervalHeight = LegendIntervalHeight,
                LegendIntervalWidth = LegendIntervalWidth,
                ShowTitle = ShowTitle,
                EqualSpacingBetweenSequences = EqualSpacingBetweenSequences,
                FragmentDefaultBrush = FragmentDefaultBrush,
                FragmentBorderBrush = FragmentBorderBrush,
                FragmentSelectedBorderBrush = FragmentSelectedBorderBrush,
                FragmentGradientValueStart = FragmentGradientValueStart,
                FragmentGradientValueMid = FragmentGradientValueMid,
                FragmentGradientValueStop = FragmentGradientValueStop,
                FragmentGradientColorStart = FragmentGradientColorStart,
                FragmentGradientColorMid = FragmentGradientColorMid,
                FragmentGradientColorStop = FragmentGradientColorStop,
                ColorFragmentsBasedOnValue = ColorFragmentsBasedOnValue,
                SequenceFont = SequenceFont,
                SequenceFontSize = SequenceFontSize,
                NumberingSequenceFont = NumberingSequenceFont,
                NumberingSequenceFontSize = NumberingSequenceFontSize,
                NumberingSequenceSubsetSize = NumberingSequenceSubsetSize,
                FragmentBarHeight = FragmentBarHeight,
                SpaceBetweenFragmentBars = SpaceBetweenFragmentBars,
                HighlightEmptySequence = HighlightEmptySequence
                
            };
        }

        /// <summary>
        /// The only place child controls are created. It looks up the three parts, builds fresh
        /// header, sequence and legend controls from the current property values, and places them.
        /// Every property callback before this point has nothing to update.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
           

            // Each part must exist and be a ContentControl. A part of the wrong type makes the
            // cast throw. A missing part leaves the field null, and the Content assignment below
            // then throws.
            _headerPlaceholder = (ContentControl) Template.FindName("PART_Header", this);
            _sequencePlaceholder = (ContentControl) Template.FindName("PART_Sequence", this);
            _legendPlaceholder = (ContentControl)Template.FindName("PART_Legend", this);

            var headerControl = new HeaderControl
            {
                Title = Title,
                FontFamily = TitleFontFamily,
                FontSize = TitleFontSize,
                Brush = TitleBrush
            };


            _headerPlaceholder.Content = headerControl;

            // Visibility is set after the header is placed; a collapsed header takes no layout
            // space.
            if (!ShowTitle)
            {
                headerControl.Visibility = Visibility.Collapsed;
            }

            // Subscribes here because OnFragmentsItemsSourcePropertyChanged skips subscription
            // while the parts are missing. A plain IEnumerable gets no change tracking, so edits
            // to it appear only when the property is set again.
            if (FragmentsItemsSource is INotifyCollectionChanged notifyingSource)
            {
                notifyingSource.CollectionChanged += FragmentCollectionChanged;
            }

            // GetOrderedFragments runs here for the first time, so any Depth assignment by
            // auto-arrange happens now, not when the source was set.
            var seqViewersControl = new SequenceControl
            {
                Sequence = Sequence,
                Fragments = GetOrderedFragments(FragmentsItemsSource, Sequence, AutoArrangeFragments),
                Properties = GetNewSequenceControlProperties()

            };

            // Hooked so clicks inside the sequence area reach SequenceFragmentClicked.
            seqViewersControl.SequenceFragmentClicked += OnSequenceFragmentClicked;
            
            _sequencePlaceholder.Content = seqViewersControl;


            // Built from the same gradient values the renderer receives, so the legend and the
            // bars share identical color stops.
            var legendControl = new LegendControl
            {
                Title = LegendTitle,
                MinColor = FragmentGradientColorStart,
                MidColor = FragmentGradientColorMid,
                MaxColor = FragmentGradientColorStop,
                MinValue = FragmentGradientValueStart,
                MidValue = FragmentGradientValueMid,
                MaxValue = FragmentGradientValueStop,
                FontFamily = LegendFontFamily,
                FontSize = LegendFontSize,
                IntervalWidth = LegendIntervalWidth,
                IntervalHeight = LegendIntervalHeight,
                NumberOfIntervals = LegendNumberOfIntervals
            };

            _legendPlaceholder.Content = legendControl;

            if (!ShowLegend)
            {
                legendControl.Visibility = Visibility.Collapsed;
            }

            
        }

        #region click on fragment

        /// <summary>
        /// Relays the sender and arguments exactly as SequenceControl passed them, without
        /// substituting this viewer as the sender.
        /// </summary>
        private void OnSequenceFragmentClicked(object sender, SequenceFragmentClickedEventArgs e)
        {
            SequenceFragmentClicked?.Invoke(sender, e);
        }

        #endregion

        #region custom logic

        /// <summary>
        /// Takes a snapshot of all renderer settings, copied at call time. Later property changes
        /// reach the renderer only through another call from OnSequenceRendererPropertyChanged.
        /// </summary>
        private SequenceControlProperties GetNewSequenceControlProperties()
        {
            return new SequenceControlProperties
            {
                EqualSpacingBetweenSequences = EqualSpacingBetweenSequences,
                FragmentDefaultBrush = FragmentDefaultBrush,
                FragmentBorderBrush = FragmentBorderBrush,
                FragmentSelectedBorderBrush = FragmentSelectedBorderBrush,
                FragmentGradientColorStart = FragmentGradientColorStart,
                FragmentGradientColorMid = FragmentGradientColorMid,
                FragmentGradientColorStop = FragmentGradientColorStop,
                FragmentGradientValueStart = FragmentGradientValueStart,
                FragmentGradientValueMid = FragmentGradientValueMid,
                FragmentGradientValueStop = FragmentGradientValueStop,
                ColorFragmentsBasedOnValue = ColorFragmentsBasedOnValue,
                SequenceFont = SequenceFont,
                SequenceFontSize = SequenceFontSize,
                NumberingSequenceFont = NumberingSequenceFont,
                NumberingSequenceFontSize = NumberingSequenceFontSize,
                NumberingSequenceSubsetSize = NumberingSequenceSubsetSize,
                FragmentBarHeight = FragmentBarHeight,
                SpaceBetweenFragmentBars = SpaceBetweenFragmentBars,
                HighlightEmptySequence = HighlightEmptySequence
            };
        }

        /// <summary>
        /// Moves the collection-changed subscription from the old source to the new one. It then
        /// refreshes the fragments at once by calling the handler directly with null event args,
        /// which the handler never reads. Without the unsubscribe, edits to a discarded collection
        /// would keep replacing the displayed fragments.
        /// </summary>
        private void OnFragmentsItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldNotifyingSource)
            {
                oldNotifyingSource.CollectionChanged -= FragmentCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged newNotifyingSource)
            {
                newNotifyingSource.CollectionChanged += FragmentCollectionChanged;
            }
            FragmentCollectionChanged(this, null);
        }

        /// <summary>
        /// Ignores which items changed and recomputes the whole fragment list from
        /// FragmentsItemsSource, Sequence and AutoArrangeFragments. It reads _sequencePlaceholder
        /// without a null check. That relies on both subscription points running only after the
        /// template parts were found.
        /// </summary>
        private void FragmentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var seqControl = _sequencePlaceholder.Content as SequenceControl;

            if (seqControl != null)
            {
                seqControl.Fragments = GetOrderedFragments(FragmentsItemsSource, Sequence, AutoArrangeFragments);
            }
        }

        /// <summary>
        /// Turns the items source into positioned fragments. A null source, an empty one, or one
        /// whose first item is neither a string nor an ISequenceFragment gives an empty list. The
        /// first item alone decides how the whole source is read, and OfType drops items of the
        /// other kind.
        /// </summary>
        private IList<ISequenceFragment> GetOrderedFragments(IEnumerable itemsSource, string sequence, bool autoArrange)
        {
            if (itemsSource == null)
            {
                return new List<ISequenceFragment>();
            }

            // Uses the source directly when it already is an IList<object>; otherwise it copies it
            // once, so Count and First don't enumerate it twice.
            var itemsCollection = itemsSource as IList<object> ?? itemsSource.Cast<object>().ToList();

            if (itemsCollection.Count > 0)
            {
                var firstItem = itemsCollection.First();

                // String items are treated as substrings of the sequence. With a null or empty
                // sequence there is nothing to search, so no fragments result.
                if (firstItem is string)
                {
                    if (string.IsNullOrEmpty(sequence))
                    {
                        return new List<ISequenceFragment>();
                    }

                    var fragments = new List<ISequenceFragment>();

                    foreach (var fragment in itemsCollection.OfType<string>())
                    {
                        // Only the first ordinal, case-sensitive occurrence counts, and strings
                        // absent from the sequence are skipped. Positions become 1-based and
                        // inclusive. For example, in "MKTAYIAK", "TAY" is found at index 2 and
                        // becomes SequenceFragment(3, 5). An empty string matches at index 0 and
                        // gives start 1, stop 0.
                        var index = sequence.IndexOf(fragment, StringComparison.Ordinal);

                        if (index >= 0)
                        {
                            fragments.Add(new SequenceFragment(index + 1, index + fragment.Length));
                        }
                    }

                    // Feeds the built fragments back through this method with autoArrange forced
                    // to true, so string fragments always get rows regardless of
                    // AutoArrangeFragments. A List<ISequenceFragment> is not an IList<object>, so
                    // it is copied. If no string matched, the list is empty and the result is
                    // empty.
                    return GetOrderedFragments(fragments, sequence, true);
                }
                if (firstItem is ISequenceFragment)
                {
                    // Keeps the source's order. Arranging below sorts a separate list, so the
                    // result stays in source order and only Depth changes.
                    var fragmentsList = itemsCollection.OfType<ISequenceFragment>().ToList();

                    // Greedy row packing: unavailableRanges maps each row (Depth) to the last
                    // fragment placed in it. New rows are opened as 0, 1, 2 and so on, so the keys
                    // stay consecutive.
                    if (autoArrange)
                    {
                        // reordering

                        var unavailableRanges = new Dictionary<int, ISequenceFragment>();

                        // Sorted by start, with the longer fragment (larger stop) first for equal
                        // starts, so a containing fragment takes the lower row.
                        var forReOrdering =
                            fragmentsList.OrderBy(item => item.StartAminoAcid).ThenByDescending(item => item.StopAminoAcid).ToList();

                        foreach (var item in forReOrdering)
                        {
                            var freeDepth = -1;

                            // Takes the first row, in the dictionary's enumeration order, whose
                            // last fragment stops strictly before this one starts. Touching ends
                            // do not share a row, so (1,5) and (5,7) land on different rows.
                            foreach (var dKey in unavailableRanges.Keys)
                            {
                                var testItem = unavailableRanges[dKey];

                                if (testItem.StopAminoAcid < item.StartAminoAcid)
                                {
                                    freeDepth = dKey;
                                    break;
                                }
                            }

                            if (freeDepth < 0)
                            {
                                // When no row is free, opens one after the highest, or row 0 for
                                // the very first fragment. For example, (1,5) goes to row 0; (3,8)
                                // overlaps it and goes to row 1; (6,10) starts after 5 and returns
                                // to row 0.
                                freeDepth = unavailableRanges.Count > 0 ? unavailableRanges.Keys.Max() + 1 : 0;
                            }

                            // Writes the row onto the fragment object itself, which is the same
                            // object placed in the returned list.
                            item.Depth = freeDepth;

                            // Records this fragment as the row's newest occupant. Fragments arrive
                            // in start order and never overlap within a row, so the newest has the
                            // largest stop, and testing only it is enough.
                            if (!unavailableRanges.ContainsKey(freeDepth))
                            {
                                unavailableRanges.Add(freeDepth, item);
                            }
                            else
                            {
                                unavailableRanges[freeDepth] = item;
                            }
                        }
                    }

                    // Returns a new list in source order, not in sorted order.
                    return fragmentsList.ToList();
                }

            }

            // Reached for an empty source or an unrecognised first item.
            return new List<ISequenceFragment>();
        }

       

        #endregion

        #region export

        /// <summary>
        /// Renders a Clone rather than this instance, passing the requested pixel size and dpi to
        /// ImageHelper.
        /// </summary>
        public BitmapSource GetImage(int width, int height, int dpi)
        {
            return ImageHelper.GetImage(Clone(), width, height, dpi);
        }

        /// <summary>
        /// Writes to fileName with the given extension; like GetImage, it works on a Clone rather
        /// than this instance.
        /// </summary>
        public void SaveImage(string fileName, string extension, int width, int height, int dpi)
        {
            ImageHelper.SaveImage(Clone(), fileName, extension, width, height, dpi);
        }

        #endregion
    }
}
