/*
 * Labels a point by its X value alone: ShortText rounds X to three decimals, Text shows it
 * unrounded, and the label color is transparent.
 */
using System.Windows.Media;

namespace MassSpecGraph.Series.Label
{
    public class Peak : LabelBase
    {
        public override string TextFieldHeader
        {
            get { return "X: "; }
        }

        public override string ShortText
        {
            // X of 1234.56789 shows as 1234.568 where the culture uses a dot separator.
            get { return X.ToString("F3"); }
        }

        public override string Text
        {
            get { return X.ToString(); }
        }

        public Peak(DataPoint dataPoint)
            : base(dataPoint)
        {
        }

        public Peak(double x, double y)
            : base(x, y)
        {
        }

        /// <summary>
        /// The popup array is passed to the base class, which stores it as the PopupInfo list.
        /// </summary>
        public Peak(double x, double y, params PopupInfo[] popupInfo)
            : base(x, y, popupInfo)
        {
        }

        public override Color GetColor()
        {
            return Colors.Transparent;
        }
    }
}
