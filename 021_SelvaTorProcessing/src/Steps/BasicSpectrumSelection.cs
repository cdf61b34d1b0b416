/*
 * Builds one integrated MS1 spectrum for a retention time window around a target mass. The short
 * Execute overload derives the m/z window from the mass plus MZLowerOffset and MZUpperOffset and
 * passes it to the full overload. The full overload packs the time window, m/z window, ion
 * mobility settings, aggregation mode and optional target mass into DataExtractionSettings and
 * asks the sample for the spectrum. A returned spectrum is padded with zero points to the window
 * edges and given a title, and the settings are also written to the saved parameter list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;

namespace SelvaTor.Processing.Steps
{
    /// <summary>
    /// A spectrum selection algorithm
    /// </summary>
    [Export(typeof(ISpectrumSelection))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class BasicSpectrumSelection : ProcessingStepBase, ISpectrumSelection
    {
        /// <summary>
        /// Selects whether spectra are summed or averaged; when never set it holds the enum's
        /// default value.
        /// </summary>
        private DataAggregationType _extractionOption;
        /// <summary>
        /// With these defaults the window runs from 2 below to 5 above the monoisotopic mass.
        /// </summary>
        private double _mzLowerOffset = -2;
        private double _mzUpperOffset = 5;
        private bool _queryUsingMonoIsotopic = true;

        [ImportingConstructor]
        public BasicSpectrumSelection()
        {
            Name = "Basic Spectrum Generator";
        }


        public override string TooltipMarkdown => @"
*A basic spectrum generator for integration of multiple spectra spanning a time range.*

---

### **Extraction Option:** ###
Whether to Sum or Average the intensity values of the individual spectra during integration.

### **m/z Padding Begin:** ###
The m/z padding to the left of the monoisotopic peak.

### **m/z Padding End:** ###
The m/z padding to the right of the monoisotopic peak.
";


        #region Properties

        [Category("m/z Padding")]
        [DisplayName("End")]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double MZUpperOffset
        {
            get { return _mzUpperOffset; }
            set
            {
                _mzUpperOffset = value;
                NotifyPropertyChanged(() => MZUpperOffset);
            }
        }

        [Category("m/z Padding")]
        [DisplayName("Begin")]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double MZLowerOffset
        {
            get { return _mzLowerOffset; }
            set
            {
                _mzLowerOffset = value;
                NotifyPropertyChanged(() => MZLowerOffset);
            }
        }

        /// <summary>
        /// Hidden from the property grid but still saved. When false, the target mass passed to the
        /// sample is 0.
        /// </summary>
        [Category("Common")]
        [DisplayName("Quick Extraction")]
        [Browsable(false)]
        public bool QueryUsingMonoIsotopic
        {
            get { return _queryUsingMonoIsotopic; }
            set
            {
                _queryUsingMonoIsotopic = value;
                NotifyPropertyChanged(() => QueryUsingMonoIsotopic);
            }
        }

        [Category("Common")]
        [DisplayName("Extraction Option")]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public DataAggregationType ExtractionOption {
            get { return _extractionOption; }
            set {
                _extractionOption = value;
                NotifyPropertyChanged(() => ExtractionOption);
            }
        }
        #endregion


        #region Methods

        /// <summary>
        /// Saves all four settings under their property names so the step can be rebuilt with the
        /// same values.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameterList = base.BuildSerializableParameterList();
            parameterList.AddParameter("MZLowerOffset", MZLowerOffset);
            parameterList.AddParameter("MZUpperOffset", MZUpperOffset);
            parameterList.AddParameter("QueryUsingMonoIsotopic", QueryUsingMonoIsotopic);
            parameterList.AddParameter("ExtractionOption", ExtractionOption);
            return parameterList;
        }

        public IMassSpectrum Execute(ISample sample, double startTime, double stopTime, double monoIsotopicMass, double ionMobility = 0d, double ionMobilityTolerance = 0d)
        {
            // For a mass of 1000.5 with the default offsets, the window is 998.5 to 1005.5.
            return Execute(sample, startTime, stopTime,monoIsotopicMass,ionMobility,ionMobilityTolerance, new Range(monoIsotopicMass + MZLowerOffset, monoIsotopicMass + MZUpperOffset));
        }

        public IMassSpectrum Execute(ISample sample, double startTime, double stopTime, double monoIsotopicMass, double ionMobility, double ionMobilityTolerance, Range customMZRange) {
            var extractionSettings = new DataExtractionSettings {
                MSLevel = "1",
                AggregationType = ExtractionOption,
                RTRanges = new List<Range> {
                    new Range(startTime, stopTime)
                },
                MZRanges = new List<Range> {
                    new Range(customMZRange.Minimum, customMZRange.Maximum),
                },
                IonMobility = ionMobility,
                IonMobilityTolerance = ionMobilityTolerance,
                TargetMass = QueryUsingMonoIsotopic ? monoIsotopicMass : 0
            };
            
            // A null result is returned as is, with no padding and no title.
            var ms = sample.GetAggregatedSpectrum(extractionSettings);

            if (ms != null)
            {
                // Zero padding makes the spectrum reach both edges of the requested m/z window,
                // even where the sample had no points.
                ms = SpectrumHelper.WrapSpectrumWithZeroes(ms, customMZRange.Minimum, customMZRange.Maximum);
                // Gives titles such as "MS (RT=1.20-3.45 Mass=1000.5000) - sample.raw". The N
                // formats follow the current culture.
                ms.Title = "MS (RT=" + startTime.ToString("N2") + "-" + stopTime.ToString("N2") + " Mass=" + monoIsotopicMass.ToString("N4") + ") - " + Path.GetFileName(sample.FileName);
            }

            return ms;
        }

        #endregion

    }
}
