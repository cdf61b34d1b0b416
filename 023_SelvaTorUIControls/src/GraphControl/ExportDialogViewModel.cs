using System;
using MassSpecGraph;

namespace SelvaTor.UI.Controls.GraphControl
{
    /// <summary>
    /// The settings of an image export of one graph: size in pixels, resolution and the texts, all
    /// taken from the graph as it is shown.
    /// </summary>
    public class ExportDialogViewModel
    {
        public ExportDialogViewModel(MassSpecGraph.GraphControl graph)
        {
            Graph = graph;
            Dpi = 300;
            // The shown size at the export resolution; a graph not laid out yet gets 4 x 3 inches.
            Width = graph.ActualWidth > 0 ? (int)Math.Round(graph.ActualWidth * Dpi / 96d) : 4 * Dpi;
            Height = graph.ActualHeight > 0 ? (int)Math.Round(graph.ActualHeight * Dpi / 96d) : 3 * Dpi;
            Title = graph.Title;
            XAxisTitle = graph.XAxis?.Title;
            YAxisTitle = graph.YAxis?.Title;
        }

        public MassSpecGraph.GraphControl Graph { get; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Dpi { get; set; }

        public string Title { get; set; }

        public string XAxisTitle { get; set; }

        public string YAxisTitle { get; set; }

        /// <summary>
        /// Writes the graph's visible range to fileName. No line thickness or colour is passed, as
        /// the export shares its series with the shown graph and would restyle it.
        /// </summary>
        public void Export(string fileName, ImageFileFormat format)
        {
            var x = Graph.Series.VisibleXRange;
            var y = Graph.Series.VisibleYRange;
            Graph.SaveImage(fileName, format, Width, Height, Dpi, Title, XAxisTitle, YAxisTitle,
                x?.Start, x?.End, y?.Start, y?.End, null, null, lineThickness: null);
        }
    }
}
