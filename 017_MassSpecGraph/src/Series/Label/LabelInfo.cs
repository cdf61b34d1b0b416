/*
 * Holds the layout of one peak label: its measured size, the peak's screen position and offsets
 * that move the label off its default place. The derived points place the label centred directly
 * above the peak, apply the offsets and give the box's far corner. Other labels it collides with
 * are kept in OverlappingLabels.
 */
namespace MassSpecGraph.Series.Label
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows;

    [DebuggerDisplay("x:{PeakScreenPoint.X}, y:{PeakScreenPoint.Y}, label:{Label}, (xOffset:{XLabelOffset}, yOffset:{YLabelOffset}, isVisible:{IsVisible})")]
    internal class LabelInfo
    {
        public string Label { get; set; }
        public double DesiredWidth { get; set; }
        public double DesiredHeight { get; set; }
        public IList<LabelInfo> OverlappingLabels { get; set; }
        public double XLabelOffset { get; set; }
        public double YLabelOffset { get; set; }
        public bool IsVisible { get; set; }
        public DataPoint DataPoint { get; set; }
        public Point PeakScreenPoint { get; set; }

        public Point PopupScreenPoint
        {
            // Bottom-right corner of the offset label box: peak (100, 200), size 40 × 20, no
            // offsets gives (120, 200).
            get { return new Point(LabelScreenPoint.X + DesiredWidth, LabelScreenPoint.Y + DesiredHeight); }
        }

        internal Point BaseLabelScreenPoint
        {
            // Top-left corner of a box centred over the peak with its bottom on the peak, ignoring
            // offsets: the example above gives (80, 180).
            get { return new Point(PeakScreenPoint.X - DesiredWidth / 2.0, PeakScreenPoint.Y - DesiredHeight); }
        }

        internal Point LabelScreenPoint
        {
            // Same corner with offsets applied; a positive YLabelOffset moves the label up, so
            // YLabelOffset 10 turns (80, 180) into (80, 170).
            get { return new Point(PeakScreenPoint.X - DesiredWidth / 2.0 + XLabelOffset, PeakScreenPoint.Y - DesiredHeight - YLabelOffset); }
        }


        public LabelInfo(DataPoint dataPoint, double desiredWidth, double desiredHeight, Point screenPoint)
        {
            OverlappingLabels = new List<LabelInfo>();
            DataPoint = dataPoint;
            DesiredWidth = desiredWidth;
            DesiredHeight = desiredHeight;
            PeakScreenPoint = screenPoint;
            IsVisible = true;
        }
    }
}
