/*
 * Draws an information popup next to a series' selected label. The popup is a box sized to fit its
 * text and filled with the label's or the series' color. It holds the label text, its Y value and
 * one row per PopupInfo entry. Drawing the box and the text uses helpers and settings inherited
 * from LabelRenderer; this class measures the rows, positions them and restores the label offset
 * it changes while drawing.
 */
using MassSpecGraph.Series;
using MassSpecGraph.Series.Label;
using MassSpecGraph.UI;
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace MassSpecGraph.Renderer
{
    class LabelPopupRenderer : LabelRenderer
    {
        public LabelPopupRenderer(CanvasPlotControl control, Canvas canvas, DataSeriesCollection dataSeries,
             LabelArrangement arrangement)
            : base(control, canvas, dataSeries, arrangement)
        {
        }

        public override void Render(MassSpecGraph.Series.SeriesBase series, System.Windows.Size screenSize)
        {
            // Draws only when the series has a selected label, the collection enables the popup
            // and that label is visible.
            if (series.SelectedLabel != null && dataSeries.ShowSelectedPeakPopup && series.SelectedLabel.LabelInfo.IsVisible)
            {
                DrawPeakInfoPopup(series.SelectedLabel, series.VisualizationType.Color);
            }
        }

        private void DrawPeakInfoPopup(LabelBase peak, Brush color)
        {
            Color newColor = peak.GetColor();
            // A Transparent label color means the series brush is used instead. It is cloned so
            // the opacity change below leaves the series brush alone. The border is white at alpha
            // 144 of 255.
            Brush popupColor = newColor == Colors.Transparent ? color.Clone() : new SolidColorBrush(newColor);
            Brush borderColor = new SolidColorBrush(Color.FromArgb(144, byte.MaxValue, byte.MaxValue, byte.MaxValue));
            popupColor.Opacity = PopupOpacity;

            // Pushes the offset 3 pixels further from the peak in its current direction while the
            // popup is drawn; the stored value is restored afterwards. Zero offset is left as is.
            var originalXLabelOffset = peak.LabelInfo.XLabelOffset;
            if (peak.LabelInfo.XLabelOffset > 0)
            {
                peak.LabelInfo.XLabelOffset += TextXPadding;
            }
            else if (peak.LabelInfo.XLabelOffset < 0)
            {
                peak.LabelInfo.XLabelOffset -= TextXPadding;
            }

            // These FormattedText objects are only measured; DrawLabel below draws the text
            // itself.
            FormattedText xLabel = new FormattedText(peak.TextFieldHeader + peak.Text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Calibri"),
            dataSeries.PeakFontSize, Brushes.White);

            FormattedText yLabel = new FormattedText("Y: " + peak.Y, System.Globalization.CultureInfo.CurrentCulture,
              FlowDirection.LeftToRight,
              new Typeface("Calibri"),
          dataSeries.PeakFontSize, Brushes.White);

            double maxWidthOfText = 0;
            foreach (PopupInfo info in peak.PopupInfo)
            {
                FormattedText other = new FormattedText(info.InfoType + ": " + info.Value, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Calibri"),
                dataSeries.PeakFontSize, Brushes.White);
                maxWidthOfText = Math.Max(maxWidthOfText, other.Width);
            }
            // The box width is the widest of all rows.
            double infoWidth = Math.Max(maxWidthOfText, Math.Max(xLabel.Width, yLabel.Width));
            // The height allows X, Y and one row per PopupInfo entry, with at least three rows.
            double infoHeight = xLabel.Height * Math.Max(3, peak.PopupInfo.Count + 2);

            // The box is drawn while the offset is still widened.
            Path rect = DrawLabelBox(peak, infoWidth, infoHeight, popupColor, borderColor, .5);

            // Text starts 1.5 pixels right of the label point and 2 pixels below the top of the
            // box.
            double xPosition = peak.LabelInfo.LabelScreenPoint.X + 1.5;
            double yPosition = rect.Data.Bounds.Top + 2;
            double height = xLabel.Height;
            DrawLabel(null, peak.TextFieldHeader + peak.Text, xPosition, yPosition);
            DrawLabel(null, "Y: " + peak.Y, xPosition, yPosition + height);

            // Entry i sits i + 2 rows down, after the header and Y rows, so two entries land on
            // rows 2 and 3. Positions come from the index, so the reverse loop order does not
            // change the layout.
            for (int i = peak.PopupInfo.Count - 1; i >= 0; i--)
            {
                DrawLabel(null, peak.PopupInfo[i].InfoType + ": " + peak.PopupInfo[i].Value, xPosition, yPosition + (height * (i + 2)));
            }

            // Restoring here stops the padding from being added again on each render.
            peak.LabelInfo.XLabelOffset = originalXLabelOffset;
        }
    }
}
