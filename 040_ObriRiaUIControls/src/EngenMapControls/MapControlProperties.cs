/*
 * Holds the settings a map render reads: the cell size, the label font, and a three-stop colour
 * scale that pairs min, mid and max values with matching colours.
 */
using System.Windows.Media;

namespace ObriRia.UI.Controls.EngenMapControls
{
    class MapControlProperties
    {
        public double CellWidth { get; set; }
        public double CellHeight { get; set; }
        public FontFamily LabelFontFamily { get; set; }
        public double LabelFontSize { get; set; }

        public Color MinColor { get; set; }
        public Color MidColor { get; set; }
        public Color MaxColor { get; set; }

        public double MinValue { get; set; }
        public double MidValue { get; set; }
        public double MaxValue { get; set; }


    }
}
