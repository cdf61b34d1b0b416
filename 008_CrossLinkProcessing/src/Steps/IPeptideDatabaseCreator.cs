using CrossLink.Core.Domain;
using SelvaTor.Processing;
using ObriRia.Core.Domain;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using SelvaTor.Core.Processing;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// Defines the interface for a processing step whose primary output is a library of peptides from proteins (ie. a digestion).
    /// </summary>
    public interface IPeptideDatabaseCreator : IProcessingStep
    {
        /// <summary>
        /// Collects messages produced while the database is built.
        /// </summary>
        System.Text.StringBuilder Log { get; set; }

        bool CreateDecoys { get; set; }
        string DigestionName { get; set; }
        int MinSize { get; set; }
        int MaxSize { get; set; }
        List<int> ChargeStates { get; }
        int FragmentCountThreshold { get; set; }
        /// <summary>
        /// Percent threshold applied by PassesEThreshold when no explicit threshold is passed.
        /// </summary>
        double PercentEThreshold { get; set; }

        /// <summary>
        /// Sets up the library reduction step.
        /// Primary purpose is to generate a list of peptides that occur in the protein database (AKA a library)
        /// </summary>
        /// <param name="bw">Progress and message reporting object (optional)</param>
        /// <param name="exp">Experiment</param>
        /// <param name="run">Run</param>
        /// <returns>Final peptides map, event count</returns>
        (IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptides, int events) CreatePeptideDatabase(
            BackgroundWorker bw, 
            Experiment exp, 
            IRun run, 
            ICrossLinkPeptideGenerator pg, 
            MSDataTools ms2Tools);

        /// <summary>
        /// Digests proteins into peptides for crosslinking
        /// Based on both specified modifications AND det of peptically cleaved peptides
        /// </summary>
        /// <param name="proteins">Proteins</param>
        /// <param name="aminoAcidModifications">Specified amino acid modifications</param>
        /// <param name="createDecoyOverride">Create decoy peptides</param>
        /// <param name="squashIsoformsOverride">Use isoform-squashing</param>
        IEnumerable<Peptide> GetIndividualPeptidesForCrossLinking(IEnumerable<Protein> proteins, IEnumerable<AminoAcidModificationRule> aminoAcidModifications, bool? createDecoyOverride = null, bool? squashIsoformsOverride = null);

        (bool, double) PassesEThreshold(ReductionScoringTuple match, int Npeptides, double toleranceAt1000MZ);
        (bool, double) PassesEThreshold(ReductionScoringTuple match, int Npeptides, double toleranceAt1000MZ, double percentEThreshold);
    }
}
