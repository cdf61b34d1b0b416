/*
 * Shared base for peak-detection steps that wraps the DeconTools peak detector. A derived step can
 * pass in an event aggregator to get an output event for messages. It then calls
 * GetDeconToolsPeaks with its X/Y data. That call applies the current PeakToBackgroundRatio and
 * picks the raw-data type according to whether the input is a centroided mass spectrum.
 */
using System.Collections.Generic;
using DeconTools.Backend;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps.Algorithms;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SelvaTor.Processing.Steps
{
    public abstract class PeakDetectionBase : ProcessingStepBase
    {
        private double _peakToBackgroundRatio = 2.0;

        protected PeakDetectionBase()
        {
        }


        protected PeakDetectionBase(IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;
            // The null-conditional operator leaves Output null when no aggregator is given, so
            // derived code must check Output before publishing to it.
            Output = EventAggregator?.GetEvent<OutputDetailedEvent>();
        }

        /// <summary>
        /// A plain property: it raises no change notification and is not added to any persisted
        /// parameters in this class.
        /// </summary>
        public double PeakToBackgroundRatio
        {
            get => _peakToBackgroundRatio;
            set => _peakToBackgroundRatio = value;
        }

        protected IEventAggregator EventAggregator { get; set; }
        protected OutputDetailedEvent Output { get; set; }

        protected List<Peak> GetDeconToolsPeaks(IXYData xyData)
        {
            var peakDetection = new DeconToolsPeakDetectorV2
            {
                PeakToBackgroundRatio = PeakToBackgroundRatio,
                PeakFitType = PeakFitType.Apex,
                RawDataType = RawDataType.Weird,
                IsDataThresholded = true
            };

            // Only centroided mass spectra switch the data type. Profile spectra and any other
            // IXYData keep RawDataType.Weird.
            if (xyData is IMassSpectrum data && data.IsCentroid)
            {
                peakDetection.RawDataType = RawDataType.OrbitrapFT;
            }

            return peakDetection.FindPeaks(xyData.XValues, xyData.YValues);
        }
    }
}
