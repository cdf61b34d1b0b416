/*
 * Smooths a signal with a recursive exponential moving average instead of a windowed mean. The
 * smoothing weight is Constant / (WindowSize + 1). With the defaults of 2 and 14, each new point
 * contributes 2/15, about 0.133, and the running value keeps the rest. X values pass through
 * untouched and only Y values are replaced.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace SelvaTor.Processing.Steps
{
    /// <summary>
    /// Exports are not inherited, so it declares its own. It reuses Execute, resampling and logging
    /// from SimpleMovingAverageSmoothing and replaces only Smooth.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(ISmoothing))]
    [Export(typeof(ExponentialMovingAverageSmoothing))]
    public class ExponentialMovingAverageSmoothing : SimpleMovingAverageSmoothing
    {
        /// <summary>
        /// Numerator of the smoothing weight. Browsable(false) hides it from the property grid, but
        /// it is still written to the persisted parameters.
        /// </summary>
        private double _constant;

        public ExponentialMovingAverageSmoothing()
        {
            _constant = 2;
            Name = "Exponential Moving Average Smoothing";
        }

        [DisplayName("Window Size")]
        [Category("Exponential Moving Average")]
        public override int WindowSize
        {
            get => base.WindowSize;
            set
            {
                base.WindowSize = value;
                NotifyPropertyChanged(() => WindowSize);
            }
        }

        [Browsable(false)]
        [DisplayName("Smoothing Constant")]
        [Category("Exponential Moving Average")]
        public double Constant
        {
            get => _constant;
            set
            {
                _constant = value;
                NotifyPropertyChanged(() => Constant);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Starts from a new PersistedProcessingStep instead of the base list. It therefore
            // lists Enabled, WindowSize and DataSpacing itself before adding Constant.
            var parameters = new PersistedProcessingStep(this);
            parameters.AddParameter(nameof(Enabled), Enabled);
            parameters.AddParameter(nameof(WindowSize), WindowSize);
            parameters.AddParameter(nameof(DataSpacing), DataSpacing);
            parameters.AddParameter(nameof(Constant), Constant);
            return parameters;
        }

        protected override IXYData Smooth(IXYData xyData)
        {
            if (xyData == null || xyData.Count < 2)
            {
                return xyData;
            }

            var newPoints = new double[xyData.Count];

            // With WindowSize 14 and Constant 2 the weight is 2 / 15 = 0.1333. The denominator is
            // never zero for a non-negative window.
            var weight = Constant / (WindowSize + 1);

            double s;

            // xVals holds the Y values of the input, which are the values that get smoothed.
            var xVals = xyData.YValues;

            // Seeding with the first value makes the first output equal to the first input. For Y
            // = [10, 25] the outputs are 10, then 0.1333 * 25 + 10 * 0.8667 = 12.0.
            s = xVals[0];

            for (var i = 0; i < xyData.Count; i++)
            {
                var temp = weight * xVals[i] + s * (1 - weight);

                newPoints[i] = temp;
                s = temp;
            }

            // Reuses the original X values, so the output has the same length and positions as the
            // input.
            return new XYData(xyData.XValues, newPoints);
        }
    }
}
