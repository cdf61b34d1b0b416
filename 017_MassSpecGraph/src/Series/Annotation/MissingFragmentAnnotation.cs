/*
 * Marks an expected fragment ion that has no matching peak. The constructor looks in the series
 * for a point within tolerance of mz. When none is found, it builds a half-transparent dotted
 * vertical line and an optional text label, colored and raised by ion series. Render only passes
 * those child annotations on to the Canvas, and only while the collection's ShowIonSeriesLabels is
 * set.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Axis;
    using Label;
    using Media = System.Windows.Media;

    public class MissingFragmentAnnotation : PlotAnnotationBase
    {
        private Media.Color color;
        private IList<PlotAnnotationBase> annotations;
        private DataSeriesCollection dataSeries;

        public MissingFragmentAnnotation(DataSeriesCollection dataSeries, SeriesBase series, IonSeries ion,
                                         int length, int charge, double mz, double tolerance, bool showLabels)
        {
            this.dataSeries = dataSeries;
            annotations = new List<PlotAnnotationBase>();

            // The label joins the ion series name, the length when positive and "+charge" when the
            // charge exceeds 1: series y, length 5, charge 2 gives "y5+2"; charge 1 gives "y5".
            var label = string.Format("{0}{1}{2}", ion, length > 0 ? length.ToString() : "", charge > 1 ? "+" + charge : "");

            color = GetColor(ion);
            double offset = GetOffset(ion);

            int nearestDataPoint = -1;

            // Looks from the low edge of the tolerance window. If the point found lies outside the
            // window on either side, or none exists, nothing matched.
            nearestDataPoint = series.FindIndexOfNearestDataPoint(mz - tolerance);

            // There is a miss when no index came back or when the point found lies more than
            // tolerance away from mz.
            if ((nearestDataPoint == -1) || (System.Math.Abs(series.GetDataPoint(nearestDataPoint).X - mz) > tolerance))
            {
                AddMissedFragmentAnnotation(series, mz, showLabels, label, offset, true);
            }
        }

        /// <summary>
        /// Both child annotations take their height from the collection's VisibleYRange at
        /// construction time, so a later zoom does not change where they start.
        /// </summary>
        private void AddMissedFragmentAnnotation(SeriesBase series, double mz, bool showLabels, string label, double offset, bool showMisses)
        {
            // Alpha 128 makes the miss marker about half transparent while keeping the series'
            // color.
            color = Media.Color.FromArgb(128, color.R, color.G, color.B);

            // Skipped if the series already has an annotation starting at exactly this mz (exact
            // double equality), so the same position is not marked twice.
            if (series.Annotations.Count(o => o.Start.X == mz) == 0)
            {
                // The dotted line runs from below the top of the visible range down to 0: range
                // end 1000 with offset .08 starts it at 920.
                annotations.Add(new LineAnnotation(color, 2, Media.DashStyles.Dot, mz, dataSeries.VisibleYRange.End - dataSeries.VisibleYRange.End * offset, mz, 0));
                if (showLabels)
                {
                    annotations.Add(new TextAnnotation(label, color, "Calibri", 12, mz, dataSeries.VisibleYRange.End - dataSeries.VisibleYRange.End * offset));
                }
            }
        }

        /// <summary>
        /// Ion series without a case of their own, a among them, get YellowGreen.
        /// </summary>
        private Media.Color GetColor(IonSeries ionSeries)
        {
            switch (ionSeries)
            {
                case IonSeries.x:
                    return Media.Colors.Green;
                case IonSeries.b:
                    return Media.Colors.BlueViolet;
                case IonSeries.y:
                    return Media.Colors.Blue;
                case IonSeries.c:
                    return Media.Colors.Orange;
                case IonSeries.z:
                    return Media.Colors.OrangeRed;
                case IonSeries.zRadical:
                    return Media.Colors.Crimson;
                default:
                    return Media.Colors.YellowGreen;
            }
        }

        /// <summary>
        /// Each ion series gets its own fraction below the top of the range, so lines and labels
        /// for different series start at different heights.
        /// </summary>
        private double GetOffset(IonSeries ionSeries)
        {
            switch (ionSeries)
            {
                case IonSeries.a:
                    return .05;
                case IonSeries.x:
                    return .06;
                case IonSeries.b:
                    return .07;
                case IonSeries.y:
                    return .08;
                case IonSeries.c:
                    return .09;
                case IonSeries.z:
                    return .1;
                case IonSeries.zRadical:
                    return .2;
                default:
                    return .05;
            }
        }

        /// <summary>
        /// Uses the collection passed in here, not the one kept from construction; when
        /// ShowIonSeriesLabels is off nothing is drawn.
        /// </summary>
        internal override void Render(Canvas canvas, DataSeriesCollection dataSeries, Size screenSize)
        {
            if (dataSeries.ShowIonSeriesLabels)
            {
                foreach (var annotation in annotations)
                {
                    annotation.Render(canvas, dataSeries, screenSize);
                }
            }
        }
    }
}
