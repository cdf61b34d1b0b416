using System;
using System.Diagnostics;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// Describes the start and end points along an axis (Start may not always be less than End)
    /// </summary>
    [DebuggerDisplay("Start:{Start} - End:{End} (Delta:{Delta})")]
    public class DataRange
    {
        private double start, end;

        /// <summary>
        /// Gets or sets the value of the Start point along an axis
        /// </summary>
        public double Start
        {
            // Delta is recomputed on every set, so it always equals End minus Start and may be
            // negative when Start is greater than End.
            get { return start; }
            set
            {
                start = value;
                Delta = end - start;
            }
        }
        /// <summary>
        /// Gets or sets the value of the End point along an axis
        /// </summary>
        public double End
        {
            get { return end; }
            set
            {
                end = value; 
                Delta = end - start;
            }
        }

        /// <summary>
        /// Gets the difference between the End and Start points
        /// </summary>
        public double Delta { get; private set; }

        /// <summary>
        /// Create a new DataRange that describes the maximum dimensions
        /// </summary>
        public DataRange() : this(Double.MaxValue, Double.MinValue) { }

        /// <summary>
        /// Create a new DataRange with the given start and end points
        /// </summary>
        public DataRange(double start, double end)
        {
            // Assigning Start while end is still 0 gives a temporary Delta; the End assignment
            // corrects it.
            Start = start;
            End = end;
            Delta = end - start;
        }
    }
}
