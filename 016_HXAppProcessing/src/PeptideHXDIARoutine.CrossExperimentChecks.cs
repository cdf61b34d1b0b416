/*
 * When the recalibration step is on, compares a replicate-averaged deuteration with two trimmed
 * means of the rescued-permutation deuteration values, and stores the differences on the result.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Numerics;
using Accord.MachineLearning;
using Accord.Statistics.Models.Regression.Linear;
using HXApp.Core.Domain;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using DataHelper = SelvaTor.Core.Utility.DataHelper;


namespace HXApp.Processing
{
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        private void CalculateCrossExperimentChecks(DeuterationResult deutResult, BackgroundWorker worker)
        {
            // A missing step gives null, which `!= true` treats as disabled; the deltas are then
            // left unset.
            if (ProcessingSteps.OfType<ICPLRecalibrationStep>().FirstOrDefault()?.IsEnabled != true)
                return;

            // Replicates are matched to the result by labeling and protein-state name.
            var runResults = deutResult.ReplicateResults.Where(rr => rr.Run.Labeling.Name == deutResult.Labeling.Name && rr.Run.ProteinState.Name == deutResult.ProteinState.Name).ToList();
            var mono = runResults.Average(rr => rr.CorrectedPercentFittedDeuteration);

            var permuteScramble = deutResult.RescuedPermutations.Where(kvp => Math.Abs(kvp.Value.Item1 - deutResult.RescuedPermutationsDeuterationMean) <= 2 * deutResult.RescuedPermutationsDeuterationStandardDeviation).Average(kvp => kvp.Value.Item1);
            var permuteMono = deutResult.RescuedPermutations.Where(kvp => Math.Abs(kvp.Value.Item1 - deutResult.RescuedPermutationsDeuterationMean) <= deutResult.RescuedPermutationsDeuterationStandardDeviation).Average(kvp => kvp.Value.Item1);
            deutResult.ScramblingDelta = permuteScramble - permuteMono;
            deutResult.MonoScramblingDelta = permuteMono - mono;
        }
    }
}
