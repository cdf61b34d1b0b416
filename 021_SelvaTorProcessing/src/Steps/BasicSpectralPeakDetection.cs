/*
 * Detects peaks in an m/z spectrum and returns them as MSPeak objects. Execute publishes a start
 * message with the current PeakToBackgroundRatio and takes the peaks found by the base class's
 * DeconTools detection. It converts them while keeping only those with positive height, then
 * publishes the resulting count. The ratio is stored in the base class; this class re-exposes it
 * for the property grid and adds it to the saved parameter list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using DeconTools.Backend;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SelvaTor.Processing.Steps
{
    /// <summary>
    /// A spectral peak detection algorithm
    /// </summary>
    [Export()]
    [Export(typeof(ISpectralPeakDetection))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class BasicSpectralPeakDetection : PeakDetectionBase, ISpectralPeakDetection
    {
        /// <summary>
        /// The detailed-output event is resolved once in the constructor and reused for every
        /// progress message.
        /// </summary>
        private readonly OutputDetailedEvent _output;

        [ImportingConstructor]
        public BasicSpectralPeakDetection(IEventAggregator eventAggregator) : base(eventAggregator)
        {
            _output = eventAggregator.GetEvent<OutputDetailedEvent>();
            Name = "Basic m/z Peak Detector";
        }

        public override string TooltipMarkdown {
            get {
                return @"
*A basic m/z peak detector.*

---

### **Peak To Background Ratio:** ###
The peak to background ratio to accept a peak. Background is calculated as the bottom 20% of peaks relative to the average intensity.
";
            }
        }


        #region Properties
        /// <summary>
        /// Wraps the base ratio so it carries this step's category and display name and raises
        /// change notification when set.
        /// </summary>
        [Category("m/z Peak Detector")]
        [DisplayName("Peak To Background Ratio")]
        public double PeakToBackgroundRatio
        {
            get { return base.PeakToBackgroundRatio; }
            set
            {
                base.PeakToBackgroundRatio = value;
                NotifyPropertyChanged(() => PeakToBackgroundRatio);
            }
        }

        #endregion


        #region Methods
        /// <summary>
        /// Appends the ratio to the base parameter list under the key PeakToBackgroundRatio.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameterList = base.BuildSerializableParameterList();
            parameterList.AddParameter("PeakToBackgroundRatio", PeakToBackgroundRatio);
            return parameterList;
        }

        public virtual IList<MSPeak> Execute(IXYData xyData)
        {
            _output.Publish("     Spectral Peak Detection Started (PeakToBackgroundRatio=" + PeakToBackgroundRatio + ")");
            var peakList = ConvertDefaultPeaksToMSPeaksAndRemoveZeroPeaks(GetDeconToolsPeaks(xyData));
            _output.Publish("     " + peakList.Count + " peaks found.");
            return peakList;
        }


        /// <summary>
        /// Converts default peaks (with zeroes) and filters the zeroes at the same time. The resulting sub-sample will contain peaks larger than zero.
        /// </summary>
        protected static IList<MSPeak> ConvertDefaultPeaksToMSPeaksAndRemoveZeroPeaks(List<Peak> peakList) {
            // Height must be strictly above zero, so zero and negative heights are dropped, and an
            // empty input gives an empty list. Position, height, width, signal-to-noise and
            // background carry over unchanged.
            IList<MSPeak> resultPeakList = new List<MSPeak>();
            foreach (var peak in peakList.Where(item => item.Height > 0)) {
                resultPeakList.Add(new MSPeak(peak.Position, peak.Height, peak.Width, peak.SignalToNoise, peak.BackgroundIntensity));
            }

            return resultPeakList;
        }


        #endregion

    }
}
