/*
 * Builds a peptide database with no candidate reduction: every individual peptide generated from
 * the experiment's proteins and modifications is kept, ordered by monoisotopic mass, and paired
 * with all MS2 retention times from the run, each given an E-value of zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Processing;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.Legacy
{
    public class BruteForce : LinearPeptideFragmentSearch
    {


        [ImportingConstructor]
        public BruteForce(IServiceLocator serviceLocator)
            : base(serviceLocator)
        {
            Name = "No Reduction (Brute Force)";
        }

        public BruteForce(LinearPeptideFragmentSearch evg)
            : base(evg)
        {
            Name = "No Reduction (Brute Force)";
        }


        public override (IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptides, int events) CreatePeptideDatabase(BackgroundWorker worker, Experiment exp, IRun run,
            ICrossLinkPeptideGenerator pg, MSDataTools ms2Tools)
        {
            CrossLinkGenerator = pg;

            // The stopwatch is started here but never read in this method.
            var sw = Stopwatch.StartNew();

            var totalList = GetIndividualPeptidesForCrossLinking(exp.Proteins.ToList(), exp.AminoAcidModifications.ToList()).ToList();

            totalList.Sort(Comparer<Peptide>.Create((a, b) => a.MonoIsotopicMass.CompareTo(b.MonoIsotopicMass)));


            totalList.Sort(Comparer<Peptide>.Create((a, b) => a.MonoIsotopicMass.CompareTo(b.MonoIsotopicMass)));



            // Requests the MS2 retention times with the widest possible precursor tolerance.
            var allRTs = run.Source.GetRetentionTimes(new DataExtractionSettings() { MSLevel = "2", PrecursorMassTolerance = double.MaxValue });
            var rts = allRTs.Select(rt => (rt, 0.0)).ToList();
            // Every peptide shares the same rts list instance, so a change through one entry shows
            // in all entries. ToDictionary throws if two peptides share an Id.
            return (totalList.AsParallel().ToDictionary(p => p.Id, p => (p, rts)), totalList.Count);

        }
    }
}
