/*
 * Renders a series at a screen size and removes events from an element.
 */
using System.Windows;
using MassSpecGraph.Series;

namespace MassSpecGraph.Renderer
{
    internal interface IRenderer
    {
        bool RemoveEvents(FrameworkElement element);
        void Render(SeriesBase series, Size screenSize);
    }
}
