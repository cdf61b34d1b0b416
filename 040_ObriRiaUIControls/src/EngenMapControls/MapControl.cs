/*
 * Hosts a canvas and redraws a map whenever its data or display settings change. Setting Data
 * moves the CollectionChanged subscription from the old collection to the new one. Setting either
 * Data or Properties invalidates the visual. OnRender then empties the canvas and passes the
 * drawing context, the data and the properties to the MapRenderer, which was built around that
 * same canvas.
 */
#region Imports

using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObriRia.UI.Controls.EngenMapControls.Renderers;

#endregion

namespace ObriRia.UI.Controls.EngenMapControls
{
    class MapControl: ContentControl 
    {

        #region Fields

        private readonly Canvas _canvas;
        private readonly MapRenderer _mapRenderer;
        private MapControlProperties _properties;
        private EngenDataCollection _data;

        #endregion

        #region Properties

        public MapControl(MapControlProperties properties)
        {
            // The canvas is pinned to the top-left corner and takes part in hit testing; it
            // becomes the control's Content at the end of the constructor.
            _canvas = new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = true
            };

            // The renderer shares the canvas that OnRender empties before each render.
            _mapRenderer = new MapRenderer(_canvas);
            _properties = properties;

            Content = _canvas;
        }

        public EngenDataCollection Data
        {
            get
            {
                return _data;
            }
            set
            {
                // Unsubscribing from the replaced collection stops it from still triggering
                // redraws of this control.
                if (_data != null)
                {
                    _data.CollectionChanged -= DataCollectionChanged;
                }

                if (value != null)
                {
                    value.CollectionChanged += DataCollectionChanged;
                }

                _data = value;
                // Null is accepted here; the render still runs and passes null data to the
                // renderer.
                ForceRender();
            }
        }
        

        public MapControlProperties Properties
        {
            get { return _properties; }
            set
            {
                _properties = value;
                ForceRender();
            }
        }

        private void ForceRender()
        {
            this.InvalidateVisual();
        }


        #endregion

        #region Overrides

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // The canvas children are removed before every render pass, so the renderer always
            // starts from an empty canvas.
            ClearCanvas();
            _mapRenderer.Render(drawingContext, _data, _properties);
        }
        #endregion

        #region Methods

        private void ClearCanvas()
        {
            if (_canvas.Children.Count > 0)
            {
                _canvas.Children.Clear();
            }
        }

        #endregion

        #region EventHandling
        /// <summary>
        /// Every kind of collection change (add, remove, reset and so on) schedules a full redraw.
        /// </summary>
        private void DataCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ForceRender();
        }
        #endregion
    }
}
