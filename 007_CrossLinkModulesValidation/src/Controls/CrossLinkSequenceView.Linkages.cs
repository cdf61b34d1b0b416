using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CrossLink.Modules.Validation.Controls
{
    public partial class CrossLinkSequenceView
    {
        /// <summary>
        /// Draws the link of the selected site as a line from its residue on the alpha row down to
        /// its residue on the beta row. Every residue cell is cellWidth wide, so residue i is
        /// centred at (i + 0.5) * cellWidth within its row; the rows' positions are those of the
        /// last layout pass. Without a selected site nothing is drawn.
        /// </summary>
        private void DrawCrossPeptideLinkages(Grid grid)
        {
            if (site == null || site.FirstSite < 0 || site.SecondSite < 0)
            {
                return;
            }
            var start = alphaSequenceStackPanel.TranslatePoint(new Point((site.FirstSite + 0.5) * cellWidth, alphaSequenceStackPanel.ActualHeight), grid);
            var end = betaSequenceStackPanel.TranslatePoint(new Point((site.SecondSite + 0.5) * cellWidth, 0), grid);
            grid.Children.Add(new Line
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y,
                Stroke = (SolidColorBrush)Application.Current.Resources["XLCrossLinkColorBrush"],
                StrokeThickness = fragmentStrokeThickenss,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            });
        }
    }
}
