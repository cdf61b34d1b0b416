/*
 * Smooths 2D data with a simple moving average and serves as the base for the exponential variant.
 * Execute logs the start, optionally resamples to even spacing, calls the virtual Smooth and names
 * the result after the input. A subclass overrides only Smooth and inherits the rest. When an
 * error occurs, it is logged and the unchanged input is returned, the same result as when the step
 * is disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace SelvaTor.Processing.Steps
{
    // For MEF to work, all processing steps must be exported as both ISmoothing and their real type (which allows us to get whatever functionality they provide)
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(ISmoothing))]
    [Export(typeof(SimpleMovingAverageSmoothing))]
    public class SimpleMovingAverageSmoothing : SmoothingBase
    {
        private int windowSize;

        public SimpleMovingAverageSmoothing()
        {
            windowSize = 14;
            Name = "Simple Moving Average Smoothing";
        }

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*A method to apply Simple Moving Average (SMA) Smoothing to 2D data.*

---

### **Enabled:** ###
Whether to perform the smoothing.

### **Re-Sampling Distance:** ###
The distance between data points prior to smoothing. If set to 0, the original data points will be used.

### **Window Size:** ###
The size of the window to use for smoothing. It should be relative to the average width of a feature (peak).
";
            }
        }



        /// <summary>
        /// Virtual so that the exponential subclass can re-declare it with its own category while
        /// sharing this storage.
        /// </summary>
        [DisplayName("Window Size")]
        [Category("Moving Average")]
        public virtual int WindowSize
        {
            get => windowSize;
            set
            {
                windowSize = value;
                NotifyPropertyChanged(() => WindowSize);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Enabled, WindowSize and DataSpacing are written explicitly on a new
            // PersistedProcessingStep instead of extending the base list.
            var parameters = new PersistedProcessingStep(this);
            parameters.AddParameter(nameof(Enabled), Enabled);
            parameters.AddParameter(nameof(WindowSize), WindowSize);
            parameters.AddParameter(nameof(DataSpacing), DataSpacing);
            return parameters;
        }

        public override IXYData Execute(IXYData xyData)
        {
            if (Enabled)
            {
                // Uses Name, so a subclass's name appears in the log without overriding Execute.
                OutputDetailedText("     " + Name + " Started (Window Size = " + WindowSize + ")");
                try
                {
                    var dataToSmooth = xyData;
                    if (DataSpacing > 0)
                    {
                        dataToSmooth = ConvertIrregularSpacedDataToRegular(xyData, DataSpacing);
                    }

                    // Virtual dispatch: for an ExponentialMovingAverageSmoothing instance, this
                    // runs the exponential override.
                    var smoothedData = Smooth(dataToSmooth);

                    smoothedData.Title = "Smoothed " + xyData.Title;

                    return smoothedData;
                }
                catch (Exception e)
                {
                    OutputDetailedText("     " + Name + " Failed! See Error below:");
                    OutputDetailedText("ERROR: " + e);
                }
            }

            return xyData;
        }

        /// <summary>
        /// Averages a window around each point; fewer than two points are returned as-is. With
        /// WindowSize 14, an interior point i averages i - 7 to i + 6. Near the start the window is
        /// cut: i = 3 averages 0 to 9. Near the end of 100 points, i = 95 averages 88 to 99, which
        /// is 12 points.
        /// </summary>
        protected virtual IXYData Smooth(IXYData xyData)
        {
            if (xyData == null || xyData.Count < 2)
            {
                return xyData;
            }

            // Only Y values are averaged; the X value of each point is copied when the output
            // point is built.
            var xyValues = xyData.YValues.ToList();

            var smoothedXY = new List<XYPoint>();

            for (var i = 0; i < xyData.Count; i++)
            {
                var curWindowSize = WindowSize;
                // Integer division halves the window, so with 14 the nominal range is i - 7 to i +
                // 7. The count, not stopIndex, decides how many points are summed.
                var startIndex = i - WindowSize / 2;
                var stopIndex = i + WindowSize / 2;

                if (startIndex < 0)
                {
                    // startIndex is negative here, so this shrinks the count by the points that
                    // would fall before index 0.
                    curWindowSize = WindowSize + startIndex;
                    startIndex = 0;
                }

                if (stopIndex >= xyData.Count)
                {
                    // stopIndex is at or past Count, so adding Count - stopIndex removes the
                    // overhang. When stopIndex equals Count it removes nothing.
                    curWindowSize = curWindowSize + (xyData.Count - stopIndex);
                }

                // GetRange needs startIndex + curWindowSize to stay within the list. The sum is
                // divided by the number of points actually taken, not by WindowSize.
                var sum = xyValues.GetRange(startIndex, curWindowSize).Sum(y => y);
                // Each output keeps the X of point i, so the result has as many points as the
                // input.
                smoothedXY.Add(new XYPoint(xyData.XValues[i], sum / curWindowSize));
            }

            return new XYData(smoothedXY);
        }
    }
}
