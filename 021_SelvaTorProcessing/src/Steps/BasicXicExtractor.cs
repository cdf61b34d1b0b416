/*
 * Extracts an MS1 ion chromatogram for one m/z from a sample. The short overloads fill in zero ion
 * mobility and an open retention time window of 0 to Double.MaxValue, then call the full overload.
 * The full overload converts MassTolerance to a symmetric m/z half-width, asks the sample for the
 * chromatogram, pads it to an explicit time window and gives it a title. The tolerance value and
 * its unit are kept as properties and saved in the parameter list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.IO;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SelvaTor.Processing.Steps
{
    /// <summary>
    /// A XIC extractor algorithm
    /// </summary>
    [Export(typeof(IXicExtractor))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class BasicXicExtractor : ProcessingStepBase, IXicExtractor
    {
        private readonly OutputDetailedEvent _output;
        /// <summary>
        /// The default tolerance is 10 ppm on each side of the target m/z.
        /// </summary>
        private double _massTolerance = 10;
        private MassToleranceOption _toleranceOption = MassToleranceOption.PPM;

        [ImportingConstructor]
        public BasicXicExtractor(IEventAggregator eventAggregator)
        {
            _output = eventAggregator.GetEvent<OutputDetailedEvent>();
            Name = "Basic XIC Generator";
        }


        public override string TooltipMarkdown => @"
*XIC extraction settings. The mass range is one-sided so a value of 10 ppm relative to a peak means a total tolerance of 10ppm to the left and 10ppm to the right.*

---

### **Mass Tolerance Option:** ###
The measurement option (Th or PPM).

### **Mass Tolerance:** ###
The mass accuracy value.
";

        #region Properties

        [Category("Mass Tolerance")]
        [DisplayName("Mass Tolerance Option")]
        [PropertyOrder(1)]
        public MassToleranceOption MassToleranceOption
        {
            get { return _toleranceOption; }
            set
            {
                _toleranceOption = value;
                NotifyPropertyChanged(() => MassToleranceOption);
            }
        }

        [Category("Mass Tolerance")]
        [DisplayName("Mass Tolerance")]
        [PropertyOrder(2)]
        public double MassTolerance
        {
            get { return _massTolerance; }
            set
            {
                _massTolerance = value;
                NotifyPropertyChanged(() => MassTolerance);
            }
        }

        #endregion


        #region Methods
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameterList = base.BuildSerializableParameterList();
            parameterList.AddParameter("MassToleranceOption", MassToleranceOption);
            parameterList.AddParameter("MassTolerance", MassTolerance);
            return parameterList;
        }

        /// <summary>
        /// Uses no ion mobility and the full retention time range; those open bounds also keep
        /// PadXIC from running.
        /// </summary>
        public IIonChromatogram GetExtractedIonChromatogram(Sample sample, double mz)
        {
            return GetExtractedIonChromatogram(sample, mz, 0, 0, 0, Double.MaxValue);
        }

        public IIonChromatogram GetExtractedIonChromatogram(Sample sample, double mz, double ionMobility, double ionMobilityTolerance)
        {
            return GetExtractedIonChromatogram(sample, mz, ionMobility, ionMobilityTolerance, 0, Double.MaxValue);
        }

        public IIonChromatogram GetExtractedIonChromatogram(Sample sample, double mz, double ionMobility, double ionMobilityTolerance, double startRT, double stopRT)
        {
            // convert the mass tolerance to th from ppm
            double massTolTh = 0;
            // PPM scales with m/z, so 500 with 10 ppm gives 0.005 and a range of 499.995 to
            // 500.005. Th is used directly; any other option leaves a zero-width range.
            if (MassToleranceOption == MassToleranceOption.PPM)
            {
                massTolTh = mz * MassTolerance / 1000000;
            }
            else if (MassToleranceOption == MassToleranceOption.Th)
            {
                massTolTh = MassTolerance;
            }

            var extractionSettings = new DataExtractionSettings {
                MSLevel = "1",
                MZRanges = new Range[] { new Range(mz - massTolTh, mz + massTolTh) },
                RTRanges = new Range[] { new Range(startRT, stopRT) },
                IonMobility = ionMobility,
                IonMobilityTolerance = ionMobilityTolerance
            };

          
            IIonChromatogram xic = sample.GetExtractedIonChromatogram(extractionSettings);
            // Padding runs only when both bounds differ from the open defaults, so a window
            // starting at exactly 0 is not padded.
            if (startRT != 0 && stopRT != Double.MaxValue) {
                xic = PadXIC(xic, startRT, stopRT);
            }

            // Gives titles such as "XIC (500.0000 mzTol=10 PPM) - sample.raw", showing the
            // tolerance as entered rather than in Th.
            xic.Title = "XIC (" + mz.ToString("N4") + " mzTol=" + MassTolerance.ToString() + " " + MassToleranceOption.ToString() + ") - " + Path.GetFileName(sample.FileName);
            return xic;
        }


        /// <summary>
        /// Extends the chromatogram flat to the requested window by adding a point at min with the
        /// first intensity and a point at max with the last. Points at 1.2 to 3.4 within a window
        /// of 1.0 to 4.0 become (1.0, first y) through (4.0, last y). An empty chromatogram comes
        /// back unchanged.
        /// </summary>
        private IIonChromatogram PadXIC(IIonChromatogram xic, double min, double max) {
            if (xic.Count < 1) {
                return xic;
            }
            var xyPairs = new List<XYPoint> {
                new XYPoint(min, xic.YValues[0])
            };

            for (int i = 0; i < xic.Count; i++) {
                xyPairs.Add(new XYPoint(xic.XValues[i], xic.YValues[i]));
            }
            
            xyPairs.Add(new XYPoint(max, xic.YValues[xic.Count - 1]));
            // The padded copy keeps the original's m/z bounds, level, precursor mass and ion
            // mobility.
            var xicPadded = new IonChromatogram(xic.StartMZ, xic.EndMZ, xic.Level, xic.PrecursorMass, xic.IonMobility, xyPairs);

            return xicPadded;
        }

        #endregion

    }
}
