using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// Collection of <see cref="DataPoint"/>'s that can be displayed on a <see cref="MassSpecGraph.GraphControl"/>.
    /// </summary>
    [DataContract]
    public abstract class SeriesBase
    {
        protected LabelCollection peakList;
        protected LabelCollection ionSeriesList;
        private LabelBase selectedLabel;
        private ObservableCollection<PlotAnnotationBase> annotations;

        private VisualizationBase visualizationType;

        /// <summary>
        /// Represents the lowest x value.
        /// </summary>
        [IgnoreDataMember]
        public abstract double MinimumXValue { get; }

        /// <summary>
        /// Represents the highest x value.
        /// </summary>
        [IgnoreDataMember]
        public abstract double MaximumXValue { get; }

        /// <summary>
        /// Represents the lowest y value.
        /// </summary>
        [IgnoreDataMember]
        public abstract double MinimumYValue { get; }

        /// <summary>
        /// Represents the highest y value.
        /// </summary>
        [IgnoreDataMember]
        public abstract double MaximumYValue { get; }

        /// <summary>
        /// Represents the distance between the lowest x and the highest x value. Essentially, MaximumXValue - MinimumXValue.
        /// </summary>
        [IgnoreDataMember]
        public abstract double XValueRange { get; }

        /// <summary>
        /// The title of this particular series that will appear in the legend.
        /// </summary>
        [IgnoreDataMember]
        public string Title { get; set; }

        /// <summary>
        /// Represents whether this series should be rendered over top of all the others.
        /// </summary>
        [IgnoreDataMember]
        public bool IgnoreLabelOverlapExclusion { get; set; }

        /// <summary>
        /// Represents how this series should visualized on a graph.
        /// </summary>
        [IgnoreDataMember]
        public VisualizationBase VisualizationType
        {
            get { return visualizationType; }
            set { visualizationType = value; }
        }

        /// <summary>
        /// Represents a collection of labels to show on the graph.  These are usually project[eak lists in mass-spec.
        /// </summary>
        [IgnoreDataMember]
        public LabelCollection PeakList
        {
            get { return peakList; }
            set
            {
                // Replacing the collection raises SeriesDataChanged. Adding to or removing from
                // the existing collection does not.
                peakList = value;
                OnSeriesDataChanged();
            }
        }

        /// <summary>
        /// Represents a collection of labels to show on the graph.  These are usually project[eak lists in mass-spec.
        /// </summary>
        [IgnoreDataMember]
        public LabelCollection IonSeriesList
        {
            get { return ionSeriesList; }
            set
            {
                ionSeriesList = value;
                OnSeriesDataChanged();
            }
        }

        /// <summary>
        /// Represents a collection of annotation to show on the graph. This can be allure, annotation of peaks.
        /// </summary>
        [IgnoreDataMember]
        public ObservableCollection<PlotAnnotationBase> Annotations
        {
            get { return annotations; }
        }

        /// <summary>
        /// Every assignment raises PeakSelectionChanged, even when the same label is set again.
        /// </summary>
        public LabelBase SelectedLabel
        {
            get { return selectedLabel; }
            set
            {
                selectedLabel = value;
                OnLabelSelectionChanged();
            }
        }

        /// <summary>
        /// Gets the number of data points in the series.
        /// </summary>
        [IgnoreDataMember]
        public abstract int Count { get; }

        /// <summary>
        /// Gets the requested <see cref="DataPoint"/> from the list.
        /// </summary>
        /// <param name="index">Index of the data point requested.</param>
        public abstract DataPoint GetDataPoint(int index);

        /// <summary>
        /// Occurs if the data contained by this series has been changed.
        /// </summary>
        public event EventHandler SeriesDataChanged;

        /// <summary>
        /// Occurs if the user has selected anther peak
        /// </summary>
        public event EventHandler PeakSelectionChanged;

        /// <summary>
        /// Occurs if the user has selected a data point inside the graph area by clicking and/or dragging a selection frame.
        /// </summary>
        public event EventHandler DataSelectionChanged;

        /// <summary>
        /// Handlers cannot subscribe until construction ends, so the SeriesDataChanged raised here
        /// by the PeakList and IonSeriesList setters reaches no one.
        /// </summary>
        protected SeriesBase()
        {
            PeakList = new LabelCollection();
            IonSeriesList = new LabelCollection();
            VisualizationType = new LinePlotVisualization();
            annotations = new ObservableCollection<PlotAnnotationBase>();
            // Any add, remove, replace or clear on Annotations raises SeriesDataChanged.
            annotations.CollectionChanged += (annotations_CollectionChanged);
        }

        void annotations_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnSeriesDataChanged();
        }
        /// <summary>
        /// Writes the field directly, so PeakSelectionChanged is not raised.
        /// </summary>
        internal void ClearLabelSelection()
        {
            selectedLabel = null;
        }


        /// <summary>
        /// Assumes X values ascend. Returns the index of the first point whose X is at or above
        /// dataPoint, limited to the range 0 to Count - 1. An empty series gives -1 and a single
        /// point gives 0. Example: for X = 1, 3, 5, 7, 9 and a value of 6, the search starts at
        /// index 2, steps right to 7 and returns 3.
        /// </summary>
        public int FindIndexOfNearestDataPoint(double dataPoint)
        {
            int upperIndex = -1;

            // Starts at the middle point, with half the count as the first jump.
            BinarySearch(dataPoint, out upperIndex, (int)Math.Floor((double)this.Count / 2), (int)Math.Floor((double)this.Count / 2));

            return upperIndex;
        }

        //  This implementation of the Binary Search Algorithm varies from the classic binary search
        //  algorithm in that the topIndex is not equal to the data bounds - 1 and the btmIndex is not equal to 0 - see
        //  Donald Knuth, The Art of Computer Programming, for a more thorough discussion of the Binary Search Algorithm.
        //
        //  The search takes O(log n) or better.
        private bool BinarySearch(double searchValue, out int upperIndex, int index, int distance)
        {
            if (this.Count == 0)
            {
                upperIndex = -1;
                return false;
            }

            if (this.Count == 1)
            {
                if (this.GetDataPoint(0).X == searchValue)
                {
                    upperIndex = 0;
                    return true;
                }
                else
                {
                    upperIndex = 0;
                    return false;
                }
            }

            // The starting index from FindIndexOfNearestDataPoint and the clamped indexes of the
            // recursive calls always fall inside these bounds.
            if (index > this.Count - 1 || index < 0)
                throw new ArgumentException("The starting index for binary search is out of bounds!");

            double xValue = this.GetDataPoint(index).X;

            if (xValue.CompareTo(searchValue) < 0)
            {
                ++index;

                if (index > this.Count - 1)
                {
                    upperIndex = this.Count - 1;
                    return false;
                }

                xValue = this.GetDataPoint(index).X;

                // The next point to the right decides. If it passes searchValue, it is the upper
                // neighbour.
                if (xValue.CompareTo(searchValue) > 0)
                {
                    upperIndex = index;
                    return false;
                }
                else if (xValue.CompareTo(searchValue) == 0)
                {
                    upperIndex = index;
                    return true;
                }
                else
                {
                    if (index == this.Count - 1)
                    {
                        upperIndex = this.Count - 1;
                        return false;
                    }

                    // Jumps right by half the previous distance, never past the last point. Once
                    // the distance reaches 0, the search moves one point per call.
                    return BinarySearch(searchValue, out upperIndex, Math.Min(this.Count - 1, index + (int)Math.Floor((double)distance / 2)), (int)Math.Floor((double)distance / 2));
                }
            }
            else if (xValue.CompareTo(searchValue) > 0)
            {
                --index;

                if (index < 0)
                {
                    upperIndex = 0;
                    return false;
                }

                xValue = this.GetDataPoint(index).X;

                if (xValue.CompareTo(searchValue) < 0)
                {
                    // index was stepped down, so index + 1 is the point above searchValue.
                    upperIndex = index + 1;
                    return false;
                }
                else if (xValue.CompareTo(searchValue) == 0)
                {
                    upperIndex = index;
                    return true;
                }
                else
                {
                    if (index == 0)
                    {
                        upperIndex = 0;
                        return false;
                    }

                    // Mirrors the rightward jump, never going below 0.
                    return BinarySearch(searchValue, out upperIndex, Math.Max(0, index - (int)Math.Floor((double)distance / 2)), (int)Math.Floor((double)distance / 2));
                }
            }
            else
            {
                upperIndex = index;
                return true;
            }
        }

        /// <summary>
        /// Handlers receive null EventArgs.
        /// </summary>
        internal void OnSeriesDataChanged()
        {
            if (SeriesDataChanged != null)
                SeriesDataChanged(this, null);
        }
        protected void OnLabelSelectionChanged()
        {
            if (PeakSelectionChanged != null)
                PeakSelectionChanged(this, null);
        }
        /// <summary>
        /// The selected data is passed as the sender instead of the series.
        /// </summary>
        internal void OnDataSelectionChanged(object data)
        {
            if (DataSelectionChanged != null)
                DataSelectionChanged(data, null);
        }
    }
}
