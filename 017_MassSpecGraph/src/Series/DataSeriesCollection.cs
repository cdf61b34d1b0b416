using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using MassSpecGraph.Series.Label;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// Holds the plotted series and hands each new series a palette colour. It also keeps the total
    /// and visible axis ranges, and raises DataChanged so the plot redraws.
    /// </summary>
    public class DataSeriesCollection : ObservableCollection<SeriesBase>
    {
        private int colorPaletteIndex;
        private IList<Brush> seriesColorPalette;
        private DataRange visibleXRange, visibleYRange;
        private bool isYAxisZoomed;
        private DataRange totalXDataRange, totalYDataRange;
        private DataRange selectedDataRange;
        private SelectionDirection selectionDirection;
        private SeriesBase selectedSeries;
        private bool showIonSeriesLabels;
        /// <summary>
        /// Scale factors for the top of the Y axis. For example, a maximum of 200 becomes 215.
        /// </summary>
        private const double YPadding = 1.075;
        private const double YPaddingWithLabels = 1.075;

        public event EventHandler DataChanged;
        public event EventHandler PeakSelectionChanged;
        public event EventHandler SeriesSelectionChanged;
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Only stored here.
        /// </summary>
        internal bool ShowSelectedPeakPopup { get; set; }

        internal bool ShowIonSeriesLabels
        {
            get { return showIonSeriesLabels; }
            set
            {
                showIonSeriesLabels = value;
                OnDataChanged();
            }
        }

        internal bool IsSelectionEnabled { get; set; }
        internal bool KeepSelectionVisible { get; set; }

        public int PeakFontSize { get; set; }

        public DataRange TotalXRange
        {
            get { return totalXDataRange; }
        }

        public DataRange TotalYRange
        {
            get { return totalYDataRange; }
        }

        public DataRange VisibleXRange
        {
            get { return visibleXRange; }
            // A new X window recalculates Y from the points now in view, unless the user has
            // zoomed Y.
            set
            {
                visibleXRange = value;
                if (!isYAxisZoomed)
                {
                    UpdateYVisibleRange();
                }
                OnDataChanged();
            }
        }

        public DataRange VisibleYRange
        {
            get { return visibleYRange; }
            set
            {
                SetVisibleYRange(value);
                OnDataChanged();
            }
        }

        public DataRange SelectedDataRange
        {
            get { return selectedDataRange; }
            set
            {
                selectedDataRange = value;
                OnSelectionChanged();
            }
        }

        public SelectionDirection SelectionDirection
        {
            get { return selectionDirection; }
            set { selectionDirection = value; }
        }

        public SeriesBase SelectedSeries
        {
            get { return selectedSeries; }
            set
            {
                selectedSeries = value;
                OnSeriesSelectionChanged();
            }
        }

        public DataSeriesCollection()
        {
            PeakFontSize = 11;
            // Series are given these colours in order. The tenth series starts again from the
            // first colour.
            seriesColorPalette = new List<Brush>
                                                    {
                                                        new SolidColorBrush(Color.FromRgb(10, 58, 74)), // dark cyan  0x0A3A4A
                                                        new SolidColorBrush(Color.FromRgb(115, 138, 2)), // dark yellow green 0x738A02
                                                        new SolidColorBrush(Color.FromRgb(255, 163, 13)), // dark orange 0xFFA30D 
                                                        new SolidColorBrush(Color.FromRgb(242, 85, 22)), // dark corange 0xF25516 
                                                        new SolidColorBrush(Color.FromRgb(201, 5, 2)), // dark red 0xC90502
                                                        new SolidColorBrush(Color.FromRgb(102, 11, 85)), // dark ruby delicious red  |  dark purple 0x660B55
                                                        new SolidColorBrush(Color.FromRgb(25, 102, 116)), // med cyan 0x196674
                                                        new SolidColorBrush(Color.FromRgb(154, 200, 54)), // med yellow green 0x9AC836
                                                        new SolidColorBrush(Color.FromRgb(46, 139, 204)) // med dark blue  0x2E8BCC
                                                    };
            // Leaves every range empty and the palette at its first colour.
            SetupBlankRanges();
        }

        /// <summary>
        /// Method used to reset the visible XRange to the total XRange found in the data.
        /// </summary>
        public void ResetVisibleXDataRange()
        {
            InternalResetVisibleXDataRange();
            OnDataChanged();
        }

        /// <summary>
        /// Method used to reset the visible YRange to show all visible data
        /// given the current x axis is not zoomed.
        /// </summary>
        public void ResetVisibleYDataRange()
        {
            InternalResetVisibleYDataRange();
            OnDataChanged();
        }

        /// <summary>
        /// Method used to reset the visible X and Y data range, and to update the visible Y data range.
        /// </summary>
        public void ResetVisibleDataRanges()
        {
            // Y is reset before X so that isYAxisZoomed is already false. The X reset then
            // recalculates Y from the visible data.
            InternalResetVisibleYDataRange();
            InternalResetVisibleXDataRange();
            OnDataChanged();
        }

        protected override void InsertItem(int index, SeriesBase item)
        {
            base.InsertItem(index, item);
            // Only a transparent colour counts as unset. A colour the caller set is kept, and the
            // palette does not advance.
            if (item.VisualizationType.Color == Brushes.Transparent)
            {
                item.VisualizationType.Color = GetSeriesColor();
            }
            UpdateVisibleRanges(item);
            // Later changes to the series data widen the ranges through item_SeriesDataChanged.
            item.SeriesDataChanged += item_SeriesDataChanged;
            item.PeakSelectionChanged += item_PeakSelectionChanged;
            OnDataChanged();
        }

        protected override void RemoveItem(int index)
        {
            // Handlers are detached before the base removal, while this[index] is still the series
            // being removed.
            this[index].SeriesDataChanged -= item_SeriesDataChanged;
            this[index].PeakSelectionChanged -= item_PeakSelectionChanged;
            base.RemoveItem(index);
            // The ranges only ever grow as series are added. So they are rebuilt from the
            // remaining series, in case the removed one set an extreme. This also sends the
            // palette back to its first colour for the next series added.
            SetupBlankRanges();
            foreach (SeriesBase series in this)
            {
                UpdateVisibleRanges(series);
            }
            OnDataChanged();
        }

        protected override void ClearItems()
        {
            // Handlers must be detached before the base call empties the collection.
            foreach (SeriesBase item in this)
            {
                item.SeriesDataChanged -= item_SeriesDataChanged;
                item.PeakSelectionChanged -= item_PeakSelectionChanged;
            }
            base.ClearItems();
            // Going through the properties raises SeriesSelectionChanged and SelectionChanged.
            SelectedSeries = null;
            SelectedDataRange = null;
            SetupBlankRanges();
            OnDataChanged();
        }

        private void SetVisibleYRange(DataRange value)
        {
            visibleYRange = value;
            // Y counts as zoomed whenever it differs from the total range at either end. While it
            // is zoomed, X changes leave Y alone.
            isYAxisZoomed = (visibleYRange.Start != totalYDataRange.Start || visibleYRange.End != totalYDataRange.End);
        }

        private void SetupBlankRanges()
        {
            colorPaletteIndex = 0;
            visibleXRange = new DataRange();
            // Y starts at (0, 0), so the axis always includes zero. Only a negative minimum can
            // lower Start.
            visibleYRange = new DataRange(0, 0);
            totalXDataRange = new DataRange();
            totalYDataRange = new DataRange();
        }

        private void InternalResetVisibleXDataRange()
        {
            visibleXRange = totalXDataRange;
            if (!isYAxisZoomed)
            {
                ResetVisibleYDataRange();
            }
        }

        private void InternalResetVisibleYDataRange()
        {
            SetVisibleYRange(new DataRange(totalYDataRange.Start, totalYDataRange.End));
        }

        /// <summary>
        /// Method used to return the correct color to use for the
        /// specified series.
        /// </summary>
        /// <returns>The next color to use to render the series.</returns>
        private Brush GetSeriesColor()
        {
            // Wraps around, so colours are reused once the palette runs out.
            if (colorPaletteIndex >= seriesColorPalette.Count)
            {
                colorPaletteIndex = 0;
            }
            return seriesColorPalette[colorPaletteIndex++];
        }

        /// <summary>
        /// Method used to update the graph data ranges to contain the maximum data ranges of all data in all series
        /// </summary>
        /// <param name="item">Current DataSeries being examined</param>
        private void UpdateVisibleRanges(SeriesBase item)
        {
            // Peaks are checked against the current top before it is extended. With End at 1000, a
            // peak at Y = 950 is above 900 and counts as significant.
            bool isPeakListSignificant = false;
            foreach (LabelBase peak in item.PeakList)
            {
                if (peak.Y > 0.9*visibleYRange.End)
                {
                    isPeakListSignificant = true;
                    break;
                }
            }

            // Ranges only widen here, and the total ranges take the result. Data that shrinks
            // never narrows them.
            if (item.MinimumXValue < visibleXRange.Start)
                visibleXRange.Start = item.MinimumXValue;
            if (item.MaximumXValue > visibleXRange.End)
                visibleXRange.End = item.MaximumXValue;
            totalXDataRange.Start = visibleXRange.Start;
            totalXDataRange.End = visibleXRange.End;
            if (item.MinimumYValue < visibleYRange.Start)
                visibleYRange.Start = item.MinimumYValue*YPadding;
            if (item.MaximumYValue > visibleYRange.End)
            {
                if (isPeakListSignificant)
                {
                    visibleYRange.End = item.MaximumYValue*YPaddingWithLabels;
                }
                else
                {
                    visibleYRange.End = item.MaximumYValue*YPadding;
                }
            }
            totalYDataRange.Start = visibleYRange.Start;
            totalYDataRange.End = visibleYRange.End;
        }

        /// <summary>
        /// Method used to update the Y axis based on the current X axis range.
        /// </summary>
        private void UpdateYVisibleRange()
        {
            // Recalculated from zero. Only data whose X falls in the visible window counts, and
            // Start only drops for negative values.
            this.visibleYRange = new DataRange(0, 0);
            foreach (SeriesBase series in this)
            {
                for (int x = 0; x < series.Count; x++)
                {
                    DataPoint data = series.GetDataPoint(x);
                    if (data.IsVisible(VisibleXRange))
                    {
                        // Negative values only lower Start. Positive values never raise it above
                        // zero.
                        if (data.Y < 0 && data.Y < this.visibleYRange.Start)
                        {
                            this.visibleYRange.Start = data.Y;
                        }
                        if (data.Y > this.visibleYRange.End)
                        {
                            visibleYRange.End = data.Y;
                        }
                    }
                }
            }
            // Padding is applied after the scan, so it scales the real data extremes and not
            // earlier padded values.
            AddYPadding();
        }

        /// <summary>
        /// Method used to add the padding on the Y axis.
        /// </summary>
        private void AddYPadding()
        {
            bool isPeakListSignificant = false;
            foreach (SeriesBase series in this)
            {
                foreach (LabelBase peak in series.PeakList)
                {
                    // A peak counts if it is within 10% of the unpadded top.
                    if (peak.Y > 0.9*visibleYRange.End)
                    {
                        isPeakListSignificant = true;
                        break;
                    }
                }
            }
            if (isPeakListSignificant)
            {
                visibleYRange.End *= YPaddingWithLabels;
            }
            else
            {
                visibleYRange.End *= YPadding;
            }
            if (visibleYRange.Start < 0)
            {
                // Only a negative Start is scaled, which pushes it further below zero. A Start of
                // zero stays at zero.
                visibleYRange.Start *= YPadding;
            }
        }

        /// <summary>
        /// Event that fires when a peak within a series is selected.
        /// </summary>
        /// <param name="sender">DataSeries firing event.</param>
        /// <param name="e"></param>
        private void item_PeakSelectionChanged(object sender, EventArgs e)
        {
            if (PeakSelectionChanged != null)
            {
                PeakSelectionChanged(sender, e);
            }
        }

        /// <summary>
        /// Event that fires when the series data changes.
        /// </summary>
        /// <param name="sender">DataSeries firing event.</param>
        /// <param name="e"></param>
        private void item_SeriesDataChanged(object sender, EventArgs e)
        {
            // The sender must be a SeriesBase. The ranges are widened to include the changed
            // series.
            UpdateVisibleRanges((SeriesBase)sender);
            OnDataChanged();
        }

        /// <summary>
        /// Event used to internally alert the plot control that the series has changed and needs to be updated.
        /// </summary>
        internal void OnDataChanged()
        {
            if (DataChanged != null)
            {
                // Listeners receive null EventArgs.
                DataChanged(this, null);
            }
        }

        /// <summary>
        /// Event used to internally alert the plot control that the selected data range has changed
        /// and needs to be updated.
        /// </summary>
        protected void OnSelectionChanged()
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this, null);
            }
        }

        /// <summary>
        /// Event used to alert internally that the selected DataSeries has changed and needs to be updated.
        /// </summary>
        protected void OnSeriesSelectionChanged()
        {
            if (SeriesSelectionChanged != null)
            {
                SeriesSelectionChanged(this, null);
            }
        }
    }
}
