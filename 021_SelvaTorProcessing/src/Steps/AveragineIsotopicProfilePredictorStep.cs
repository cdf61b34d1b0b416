/*
 * Exposes the averagine isotopic model as a configurable predictor step. It has two settings:
 * whether to add hydrogens, and the rounding mode. Both are kept as fields, persisted with the
 * step, and copied into a fresh AveragineIsotopicDistributionPredictor on each Execute call. A
 * change made between calls therefore takes effect on the next prediction. The class is exported
 * only as IIsotopicDistributionPredictor, so it is found through that interface and not through
 * its own type.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps.Algorithms;

namespace SelvaTor.Processing.Steps
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IIsotopicDistributionPredictor))]
    public class AveragineIsotopicProfilePredictorStep : ProcessingStepBase, IIsotopicDistributionPredictor
    {
        private bool _addHydrogens;
        private AveragineIsotopicDistributionPredictor.RoundingMode _rounding;

        [ImportingConstructor]
        public AveragineIsotopicProfilePredictorStep()
        {
            // Defaults are hydrogens added and regular rounding.
            _addHydrogens = true;
            _rounding = AveragineIsotopicDistributionPredictor.RoundingMode.Regular;
            Name = "Averagine Isotopic Model";
        }

        [DisplayName("Add Hydrogens")]
        public bool AddHydrogens
        {
            get => _addHydrogens;
            set
            {
                _addHydrogens = value;
                NotifyPropertyChanged(() => AddHydrogens);
            }
        }

        [DisplayName("Rounding Mode")]
        public AveragineIsotopicDistributionPredictor.RoundingMode Rounding
        {
            get => _rounding;
            set
            {
                _rounding = value;
                NotifyPropertyChanged(() => Rounding);
            }
        }


        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameters = base.BuildSerializableParameterList();
            parameters.AddParameter(nameof(AddHydrogens), AddHydrogens);
            parameters.AddParameter(nameof(Rounding), Rounding);
            return parameters;
        }

        /// <summary>
        /// Builds a new predictor for each call instead of keeping one, so no predictor state
        /// carries over between predictions. The fixed 2 is passed as the last argument of
        /// GetIsotopicDistribution.
        /// </summary>
        public IsotopicProfile Execute(double mz, int charge, double intensityCutoff)
        {
            var averagine = new AveragineIsotopicDistributionPredictor
            {
                AddHydrogens = AddHydrogens,
                Rounding = Rounding
            };

            return averagine.GetIsotopicDistribution(mz, charge, intensityCutoff, 2);
        }
    }
}
