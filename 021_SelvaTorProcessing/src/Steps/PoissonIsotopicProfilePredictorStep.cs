/*
 * Exposes the Poisson isotopic model as a predictor step with no settings of its own. Each Execute
 * creates a new PoissonIsotopicDistributionPredictor and forwards m/z, charge and intensity
 * cutoff, with a fixed 2 as the final argument.
 */
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps.Algorithms;

namespace SelvaTor.Processing.Steps
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IIsotopicDistributionPredictor))]
    public class PoissonIsotopicProfilePredictorStep : ProcessingStepBase, IIsotopicDistributionPredictor
    {
        [ImportingConstructor]
        public PoissonIsotopicProfilePredictorStep()
        {
            Name = "Poisson Isotopic Model";
        }


        public IsotopicProfile Execute(double mz, int charge, double intensityCutoff)
        {
            var poisson = new PoissonIsotopicDistributionPredictor();

            return poisson.GetIsotopicDistribution(mz, charge, intensityCutoff, 2);
        }
    }
}
