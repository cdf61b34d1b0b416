/*
 * Holds one mass-tolerance setting for the processing pipeline and turns it into an m/z window
 * around a peak. The unit and the value live in a single MassTolerance object that both public
 * properties read and write. The editor, persistence and the tolerance methods therefore all see
 * the same state. GetMZToleranceForMass does the conversion, and the one-side and full variants
 * call it. The full variant doubles the result because the value is applied on each side of the
 * peak.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace SelvaTor.Processing.Steps
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    // For MEF to work, all processing steps must be exported as both IProcessingStep and their real type (which allows us to get whatever functionality they provide, if any)
    [Export(typeof(IProcessingStep))]
    [Export(typeof(AccurateMassSelector))]
    public sealed class AccurateMassSelector : ProcessingStepBase
    {

        #region Private variables

        /// <summary>
        /// Created once in the constructor and then changed in place by the property setters.
        /// </summary>
        private readonly MassTolerance _massTolerance;

        #endregion

        #region Constructor

        public AccurateMassSelector()
        {
            Name = "Accurate Mass Selector";
            // Defaults to 10 ppm on one side. For a peak at m/z 1000 that is 0.01 on each side.
            _massTolerance = new MassTolerance { Value = 10, Option = MassToleranceOption.PPM };
        }

        #endregion

        #region Public Methods and Properties

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*Mass accuracy settings (Th or PPM). The value is one-sided so a value of 10 ppm relative to a peak means a total tolerance of 10ppm to the left and 10ppm to the right.*

---

### **Mass Tolerance Option:** ###
The measurement option (Th or PPM).

### **Mass Tolerance:** ###
The mass accuracy value.
";
            }
        }

        [DisplayName("Units")]
        [Category("Mass Tolerance")]
        public MassToleranceOption MassToleranceOption
        {
            get => _massTolerance.Option;
            set
            {
                _massTolerance.Option = value;
                NotifyPropertyChanged(() => MassToleranceOption);
            }
        }

        [DisplayName("Tolerance (+/-)")]
        [Category("Mass Tolerance")]
        public double MassTolerance
        {
            get => _massTolerance.Value;
            set
            {
                _massTolerance.Value = value;
                NotifyPropertyChanged(() => MassTolerance);
            }
        }

        /// <summary>
        /// Both settings are stored under their property names via nameof, so renaming a property
        /// also changes its stored key.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameters = base.BuildSerializableParameterList();
            parameters.AddParameter(nameof(MassToleranceOption), MassToleranceOption);
            parameters.AddParameter(nameof(MassTolerance), MassTolerance);
            return parameters;
        }

        /// <summary>
        /// Th returns the stored value unchanged for any m/z. PPM scales with m/z: m/z 500 at 10
        /// ppm gives 500 * 10 / 1000000 = 0.005. An enum value outside the two cases yields NaN,
        /// and any comparison against NaN is false.
        /// </summary>
        public double GetMZToleranceForMass(double mz)
        {
            switch (MassToleranceOption)
            {
                case MassToleranceOption.Th:
                    return MassTolerance;
                case MassToleranceOption.PPM:
                    return mz * MassTolerance / 1000000; // MZ * PPM/1000000, yes ok.
                default:
                    return double.NaN;
            }
        }

        public double GetMZToleranceForMassOneSide(double mz)
        {
            return GetMZToleranceForMass(mz);
        }

        public double GetMZToleranceFull(double mz)
        {
            // Doubles the one-sided width, so 10 ppm at m/z 500 gives 0.01 in total.
            return GetMZToleranceForMass(mz) * 2;
        }
        #endregion
    }
}
