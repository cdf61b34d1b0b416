/*
 * Draws an axis from its major ticks onto a drawing context for a given screen size.
 */
using System.Windows;
using System.Windows.Media;
using MassSpecGraph.Axis;

namespace MassSpecGraph.Renderer.Axis
{
    internal interface IAxisRenderer
    {
        void Render(VisualCollection collection, DrawingContext drawingContext, TickCollection majorTicks, Size screenSize);
    }
}
