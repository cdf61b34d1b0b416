/*
 * Defines a processing step with four settings for building exports: maximum experiments, minimum
 * coverage, bin depth and bin width. MEF exports the class both as itself and as IProcessingStep,
 * and the NonShared policy gives each import its own instance. Each setter stores the value and
 * then raises a property-changed notification, so bound editors see the new value.
 * BuildSerializableParameterList wraps the step in a PersistedProcessingStep.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core.Processing;

namespace Proteomics.Modules.Results.PostProcessing.PRMExport
{
    [Export]
    [Export(typeof(IProcessingStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportParameters : ProcessingStepBase
    {
        [ImportingConstructor]
        public ExportParameters()
        {
        }

        [Browsable(false)]
        public override string Name { get; set; } = "Selection Parameters";


        /// <summary>
        /// Defaults are five precursors per time slot, a one-sided bin width of 0.1 and up to three
        /// experiments.
        /// </summary>
        private int _binDepth = 5;
        private double _binWidth = 0.1;
        private int _maxExperiments = 3;

        [PersistentParameter]
        [Category("Export Creation Constraints")]
        [DisplayName("Max Experiments")]
        [Description(
            "If coverage requirements aren't met after one pass, more future acquisition datasets can be exported up to this number of total future experiments. (Or less if coverage is met)")]
        public int MaxExperiments
        {
            get => _maxExperiments;
            // The notification fires on every assignment, even when the new value equals the old
            // one.
            set
            {
                _maxExperiments = value;
                NotifyPropertyChanged(() => MaxExperiments);
            }
        }

        /// <summary>
        /// Starts at zero, which the Description text calls the automatic setting; no setter here
        /// limits the range of any value.
        /// </summary>
        private double _minCoverage;

        /// <summary>
        /// Browsable(false) hides this property from the property grid, even though it also carries
        /// category and display attributes.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Export Creation Constraints")]
        [DisplayName("Min. Coverage (auto <= 0)")]
        [Description("Sets the minimum coverage requirement. If <= 0, the value is automatically chosen based on the data")]
        public double MinCoverage
        {
            get => _minCoverage;
            set
            {
                _minCoverage = value;
                NotifyPropertyChanged(() => MinCoverage);
            }
        }

        [PersistentParameter]
        [Category("Separation & Binning")]
        [DisplayName("Bin Depth (# Precursors per time-slot)")]
        public int BinDepth
        {
            get => _binDepth;
            set
            {
                _binDepth = value;
                NotifyPropertyChanged(() => BinDepth);
            }
        }

        [PersistentParameter]
        [Category("Separation & Binning")]
        [DisplayName("Bin Width (one-sided)")]
        public double BinWidth
        {
            get => _binWidth;
            set
            {
                _binWidth = value;
                NotifyPropertyChanged(() => BinWidth);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }
    }
}
