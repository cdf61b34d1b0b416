using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MassSpecGraph.Series.Label
{
    /// <summary>
    /// A labelled point. X and Y are copied from the values given, not linked to the source point.
    /// </summary>
    public abstract class LabelBase : DataPoint
    {
        public LabelBase(DataPoint dataPoint)
            : base(dataPoint.X, dataPoint.Y)
        {
            // This constructor begins with an empty list that can be added to.
            PopupInfo = new List<PopupInfo>();
        }

        /// <summary>
        /// This constructor leaves PopupInfo null.
        /// </summary>
        public LabelBase(double x, double y)
            : base(x, y)
        {
        }

        public LabelBase(double x, double y, params PopupInfo[] popupInfo)
            : base(x, y)
        {
            // The params array is stored as it is, so the list has a fixed size and Add throws
            // NotSupportedException.
            PopupInfo = popupInfo;
        }

        public abstract string TextFieldHeader { get; }
        public abstract string Text { get; }
        public abstract string ShortText { get; }

        /// <summary>
        /// PopupInfo that will get added to the ListView Grid control in OrderedPointLabelControl
        /// </summary>
        public virtual IList<PopupInfo> PopupInfo { get; set; }

        /// <summary>
        /// Provides additional context to the OrderedPointLabelControl
        /// </summary>
        /// <remarks>This Type must inherit from UserControl in order for it to work.</remarks>
        public virtual Type CustomViewType { get; set; }

        /// <summary>
        /// ToolTip object that is displayed when mouse is hovering over the Peak Label. This property should be set by the PlotControl client.
        /// </summary>
        public virtual ToolTip ToolTip { get; set; }

        public virtual bool IsHighlighted { get; set; }

        public abstract Color GetColor();

        internal LabelInfo LabelInfo { get; set; }
    }
}
