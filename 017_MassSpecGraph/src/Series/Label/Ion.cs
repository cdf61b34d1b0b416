/*
 * Labels a peak with its fragment ion series and length, building display text such as "y7" and
 * picking a drawing color per series; the two constructors that take a series set the same fields.
 */
using System.Windows.Media;

namespace MassSpecGraph.Series.Label
{
    public class Ion : LabelBase
    {
        private IonSeries ion;
        private string text;

        public override string TextFieldHeader => string.Empty;

        public override string ShortText => text;

        public override string Text => text;

        /// <summary>
        /// Leaves the series and text unassigned, so ShortText and Text return null for labels
        /// built this way.
        /// </summary>
        public Ion(DataPoint dataPoint) : base(dataPoint)
        {
        }

        public Ion(IonSeries ion, int length, double mz, double intensity) : base(mz, intensity)
        {
            this.ion = ion;
            // Concatenating the enum calls its ToString, so series y with length 7 gives "y7".
            this.text = ion + length.ToString();
        }

        public Ion(IonSeries ion, int length, double mz, double intensity, params PopupInfo[] popupInfo) : base(mz, intensity, popupInfo)
        {
            this.ion = ion;
            this.text = ion + length.ToString();
        }

        public override Color GetColor()
        {
            switch (ion)
            {
                case IonSeries.x:
                    return Colors.Green;
                case IonSeries.b:
                    return Colors.BlueViolet;
                case IonSeries.y:
                    return Colors.Blue;
                case IonSeries.c:
                    return Colors.Orange;
                case IonSeries.z:
                    return Colors.OrangeRed;
                case IonSeries.zRadical:
                    return Colors.Crimson;
                // Any series value not listed above falls back to yellow-green.
                default:
                    return Colors.YellowGreen;
            }
        }
    }
}
