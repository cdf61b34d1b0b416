/*
 * Holds the thresholds and fragment options for residue labelling as a MEF-exported processing
 * step. Each setter stores its value and then raises a change notification through the base class.
 * BuildSerializableParameterList writes the stored values out, and InterpolationThreshold turns
 * the percent setting into a fraction for use.
 */
using CLApp.Core;
using SelvaTor.Core.Processing;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace CLApp.Processing.Steps
{
    /// <summary>
    /// Exported both as IProcessingStep and as its own type; NonShared gives every importer a new
    /// instance, so settings are not shared between importers.
    /// </summary>
    [Export(typeof(IProcessingStep))]
    [Export(typeof(AdditionalParameters))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AdditionalParameters : ProcessingStepBase
    {
        private bool _includeNH3NeutralLoss;
        private bool _includeH2ONeutralLoss;

        private double _residueLabellingSignalToNoiseTheshold = Constants.DefaultConditionedFragmentSignalToNoiseThreshold;

        /// <summary>
        /// The default of 10 stays in force until the setter is called.
        /// </summary>
        private int _minNumPeaksForCalculation = 10;

        private double _percentInterpolationThreshold = Constants.DefaultPercentInterpolcationThreshold;

        public AdditionalParameters()
        {
            Name = "Default Parameters";
        }

        /// <summary>
        /// Browsable(false) keeps this and the other settings here out of a property grid; Category
        /// and DisplayName only describe them there.
        /// </summary>
        [Browsable(false), Category("Residue Labelling"), DisplayName(@"A1. Significant S/N Ratio")]
        public double ResidueLabellingSignalToNoiseTheshold
        {
            get => _residueLabellingSignalToNoiseTheshold;
            set
            {
                _residueLabellingSignalToNoiseTheshold = value;
                NotifyPropertyChanged(() => ResidueLabellingSignalToNoiseTheshold);
            }
        }

        [Browsable(false), Category("Residue Labelling"), DisplayName(@"A2. Num Minimum Peaks for Calculations")]
        public int MinNumPeaksForCalculation
        {
            get => _minNumPeaksForCalculation;
            set
            {
                _minNumPeaksForCalculation = value;
                NotifyPropertyChanged(() => MinNumPeaksForCalculation);
            }
        }

        [Browsable(false), Category("Residue Labelling"), DisplayName(@"A3. % Interpolation Threshold")]
        public double PercentInterpolationThreshold
        {
            get => _percentInterpolationThreshold;
            set
            {
                _percentInterpolationThreshold = value;
                NotifyPropertyChanged(() => PercentInterpolationThreshold);
            }
        }

        [Browsable(false), Category("Fragments"), DisplayName(@"B1. Include -NH3 Neutral Loss")]
        public bool IncludeNH3NeutralLoss
        {
            get => _includeNH3NeutralLoss;
            set
            {
                _includeNH3NeutralLoss = value;
                NotifyPropertyChanged(() => IncludeNH3NeutralLoss);
            }
        }

        [Browsable(false), Category("Fragments"), DisplayName(@"B2. Include -H2O Neutral Loss")]
        public bool IncludeH2ONeutralLoss
        {
            get => _includeH2ONeutralLoss;
            set
            {
                _includeH2ONeutralLoss = value;
                NotifyPropertyChanged(() => IncludeH2ONeutralLoss);
            }
        }

        /// <summary>
        /// Converts the percent setting to a fraction, so 25 becomes 0.25; it has no field of its
        /// own and is not serialized.
        /// </summary>
        [Browsable(false)]
        public double InterpolationThreshold => PercentInterpolationThreshold / 100.0;

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Starts from the base step's entry and adds each setting keyed by its property name
            // through nameof, so renaming a property changes its stored key;
            // InterpolationThreshold is left out because it derives from
            // PercentInterpolationThreshold.
            var step = base.BuildSerializableParameterList();
            step.AddParameter(nameof(ResidueLabellingSignalToNoiseTheshold), ResidueLabellingSignalToNoiseTheshold);
            step.AddParameter(nameof(MinNumPeaksForCalculation), MinNumPeaksForCalculation);
            step.AddParameter(nameof(PercentInterpolationThreshold), PercentInterpolationThreshold);
            step.AddParameter(nameof(IncludeNH3NeutralLoss), IncludeNH3NeutralLoss);
            step.AddParameter(nameof(IncludeH2ONeutralLoss), IncludeH2ONeutralLoss);
            return step;
        }
    }
}
