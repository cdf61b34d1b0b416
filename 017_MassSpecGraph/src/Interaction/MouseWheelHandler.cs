/*
 * Zooms the visible X range of a data-series collection in or out around the mouse when the wheel
 * turns over the given control. The constructor subscribes to the control's MouseWheel event. Each
 * event is acted on only while IsEnabled is true. It maps the mouse X to a data value through
 * Size.Width and the current visible range, moves each end of the range toward or away from that
 * value, and writes the new range back.
 */
namespace MassSpecGraph.Interaction
{
    using System.Windows;
    using System.Windows.Input;
    using MassSpecGraph.Series;

    internal class MouseWheelHandler
    {
        /// <summary>
        /// Wheel delta for one notch, so one forward notch gives 1 position and each end of the
        /// range moves 1% of its distance to the mouse.
        /// </summary>
        const double ScrollIncrement = 120d;
        FrameworkElement control;
        DataSeriesCollection dataSeries;

        public Size Size { get; set; }
        public bool IsEnabled { get; set; }

        public MouseWheelHandler(FrameworkElement control, DataSeriesCollection dataSeries)
        {
            this.control = control;
            this.dataSeries = dataSeries;

            control.MouseWheel += CanvasLinePlotControl_MouseWheel;
        }


        void CanvasLinePlotControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (IsEnabled == true)
            {
                var mousePoint = e.GetPosition(control);
                // Example: visible 0..100, mouse at 40, Delta 120 gives start 0.4 and end 99.4, a
                // zoom in. Delta -120 gives -0.4 and 100.6, each then clamped to the total range.
                var numberOfPositions = e.Delta / ScrollIncrement;
                var deltaPercentage = numberOfPositions / 100.0;
                var mouseDataPoint = DataPointConverter.ToDataPoint(mousePoint.X, Size.Width, dataSeries.VisibleXRange);
                var newStartDataPoint = CalculateStartDataPoint(deltaPercentage, mouseDataPoint);
                var newEndDataPoint = CalculateEndDataPoint(deltaPercentage, mouseDataPoint);
                dataSeries.VisibleXRange = new DataRange(newStartDataPoint, newEndDataPoint);
            }
        }

        private double CalculateStartDataPoint(double deltaPercentage, double mouseDataPoint)
        {
            var startDataPoint = dataSeries.VisibleXRange.Start;
            var delta = (mouseDataPoint - startDataPoint) * deltaPercentage;
            var newStartDataPoint = startDataPoint + delta;
            newStartDataPoint = (newStartDataPoint < dataSeries.TotalXRange.Start) ? dataSeries.TotalXRange.Start : newStartDataPoint;
            return newStartDataPoint;
        }
        private double CalculateEndDataPoint(double deltaPercentage, double mouseDataPoint)
        {
            var endDataPoint = dataSeries.VisibleXRange.End;
            var delta = (endDataPoint - mouseDataPoint) * deltaPercentage;
            var newEndDataPoint = endDataPoint - delta;
            newEndDataPoint = (newEndDataPoint > dataSeries.TotalXRange.End) ? dataSeries.TotalXRange.End : newEndDataPoint;
            return newEndDataPoint;
        }
    }
}
