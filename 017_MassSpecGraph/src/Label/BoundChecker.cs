/*
 * Hides labels whose screen position falls outside the drawing area. Execute gathers the LabelInfo
 * of each visible label, and Search clears IsVisible for any that pass an edge; it never makes a
 * label visible, so running it twice in a row is harmless.
 */
using System.Collections.Generic;
using System.Windows;
using MassSpecGraph.Series.Label;

namespace MassSpecGraph.Label
{
    /// <summary>
    /// Removes the labels that are out of bound
    /// </summary>
    internal class BoundChecker
    {
        public void Execute(LabelCollection labels, Size screenSize)
        {
            var labelInfos = new List<LabelInfo>();

            foreach (var item in labels)
            {
                // Labels with no layout info, or already hidden, are skipped, so Search never
                // reads a null LabelInfo.
                if (item.LabelInfo == null || !item.LabelInfo.IsVisible)
                {
                    continue;
                }
                
                labelInfos.Add(item.LabelInfo);
            }

            this.Search(labelInfos, screenSize);
        }

        private void Search(IList<LabelInfo> labelInfos, Size screenSize)
        {
            for (var index = 0; index < labelInfos.Count; index++)
            {
                // if labels do not fit on screen remove them
                if (labelInfos[index].LabelScreenPoint.X < 0 ||
                    labelInfos[index].LabelScreenPoint.Y < 0 - (labelInfos[index].DesiredHeight + 2) ||
                    labelInfos[index].LabelScreenPoint.X + labelInfos[index].DesiredWidth > screenSize.Width ||
                    labelInfos[index].LabelScreenPoint.Y > screenSize.Height)
                {
                    // A label may rise up to its height plus 2 above the top edge: with
                    // DesiredHeight 12 it stays visible down to Y = -14. The right-edge test uses
                    // the full width, but the bottom test uses only the top Y.
                    labelInfos[index].IsVisible = false;
                }
            }
        }
    }
}
