using ObriRia.UI.Controls.SequenceViewerControls.Renderers;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriRia.UI.Controls.SequenceViewerControls {
    /// <summary>
    /// A wrapper around a content control to display a sequence viewer
    ///
    /// This displays single or multiple sequences to view
    /// their sequence and fragments: this is useful if there are
    /// large numbers of fragments being shown (such as mutations or glycans)
    /// along a sequence, it can be helpful to visualize general positions
    /// and views
    /// </summary>
    class SequenceControl : ContentControl {
        #region State
        /// <summary>
        /// The canvas is the only content; the renderer adds visuals to it as children, and those
        /// children are cleared before each render.
        /// </summary>
        readonly Canvas _canvas;
        readonly SequenceRenderer _sequenceRenderer; // singular
        Size _size;
        string _sequence;
        IList<ISequenceFragment> _fragments;
        SequenceControlProperties _properties;
        /// <summary>
        /// This starts as true so the first OnRender draws even before any property is set.
        /// </summary>
        bool _renderingRequired = true;
        /// <summary>
        /// This is a public delegate field rather than an event. It receives the sender passed on
        /// by the renderer.
        /// </summary>
        public SequenceFragmentClickedHandler SequenceFragmentClicked; // event against the sequence control
        #endregion

        #region Ctor/dtor
        public SequenceControl() {
            _properties = new SequenceControlProperties();
            _canvas = new Canvas() {
                HorizontalAlignment = HorizontalAlignment.Stretch,  // stretch to the resized control
                VerticalAlignment = VerticalAlignment.Top,          // align the rendering to the top
                IsHitTestVisible = true,                            // forward events for sequence fragments
            };
            this.Content = _canvas;
            // The renderer is created once and owns drawing into this canvas for the life of the
            // control.
            _sequenceRenderer = new SequenceRenderer(_canvas);
            _sequenceRenderer.SequenceFragmentBarClicked += OnSequenceFragmentClicked;
        }
        #endregion

        #region Funcionality/Events
        // forwards a child sequence fragment clicked event  to show
        private void OnSequenceFragmentClicked(object sender, SequenceFragmentClickedEventArgs e) {
            SequenceFragmentClicked?.Invoke(sender, e);
        }
        #endregion

        #region API
        /// <summary>
        /// The sequence to be shown
        /// </summary>
        public string Sequence {
            get { return _sequence; }
            set {
                _sequence = value;
                ForceRender();
            }
        }
        /// <summary>
        /// The fragments of sequence to be shown
        /// </summary>
        public IList<ISequenceFragment> Fragments {
            get { return _fragments; }
            set {
                _fragments = value;
                ForceRender();
            }
        }
        protected Size Size {
            get { return _size; }
            set {
                _size = value;
                ForceRender();
            }
        }
        /// <summary>
        /// The properties for the sequences (rendering, brushes, fonts, scaling, fragment values for rendering
        /// colors, etc)
        /// </summary>
        public SequenceControlProperties Properties {
            get { return _properties; }
            set {
                _properties = value;
                ForceRender();
            }
        }

        /// <summary>
        /// Force the invalidate visual
        /// </summary>
        public void ForceRender() {
            this.InvalidateVisual();
            // The flag is set after invalidation, and both happen on the UI thread before the next
            // OnRender, so that render rebuilds the canvas.
            _renderingRequired = true;
        }
        /// <summary>
        /// We want to update the size when overridden
        /// </summary>
        /// <param name="sizeInfo"></param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged(sizeInfo);
            Size = sizeInfo.NewSize;
        }

        protected override void OnRender(DrawingContext drawingContext) {
            // OnRender can run for reasons other than ForceRender; the flag stops the canvas
            // children being rebuilt each time.
            if (_renderingRequired) {
                base.OnRender(drawingContext);
                RenderSequence();
            }
            _renderingRequired = false; 
        }
        #endregion

        #region Non-public/scoped
        private void RenderSequence() {
            // The canvas is cleared before rendering so elements from the last render are not
            // drawn twice.
            ClearCanvas();
            _sequenceRenderer.Render(_sequence, Fragments, Size, _properties);
        }
        private void ClearCanvas() {
            if (_canvas.Children.Count > 0) {
                _canvas.Children.Clear();
            }
        }

        #endregion
    }
}
