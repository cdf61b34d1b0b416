/*
 * Applies Savitzky-Golay smoothing as a pipeline step, with a window of 14 points and polynomial
 * order 2 by default. Execute optionally resamples the data to even spacing through the base
 * class. It then hands the data to SavitzkyGolaySmoother with negative outputs disallowed and
 * titles the output after the input. Any exception is logged through the detailed output and the
 * original data is returned, so a failed smoothing passes the data through unchanged.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps.Algorithms;

namespace SelvaTor.Processing.Steps
{
    // For MEF to work, all processing steps must be exported as both ISmoothing and their real type (which allows us to get whatever functionality they provide, if any)
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(ISmoothing))]
    [Export(typeof(SavitzkyGolaySmoothing))]
    public class SavitzkyGolaySmoothing : SmoothingBase
    {
        private int order;
        private int windowSize;

        public SavitzkyGolaySmoothing()
        {
            windowSize = 14;
            // Set through the property, unlike windowSize, so a change notification is already
            // raised during construction.
            Order = 2;
            Name = "Savitzky Golay Smoothing";
        }

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*A method to apply Savitzky-Golay Smoothing to 2D data.*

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

        [DisplayName("Window Size")]
        [Category("Savitzky Golay")]
        public int WindowSize
        {
            get => windowSize;
            set
            {
                windowSize = value;
                NotifyPropertyChanged(() => WindowSize);
            }
        }

        /// <summary>
        /// Browsable(false) keeps Order out of the property editor, so it stays at its default of 2
        /// unless it is set in code.
        /// </summary>
        [Browsable(false)]
        [DisplayName("Order")]
        [Category("Savitzky Golay")]
        public int Order
        {
            get => order;
            set
            {
                order = value;
                NotifyPropertyChanged(() => Order);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Built from a new PersistedProcessingStep instead of the base list, so every saved
            // setting has to be added here explicitly.
            var parameters = new PersistedProcessingStep(this);
            parameters.AddParameter(nameof(Enabled), Enabled);
            parameters.AddParameter(nameof(WindowSize), WindowSize);
            parameters.AddParameter(nameof(DataSpacing), DataSpacing);
            parameters.AddParameter(nameof(Order), Order);
            return parameters;
        }

        public override IXYData Execute(IXYData xyData)
        {
            if (Enabled)
            {
                OutputDetailedText("     Savitzky Golay Smoothing Started (Window Size = " + WindowSize + ", Order=" + order + ")");
                try
                {
                    var dataToSmooth = xyData;
                    // A spacing of 0 or less skips resampling and smooths the original points.
                    if (DataSpacing > 0)
                    {
                        dataToSmooth = ConvertIrregularSpacedDataToRegular(xyData, DataSpacing);
                    }

                    // The smoother reads the backing fields directly, which hold the same values
                    // the properties expose.
                    var smoothedData = new SavitzkyGolaySmoother
                    {
                        PointsForSmoothing = windowSize,
                        PolynomialOrder = order,
                        NegativeValues = false
                    }.Smooth(dataToSmooth);

                    // Uses the title of the original input, not of the resampled copy.
                    smoothedData.Title = "Smoothed " + xyData.Title;

                    return smoothedData;
                }
                catch (Exception e)
                {
                    OutputDetailedText("     Savitzky Golay Smoothing Failed! See Error below:");
                    OutputDetailedText("ERROR: " + e);
                }
            }

            // Reached when the step is disabled or after a failure. In both cases the caller gets
            // the input object itself.
            return xyData;
        }
    }
}
