using System.Windows.Controls;
using MassSpecGraph.Axis;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// A plot panel: a MassSpecGraph GraphControl with both axes in place, so callers can set axis
    /// titles and annotations right after construction.
    /// </summary>
    public class GraphView : UserControl
    {
        public GraphView()
        {
            // The type is named in full: inside this namespace "GraphControl" is the
            // SelvaTor.UI.Controls.GraphControl namespace.
            GraphControl = new MassSpecGraph.GraphControl
            {
                XAxis = new LinearAxis(),
                YAxis = new LinearAxis()
            };
            Content = GraphControl;
        }

        public MassSpecGraph.GraphControl GraphControl { get; }

        public string GraphTitle
        {
            get { return GraphControl.Title; }
            set { GraphControl.Title = value; }
        }

        public string XAxisTitle
        {
            get { return GraphControl.XAxis.Title; }
            set { GraphControl.XAxis.Title = value; }
        }

        public string YAxisTitle
        {
            get { return GraphControl.YAxis.Title; }
            set { GraphControl.YAxis.Title = value; }
        }
    }
}
