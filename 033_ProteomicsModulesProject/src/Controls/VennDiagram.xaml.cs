/*
 * Draws a two-set Venn diagram on a canvas from the XAML. It has two overlapping circles, the
 * counts for A only, B only and both, and optional set names along the top. Each of the five
 * dependency properties calls the same callback, which forces a render. Every render throws away
 * all canvas children and builds them again, taking sizes from the canvas height.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Proteomics.Modules.Project.Controls
{
    /// <summary>
    /// Interaction logic for VennDiagram.xaml
    /// </summary>
    public partial class VennDiagram : UserControl
    {
        public VennDiagram()
        {
            InitializeComponent();
        }

        public int NumA
        {
            get => (int)GetValue(NumAProperty);
            set => SetValue(NumAProperty, value);
        }

        /// <summary>
        /// All three counts start at 0 and share the change callback, so changing any one of them
        /// redraws the whole diagram.
        /// </summary>
        public static readonly DependencyProperty NumAProperty =
            DependencyProperty.Register("NumA", typeof(int), typeof(VennDiagram), new UIPropertyMetadata(0, PropertyChanged));

        public int NumB
        {
            get => (int)GetValue(NumBProperty);
            set => SetValue(NumBProperty, value);
        }

        public static readonly DependencyProperty NumBProperty =
            DependencyProperty.Register("NumB", typeof(int), typeof(VennDiagram), new UIPropertyMetadata(0, PropertyChanged));

        public int NumAB
        {
            get => (int)GetValue(NumABProperty);
            set => SetValue(NumABProperty, value);
        }

        public static readonly DependencyProperty NumABProperty =
            DependencyProperty.Register("NumAB", typeof(int), typeof(VennDiagram), new UIPropertyMetadata(0, PropertyChanged));

        public string LabelA
        {
            get => (string)GetValue(LabelAProperty);
            set => SetValue(LabelAProperty, value);
        }

        public static readonly DependencyProperty LabelAProperty =
            DependencyProperty.Register("LabelA", typeof(string), typeof(VennDiagram), new UIPropertyMetadata(string.Empty, PropertyChanged));

        public string LabelB
        {
            get => (string)GetValue(LabelBProperty);
            set => SetValue(LabelBProperty, value);
        }

        public static readonly DependencyProperty LabelBProperty =
            DependencyProperty.Register("LabelB", typeof(string), typeof(VennDiagram), new UIPropertyMetadata(string.Empty, PropertyChanged));

        /// <summary>
        /// Only the height is read, and it sizes the horizontal layout as well. The diagram fits
        /// when the canvas is at least as wide as it is tall.
        /// </summary>
        public double CanvasSize => _canvas.ActualHeight;

        public static void PropertyChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            var control = dp as VennDiagram;
            if (control == null || object.Equals(args.NewValue, args.OldValue))
                return;
            control.InvalidateVisual();
        }

        /// <summary>
        /// The canvas is cleared first because every render adds new shapes; without the clear,
        /// copies would pile up.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            _canvas.Children.Clear();
            DrawCircles();
            DrawLabels();
        }

        void DrawCircles()
        {
            // For a height of 300, each circle has a diameter of 200. Circle A covers x 0 to 200
            // and circle B covers x 100 to 300, so they overlap between 100 and 200. Both have a
            // top of 50, which centres them vertically.
            double diameter = CanvasSize * 2 / 3;

            Ellipse ellipseA = new Ellipse()
            {
                Width = diameter,
                Height = diameter,
                Fill = new SolidColorBrush(Color.FromArgb(120, 255, 0, 0))
            };

            Canvas.SetLeft(ellipseA, 0);
            Canvas.SetTop(ellipseA, (CanvasSize - ellipseA.Height) / 2);

            Ellipse ellipseB = new Ellipse()
            {
                Width = diameter,
                Height = diameter,
                Fill = new SolidColorBrush(Color.FromArgb(120, 0, 0, 255))
            };

            // Circle B is placed against the right edge at the distance set by the height, which
            // mirrors circle A on the left.
            Canvas.SetLeft(ellipseB, CanvasSize - ellipseB.Width);
            Canvas.SetTop(ellipseB, ((CanvasSize - ellipseB.Height) / 2));

            _canvas.Children.Add(ellipseA);
            _canvas.Children.Add(ellipseB);
        }

        void DrawLabels()
        {
            var numALabel = CreateLabel(NumA.ToString());
            // A new TextBlock reports an ActualHeight of 0 until it has been measured and
            // arranged, so this call has to come before its size is used to centre it.
            MeasureControl(numALabel);
            // With a height of 300, the A-only count starts at x 37.5, inside the part of circle A
            // that does not overlap.
            Canvas.SetLeft(numALabel, CanvasSize * 0.125);
            Canvas.SetTop(numALabel, (CanvasSize / 2) - (numALabel.ActualHeight / 2));

            var numBLabel = CreateLabel(NumB.ToString());
            MeasureControl(numBLabel);
            // The right edge of the label sits at 262.5, the mirror image of A's left edge, so the
            // label's width is taken off.
            Canvas.SetLeft(numBLabel, CanvasSize - (CanvasSize * 0.125) - numBLabel.ActualWidth);
            Canvas.SetTop(numBLabel, (CanvasSize / 2) - (numBLabel.ActualHeight / 2));

            var numABLabel = CreateLabel(NumAB.ToString());
            MeasureControl(numABLabel);
            // The label's left edge, not its centre, is placed at the midpoint, so the shared
            // count starts at x 150.
            Canvas.SetLeft(numABLabel, (CanvasSize / 2));
            Canvas.SetTop(numABLabel, (CanvasSize / 2) - (numABLabel.ActualHeight / 2));

            _canvas.Children.Add(numALabel);
            _canvas.Children.Add(numBLabel);
            _canvas.Children.Add(numABLabel);

            // The names row is drawn when either name is non-empty, and then both labels are
            // added, even if one of them is empty.
            if (!string.IsNullOrEmpty(LabelA) || !string.IsNullOrEmpty(LabelB))
            {
                // Label A sits at x 0, so its width is never needed and it is not measured.
                var labelA = CreateLabel(LabelA);
                Canvas.SetLeft(labelA, 0);
                Canvas.SetTop(labelA, 10);

                var labelB = CreateLabel(LabelB);
                MeasureControl(labelB);
                Canvas.SetLeft(labelB, CanvasSize - labelB.ActualWidth);
                Canvas.SetTop(labelB, 10);

                _canvas.Children.Add(labelA);
                _canvas.Children.Add(labelB);
            }
        }

        /// <summary>
        /// Measures with unlimited space so the element takes its natural size, then arranges it at
        /// that size so ActualWidth and ActualHeight are filled in.
        /// </summary>
        void MeasureControl(UIElement control)
        {
            control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            control.Arrange(new Rect(control.DesiredSize));
        }

        TextBlock CreateLabel(string text) =>
            new TextBlock()
            {
                Text = text,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
            };
    }
}
