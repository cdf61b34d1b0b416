/*
 * Lets a series' labels be processed against the screen size and the visible X and Y ranges.
 */
using System.Windows;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Label;

namespace MassSpecGraph.Label
{
    public interface ILabelProvider
    {
        void ProcessLabels(LabelCollection peaks, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange);
    }
}
