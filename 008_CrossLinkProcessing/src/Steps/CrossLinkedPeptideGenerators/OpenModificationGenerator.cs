/*
 * Generates cross-linked peptide candidates in which the second (beta) peptide is found by
 * open-mass search. For each MS2 retention time, the precursor m/z fixes a total mass. Each
 * peptide matched at that time is taken as alpha, and the mass left over, less the linker's bound
 * mass and an optional dead-end mass, is looked up in a mass index of linkable peptides.
 * CreateCrossLinkSearchDatabase fills the shared Peptides id lookup that the later steps read.
 * GenerateCrossLinksAndGetRts first gathers monomeric candidates that fit the precursors, then
 * pairs peptides in parallel using per-thread accumulators merged into one concurrent map from
 * candidate to retention times. MassPairLimiter chooses which peptides the beta index holds, and
 * each dimer is built once and then shared through a concurrent cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Core.Utility;
using SelvaTor.Store.DataStructures;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CrossLink.Processing.Steps.CrossLinkedPeptideGenerators
{
    /// <summary>
    /// Members it uses but does not declare, such as MinCharge, MaxCharge, MinMassRange,
    /// MaxMassRange, FragmentMSLevel and GenerateSearchCandidates, come from the base class chain.
    /// </summary>
    public class OpenModificationGenerator : CompletePairingGenerator
    {
        /// <summary>
        /// Pairing mode, compared by exact string in this class: "Complete Database",
        /// "E-Threshold", "E-Threshold (RT)" and "E-Threshold (elution frame)".
        /// </summary>
        string _massPairLimiter = MassPairLimiters.SameElution;
        [Browsable(false)]
        public IOpenModSearchStorageFactory OpenStorageFactory { get; set; } = OpenModReductionStorageFactoryTypes.Factories["Default"];

        /// <summary>
        /// Orders by MonoIsotopicMass ascending; CreateMonomericCandidates sorts its result with
        /// it.
        /// </summary>
        private readonly Comparer<IMonoIsotopicMass> _peptideMZComparer = Comparer<IMonoIsotopicMass>.Create((a, b) => a.MonoIsotopicMass.CompareTo(b.MonoIsotopicMass));

        /// <summary>
        /// MEF builds the step through this constructor.
        /// </summary>
        [ImportingConstructor]
        public OpenModificationGenerator(IServiceLocator serviceLocator)
            : base(serviceLocator) {
            Name = "Open-Modification Cross-linked Peptide Generator";
        }

        /// <summary>
        /// Builds from another generator through the base copy constructor, then sets this step's
        /// display name.
        /// </summary>
        public OpenModificationGenerator(CrossLinkPeptideGeneratorBase cpg)
            : base(cpg) {
            Name = "Open-Modification Cross-linked Peptide Generator";
        }

        /// <summary>
        /// Id-to-peptide lookup read by the pairing loop and DeduceDimers; their lookups throw on a
        /// missing id, so it must be filled, as CreateCrossLinkSearchDatabase does, before they
        /// run.
        /// </summary>
        [Browsable(false)]
        public IConcurrentDictionary<int, ObriRia.Core.Domain.Peptide> Peptides { get; set; }

        /// <summary>
        /// ItemsSource makes the property grid offer the MassPairLimiters values; the setter raises
        /// change notification so bound views refresh.
        /// </summary>
        [ItemsSource(typeof(MassPairLimiters))]
        [DisplayName("Mass-Pair Limiter")]
        [Description("For testing hybrid of EVG and OpenMod, or total OpenMod search")]
        public string MassPairLimiter {
            get {
                return _massPairLimiter;
            }

            set {
                _massPairLimiter = value;
                NotifyPropertyChanged(() => MassPairLimiter);
            }
        }

        /// <summary>
        /// Adds the limiter to the base parameter list so a saved step restores its pairing mode.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList() {
            PersistedProcessingStep pps = base.BuildSerializableParameterList();
            pps.AddParameter("MassPairLimiter", MassPairLimiter);
            return pps;
        }
        #region ICrossLinkCandidateBuilder Members

        /// <summary>
        /// Builds the per-run peptide map, fills Peptides, then runs the base candidate generation;
        /// the result is the base tuple with the peptide count from the database creator appended
        /// as the fourth item.
        /// </summary>
        public override (List<RunResult>, int, IDictionary<double, int>, int) CreateCrossLinkSearchDatabase(
            BackgroundWorker bw,
            Experiment exp,
            IRun run,
            ElutionTimeSelector ets,
            IPeptideDatabaseCreator dbr,
            MSDataTools ms1Tools,
            MSDataTools ms2Tools) {
            // A new lookup replaces any earlier one, so peptides from a previous run are not
            // carried into this one.
            Peptides = new SafeDictionary<int, ObriRia.Core.Domain.Peptide>();
            (IDictionary<int, (ObriRia.Core.Domain.Peptide, List<(double, double)>)>, int) kvp = dbr.CreatePeptideDatabase(bw, exp, run, this, ms2Tools);
            IDictionary<int, (ObriRia.Core.Domain.Peptide, List<(double, double)>)> finalPeptidesMap = kvp.Item1;
            int ppc = kvp.Item2;
            // Complete Database mode needs every cross-linkable peptide in the lookup, because its
            // beta index is built from Peptides.Values rather than only from thresholded peptides.
            if(MassPairLimiter == "Complete Database") {
                dbr.GetIndividualPeptidesForCrossLinking(exp.Proteins, exp.AminoAcidModifications).ForEach(p => Peptides.TryAdd(p.Id, p));
            }
            else {
                // Otherwise only the thresholded peptides are stored; TryAdd ignores a repeated
                // id.
                finalPeptidesMap.Values.Select(v => v.Item1).ForEach(p => Peptides.TryAdd(p.Id, p));
            }
            (List<RunResult>, int, IDictionary<double, int>) s1Candidates = GenerateSearchCandidates(
                bw,
                run,
                exp.CrossLinker,
                finalPeptidesMap,
                ets,
                ms1Tools);
            return (s1Candidates.Item1, s1Candidates.Item2, s1Candidates.Item3, ppc);
        }

        /// <summary>
        /// Produces monomeric candidates first, then dimers, each mapped to the retention times
        /// whose precursor it explains.
        /// </summary>
        public override IDictionary<CrossLinkPeptide, IList<double>> GenerateCrossLinksAndGetRts(BackgroundWorker bw, CrossLinker xlinker, IRun run, ElutionTimeSelector ets, AccurateMassSelector msMassSelector, IDictionary<int, (ObriRia.Core.Domain.Peptide, List<(double, double)>)> finalPeptidesMap)
        {
            (IDictionary<double, List<(int, double)>>, IDictionary<double, double>) rtMaps = BuildRTMaps(run, finalPeptidesMap);
            IDictionary<double, List<(int, double)>> rtMap = rtMaps.Item1;
            IDictionary<double, double> precursors = rtMaps.Item2;

            // Performs the mass search on MS1 using ALL peptides. This is done for Open-Mods so that we can prune open-mass candidates based on precursor ranges.
            IConcurrentDictionary<CrossLinkPeptide, IList<double>> xlCandidates = FindMonomerMatches(bw, xlinker, run, msMassSelector, precursors, finalPeptidesMap);
            // One cache per call, shared by all worker threads, so a dimer reached at several
            // retention times is built once.
            IConcurrentDictionary<(int, int, int, int, int), CrossLinkPeptide> dimerCache = OpenStorageFactory.NewDimerCache();

            // Half the elution width, used as a ± window around a retention time in elution-frame
            // mode; for example, a width of 2 gives ±1.
            double elutionWidth = ets.ElutionWidth / 2;
            HashMassIndex<int> betaPeptideMassIndex;

            // Modes that use one beta index for every retention time build it once here, from
            // every peptide with at least one link site, keyed by uncharged mass.
            if(MassPairLimiter == "Complete Database") {
                betaPeptideMassIndex = new HashMassIndex<int>(Peptides.Values.Where(p => CrossLinkUtility.CountSites(p, xlinker) > 0).Select(p => (p.UnchargedMass, p.Id)), 0.0001);
            }
            else if(MassPairLimiter == "E-Threshold") {
                // E-Threshold limits the index to the peptides in finalPeptidesMap, so it has to
                // be built before that map is cleared below.
                betaPeptideMassIndex = new HashMassIndex<int>(finalPeptidesMap.Values.Select(t => t.Item1).Where(p => CrossLinkUtility.CountSites(p, xlinker) > 0).Select(p => (p.UnchargedMass, p.Id)), 0.0001);
            }
            else { // Should evaluate to MassPairLimiter == "E-Threshold (RT)" || MassPairLimiter == "E-Threshold (elution frame)". In case we change other things, we use else.
                betaPeptideMassIndex = null; // We check these things below in the parallel loop.
            }

            // Empties the dictionary passed in, and the caller sees it emptied; from here on,
            // peptides are reached only through Peptides, rtMap and precursors.
            finalPeptidesMap.Clear();
            finalPeptidesMap = null;

            // The progress counter is shared by worker threads, hence the Interlocked increment;
            // the finish count is the number of distinct retention times.
            int progress = 0;
            int progressFinish = rtMap.Count;
            // Generates Beta Candidates by finding pairs. Note that alphas and betas are switched, however this doesn't matter in two peptide searches (only N-ary searches)
            Parallel.ForEach(rtMap,
                             new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                             () => new Dictionary<CrossLinkPeptide, IList<double>>(),
                             (kvp, state, acc) =>
                             {
                                 // Each thread fills its own Dictionary from the local-init
                                 // delegate, so the body needs no locks; only the final merge
                                 // touches the shared map.
                                 Interlocked.Increment(ref progress);
                                 bw.ReportProgress(
                                     (int)(100.0 * progress / progressFinish),
                                     $"Generating Cross-Links ({progress}/{progressFinish})");
                                 // On cancel, Break stops new iterations and this thread's partial
                                 // accumulator is returned; the merge step still adds it to the
                                 // result.
                                 if(bw.CancellationPending) {
                                     state.Break();
                                     return acc;
                                 }

                                 // Per-time modes build a fresh index on each iteration: elution
                                 // frame uses the PSM peptides of every retention time within
                                 // ±elutionWidth of this one, and RT uses the peptides at this
                                 // retention time only.
                                 HashMassIndex<int> beta;
                                 if(MassPairLimiter == "E-Threshold (elution frame)") { // Unary switch doesn't really help performance too much, but does give cleaner code.
                                     beta = new HashMassIndex<int>(rtMap.Where(kvp2 => Math.Abs(kvp2.Key - kvp.Key) < elutionWidth).SelectMany(kvp2 => kvp2.Value.Select(t => Peptides[t.Item1])).Where(p => CrossLinkUtility.CountSites(p, xlinker) > 0).Select(p => (p.UnchargedMass, p.Id)), 0.0001);
                                 }
                                 else if(MassPairLimiter == "E-Threshold (RT)") { // These two MassPairLimiters could potentially be combined by using a different NHI for each rt, but I feel like that would be too much memory usage.
                                     beta = new HashMassIndex<int>(kvp.Value.SelectMany(kvp2 => kvp.Value.Select(t => Peptides[t.Item1])).Where(p => CrossLinkUtility.CountSites(p, xlinker) > 0).Select(p => (p.UnchargedMass, p.Id)), 0.0001);
                                 }
                                 else {
                                     // Shared index built above for Complete Database and
                                     // E-Threshold.
                                     beta = betaPeptideMassIndex;
                                 }
                                 // Precursor m/z recorded for this MS2 retention time; a retention
                                 // time without an entry in precursors throws here.
                                 double precursorMZ = precursors[kvp.Key];
                                 // Floor for beta masses: the index's smallest mass minus one
                                 // isotope spacing. DeduceDimers uses it to skip bound masses
                                 // whose remaining mass is below every beta.
                                 double minMass = beta.MinMass() - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes;

                                 // Sorts this time's PSMs in place inside rtMap, ascending by the
                                 // value _psmTupleScoreComparer compares, so alphas are visited
                                 // from the lowest value upward.
                                 kvp.Value.Sort(_psmTupleScoreComparer);

                                 for(int i = 0; i < kvp.Value.Count; i++) {
                                     // Apart of the H1 model is that Pr(Alpha) = Pr(Beta), thus we do no need to worry about the decoy in the alpha position.
                                     // Not adding in decoy may penalize score, but the random model ends up being too robust when decoy in alpha position.
                                     (int, double) t = kvp.Value[i];
                                     // A PSM whose peptide is not in Peptides stops the whole
                                     // search with an exception rather than being skipped.
                                     if(!Peptides.TryGetValue(t.Item1, out ObriRia.Core.Domain.Peptide alpha)) {
                                         throw new Exception("Peptide lookup failed.");
                                     }
                                     if(CrossLinkUtility.CountSites(alpha, xlinker) < 1) { // Condition true if a visited peptide assigned to higher scoring psm doesn't participate in link
                                         continue;
                                     }
                                     // Pairs alpha with each beta that fills the gap to the
                                     // precursor for some charge, isotope offset, bound mass and
                                     // dead-end choice.
                                     IEnumerable<CrossLinkPeptide> alphas = DeduceDimers(dimerCache, msMassSelector, alpha, beta, xlinker, precursorMZ, minMass);
                                     if(alphas != null) {
                                         // A dimer is kept only if one of its isotope peaks falls
                                         // within tolerance of this precursor; this retention time
                                         // is then appended to the dimer's list in the thread's
                                         // accumulator.
                                         foreach(CrossLinkPeptide cl in alphas.Where(x => x != null && ValidateCandidatePrecursor(msMassSelector, x, precursorMZ))) {
                                             if(acc.TryGetValue(cl, out IList<double> val)) {
                                                 val.Add(kvp.Key);
                                             }
                                             else {
                                                 acc.Add(cl, new List<double> { kvp.Key });
                                             }
                                         }
                                     }
                                 }
                                 return acc;
                             }, (acc) =>
                             {
                                 // Merges each thread's results: a new key takes the thread's list
                                 // as is, and an existing key gets the union of both lists with
                                 // duplicates removed.
                                 foreach(KeyValuePair<CrossLinkPeptide, IList<double>> kvp in acc) {
                                     xlCandidates.AddOrUpdate(kvp.Key, kvp.Value, (k, rts) => { return rts.Concat(kvp.Value).Distinct().ToList(); });
                                 }
                             });
            // Holds both the monomeric candidates from FindMonomerMatches and the dimers, each
            // mapped to its retention times.
            return xlCandidates;
        }

        /// <summary>
        /// Accepts a candidate m/z if any isotope peak, from one below the monoisotope to two past
        /// the approximated most-abundant peak, lies within twice the one-sided tolerance of the
        /// precursor. For example, z = 2 and a most-abundant index of 1 give mostAbundant = 4, so
        /// offsets -1 through 3 are tried, each half an isotope spacing apart.
        /// </summary>
        protected bool ValidateCandidatePrecursor(AccurateMassSelector ms1Selector, double candidateMZ, int z, double precursorMZ) {
            double tol = ms1Selector.GetMZToleranceForMassOneSide(precursorMZ) * 2;
            int mostAbundant = PeptideUtility.ApproximateIndexOfHighestIsotope(candidateMZ, z) + 3;
            for(int i = -1; i < mostAbundant; i++) {
                if(Math.Abs(candidateMZ + (i * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z) - precursorMZ) <= tol) {
                    return true;
                }
            }
            return false;
        }

        protected bool ValidateCandidatePrecursor(AccurateMassSelector ms1Selector, CrossLinkPeptide xlc, double precursorMZ) {
            // Passes the candidate's MonoIsotopicMass and Charge as the m/z and charge for the
            // check above.
            return ValidateCandidatePrecursor(ms1Selector, xlc.MonoIsotopicMass, xlc.Charge, precursorMZ);
        }

        /// <summary>
        /// Turns one alpha and one precursor into open masses. For each charge from MinCharge to
        /// MaxCharge and each isotope offset -1, 0 and +1, the precursor is read as that charge's
        /// uncharged mass and alpha's mass is removed; the rest must be filled by a bound mass plus
        /// a beta, with or without one dead-end mass. Results are yielded lazily, so nothing runs
        /// until the caller enumerates.
        /// </summary>
        protected IEnumerable<CrossLinkPeptide> DeduceDimers(
            IConcurrentDictionary<(int, int, int, int, int), CrossLinkPeptide> dimerCache,
            AccurateMassSelector ms1Selector,
            ObriRia.Core.Domain.Peptide alpha,
            HashMassIndex<int> bmi,
            CrossLinker xlinker,
            double precursorMZ,
            double unchargedMinMass)
        {
            for (int z = MinCharge; z <= MaxCharge; z++) // CandidatePeptideGenerator will handle reconstructing these when we yield these CrossLinkPeptides
            {
                for (int i = -1; i < 2; i++) // For isotope range. Examine isotopes of precursor windows (-1, 0, +1) as covered by precursors map.
                {
                    // Assumes precursor is mono
                    double predictedUnchargedMass = ObriRia.Core.Utility.PeptideUtility.GetUnchargedMass(precursorMZ + (i * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z),
                                                                                                           z);
                    // Depends only on alpha, so it is the same on every pass of both loops.
                    double alphaUnchargedMass = ObriRia.Core.Utility.PeptideUtility.GetUnchargedMass(((Molecule)alpha).MonoIsotopicMass, ((Molecule)alpha).Charge);

                    (double openMass, double uTolerance) = GetOpenMass(ms1Selector, alphaUnchargedMass, predictedUnchargedMass);

                    if(openMass < -uTolerance) { // No, amount to add to beta is too small to cover even the uTol.
                        continue;
                    }

                    // First the plain cross-link with dead-end index -1, then one pass per
                    // dead-end mass with that mass taken off the open mass; for example, an open
                    // mass of 1500 with a dead-end mass of 150 leaves 1350 for bound mass plus
                    // beta.
                    foreach(CrossLinkPeptide x in DeduceDimers(dimerCache, alpha, bmi, xlinker, openMass, uTolerance, unchargedMinMass, z, -1) ?? new List<CrossLinkPeptide>(0)) {
                        yield return x;
                    }

                    for(int j = 0; j < xlinker.DeadEndMasses.Count; j++) {
                        foreach(CrossLinkPeptide x in DeduceDimers(dimerCache, alpha, bmi, xlinker, openMass - xlinker.DeadEndMasses[j].MonoisotopicMass, uTolerance, unchargedMinMass, z, j) ?? new List<CrossLinkPeptide>(0)) {
                            yield return x;
                        }
                    }
                }
            }
            yield break;
        }

        /// <summary>
        /// For each bound mass, the beta must weigh openMass minus that bound mass within
        /// ±uTolerance; index hits that can carry the link become dimers through the cache.
        /// </summary>
        protected IEnumerable<CrossLinkPeptide> DeduceDimers(
            IConcurrentDictionary<(int, int, int, int, int), CrossLinkPeptide> dimerCache,
            ObriRia.Core.Domain.Peptide alpha,
            HashMassIndex<int> bmi,
            CrossLinker xlinker,
            double openMass,
            double uTolerance,
            double unchargedMinMass,
            int z,
            int deIdx = -1)
        {
            // Alpha's site counts are taken once per call; for a homobifunctional linker, a1 holds
            // all sites and a2 stays 0.
            int a1 = 0; // Alpha count for site 1
            int a2 = 0; // Alpha count for site 2.

            if(xlinker.HeteroBiFunctional) {
                a1 = CrossLinkUtility.CountSites(alpha, xlinker, xlinker.BindingSites1);
                a2 = CrossLinkUtility.CountSites(alpha, xlinker, xlinker.BindingSites2);
            }
            else {
                a1 = CrossLinkUtility.CountSites(alpha, xlinker);
            }

            for (int bmIdx = 0; bmIdx < xlinker.BoundMasses.Count; bmIdx++) {
                MassModification x = xlinker.BoundMasses[bmIdx];
                // For example, an open mass of 2000 and a bound mass of 150 give 1850, so betas in
                // [1850 - uTolerance, 1850 + uTolerance] are fetched.
                double bMaxMass = openMass - x.MonoisotopicMass;

                if(bMaxMass + uTolerance < unchargedMinMass) { // No, it is impossible to construct a candidate within our mass range using beta at chosen index.
                    continue;
                }

                // Distinct drops repeated ids returned for the range, so each beta is tried once
                // per bound mass.
                foreach(int i in bmi.GetRange(bMaxMass - uTolerance, bMaxMass + uTolerance).Distinct()) { // We still need to build candidates with both alpha and beta peptides (since open mod)
                    if (!Peptides.TryGetValue(i, out ObriRia.Core.Domain.Peptide b))
                    {
                        // A beta id missing from Peptides stops the search with an exception
                        // instead of being skipped.
                        throw new Exception("Peptide b lookup failed.");
                    }

                    // Rejects betas that cannot form the link with alpha under the linker's site
                    // rules and the dead-end choice.
                    if (!CheckLinkSites(xlinker, b, a1, a2, deIdx))
                        continue;

                    // dimerCache is key location for running into memory issues that are severe enough to kill Web search. 
                    CrossLinkPeptide dimer = MaybeGetCrossLink(dimerCache, alpha, b, xlinker, bmIdx, deIdx, z);

                    // Null means the cached or new dimer lies outside [MinMassRange,
                    // MaxMassRange].
                    if (dimer != null)
                    {
                        yield return dimer;
                        
                    }
                }
            }
            yield break;
        }

        /// <summary>
        /// Looks the pair up in both peptide orders, because a dimer is stored under its own
        /// AlphaPeptide and BetaPeptide ids, which need not match the argument order. The key also
        /// holds charge, bound-mass index and dead-end index, so the same two peptides give a
        /// separate dimer for each combination.
        /// </summary>
        protected CrossLinkPeptide MaybeGetCrossLink(IConcurrentDictionary<(int, int, int, int, int), CrossLinkPeptide> dimerCache, ObriRia.Core.Domain.Peptide a, ObriRia.Core.Domain.Peptide b, CrossLinker xl, int bm, int de, int z)
        {
            if(dimerCache.TryGetValue((a.Id, b.Id, z, bm, de), out CrossLinkPeptide link) || dimerCache.TryGetValue((b.Id, a.Id, z, bm, de), out link)) {
                return link.MonoIsotopicMass < MinMassRange || link.MonoIsotopicMass > MaxMassRange ? null : link;
            }
            else {
                // A de of -1 means no dead end, no dead-end mass and type CrossLinked; an index of
                // 0 or more adds that dead-end mass with CrossLinkedPlusDeadEnd.
                CrossLinkPeptide xlp = new CrossLinkPeptide(a, b, xl, xl.BoundMasses[bm], de >= 0 ? xl.DeadEndMasses[de] : null, z, de > -1 ? CrossLinkType.CrossLinkedPlusDeadEnd : CrossLinkType.CrossLinked);

                // Out-of-range dimers are still cached, so later lookups return the cached
                // instance; the range check is repeated on every lookup.
                if(xlp.MonoIsotopicMass < MinMassRange || xlp.MonoIsotopicMass > MaxMassRange) { // Do not involve potential cross-links that will fall out of our range.
                    dimerCache.TryAdd((xlp.AlphaPeptide.Id, xlp.BetaPeptide.Id, z, bm, de), xlp);
                    return null;
                }
                else {
                    // If another thread cached the same key first, TryAdd keeps that entry and
                    // this call still returns its own new instance.
                    dimerCache.TryAdd((xlp.AlphaPeptide.Id, xlp.BetaPeptide.Id, z, bm, de), xlp);
                    return xlp;
                }
            }
        }

        /// <summary>
        /// Decides from site counts whether alpha and beta can be joined, and, when a dead end is
        /// present, whether enough sites remain for it.
        /// </summary>
        protected bool CheckLinkSites(CrossLinker xlinker, ObriRia.Core.Domain.Peptide beta, int a1, int a2, int deIdx = -1)
        {
            // Heterobifunctional: one end must bind site set 1 on one peptide and set 2 on the
            // other, in either orientation; for example, a1 = 1, b2 = 0, a2 = 1, b1 = 1 passes
            // through the second orientation.
            if(xlinker.HeteroBiFunctional) {
                int b1 = CrossLinkUtility.CountSites(beta, xlinker, xlinker.BindingSites1);
                int b2 = CrossLinkUtility.CountSites(beta, xlinker, xlinker.BindingSites2);

                if(a1 < 1 || b2 < 1) { // We know alpha must contains site in both cases. Checking beta
                    if(a2 < 1 || b1 < 1) {
                        return false;
                    }
                }

                // With a dead end, at least one orientation needs three or more sites in total;
                // for example, a1 = 2, b2 = 1 gives 3 and passes.
                if(deIdx >= 0 && a1 + b2 < 3 && a2 + b1 < 3) { // deIdx >= 0, invalid when both beta defined as bs1, bs2 are partially P-1.
                    return false;
                }
                return true;
            }
            else {
                // Homobifunctional: beta needs a site, and with a dead end alpha and beta together
                // need three; for example, a1 = 1, b = 1 is rejected and a1 = 2, b = 1 is
                // accepted.
                int b = CrossLinkUtility.CountSites(beta, xlinker);

                if(b < 1 || (deIdx >= 0 && a1 + b < 3)) { // deIdx >= 0, invalid if beta has partial P-1 and alpha doesn't.
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the mass left after removing alpha from the precursor's uncharged mass, plus a
        /// tolerance of twice the selector's tolerance at that mass; the open mass can be negative,
        /// and the caller drops values below -tolerance.
        /// </summary>
        protected (double, double) GetOpenMass(AccurateMassSelector massSelector, double alpha, double unchargedMass) {
            return (unchargedMass - alpha, (massSelector.GetMZToleranceForMass(unchargedMass) * 2)); // Allow for incomplete error open mass error.
        }

        /// <summary>
        /// Builds single-peptide candidates for each peptide in the map, in parallel, and keeps
        /// each one only with the retention times where its precursor check passes; the map comes
        /// from OpenStorageFactory.
        /// </summary>
        public IConcurrentDictionary<CrossLinkPeptide, IList<double>> FindMonomerMatches(
            BackgroundWorker worker,
            CrossLinker crossLinker,
            IRun run,
            AccurateMassSelector msAccurateMassSelector,
            IDictionary<double, double> precursors,
            IDictionary<int, (ObriRia.Core.Domain.Peptide, List<(double, double)>)> finalPeptidesMap) {
            IConcurrentDictionary<CrossLinkPeptide, IList<double>> xlCandidates = OpenStorageFactory.NewCandidatesMap();

            int progress = 0;
            int progressFinish = finalPeptidesMap.Count;
            Parallel.ForEach(
                finalPeptidesMap.Keys,
                new ParallelOptions {MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable},
                (pid, state) => {
                    // Same progress and cancellation pattern as the pairing loop; after Break,
                    // peptides not yet started get no candidates.
                    Interlocked.Increment(ref progress);
                    worker.ReportProgress(
                        (int) (100.0 * progress/progressFinish),
                        string.Format("Generating Monomeric Candidates ({0}/{1})", progress, progressFinish));
                    if (worker.CancellationPending) {
                        state.Break();
                        return;
                    }

                    ObriRia.Core.Domain.Peptide p = finalPeptidesMap[pid].Item1;
                    // Two (2) peptides mapped to the same retention time get combined, becoming one candidate with two psmIds

                    List<double> ordRTs = finalPeptidesMap[pid].Item2.Select(t => t.Item1).ToList();
                    // Pairs each of the peptide's PSM retention times with its precursor m/z,
                    // ordered by m/z; ToDictionary throws if the peptide has the same retention
                    // time twice, and the precursors lookup throws for a time it lacks.
                    List<KeyValuePair<double, double>> precursorsAligned = ordRTs.ToDictionary(rt => rt, rt => precursors[rt]).OrderBy(i => i.Value).ToList();

                    List<int> linkSites = CrossLinkUtility.GetLinkSites(p, crossLinker);
                    bool hasSitesOnSurface = linkSites.Count > 0;
                    // Self-links are considered only when the peptide has link sites at all.
                    bool selfLink = hasSitesOnSurface && CrossLinkUtility.CanSelfLink(p, crossLinker);

                    // Create monomeric candidates and store to dictionary based off RT/PSM observations
                    List<CrossLinkPeptide> monomerCandidates = CreateMonomericCandidates(p, selfLink || linkSites.Count > 0 ? crossLinker : null, selfLink); // Allows for linker to be null to save space
                    // A candidate with no retention time left is dropped, so the map holds only
                    // candidates with at least one precursor match.
                    for (int i = 0; i < monomerCandidates.Count; i++) { // Don't include candidates that violate the precursor constraint
                                                                        // Validate candidate
                        List<double> validRts = new List<double>(GetValidRetentionTimesByCheckingPrecursors(monomerCandidates[i], precursorsAligned, msAccurateMassSelector));
                        if(validRts.Any()) {
                            xlCandidates.Add(monomerCandidates[i], validRts);
                        }
                    }
                });

            return xlCandidates;
        }

        /// <summary>
        /// Create monomeric cross-linked peptide candidates and store to dictionary based off RT/PSM observations.
        /// Returns a new list for every call, and because each list is sorted, the dominate time complexity of sort is:
        /// O(|charge| * |masses| * log(|charge| * |masses|)), where log is base 2.
        /// </summary>
        protected List<CrossLinkPeptide> CreateMonomericCandidates(ObriRia.Core.Domain.Peptide p, CrossLinker xl = null, bool canSelfLink = false) {
            (int listMaxSize, int typeMassListCapacity) = CalculateMonomericCandidateListCapacity(xl, canSelfLink);
            // The capacity is the number of mass types times MaxCharge, an upper bound, because
            // the mass-range filter may leave fewer.
            List<CrossLinkPeptide> candidates = new List<CrossLinkPeptide>(listMaxSize);
            // Order doesn't really matter here, since PeptideLinkMap based off peptides vs. masses, not per say cross-linked peptides vs. xlinker.
            List<ValueTuple<MassModification, CrossLinkType>> xlPeptideMasses = new List<ValueTuple<MassModification, CrossLinkType>>(typeMassListCapacity) { new ValueTuple<MassModification, CrossLinkType>(null, CrossLinkType.Free) }; // --xlPeptide masses--
            // The free form always comes first, then dead ends when a linker is given, then
            // self-links only when canSelfLink; a null mass list adds nothing.
            if(xl != null) {
                xlPeptideMasses.AddRange(xl.DeadEndMasses?.Select(m => new ValueTuple<MassModification, CrossLinkType>(m, CrossLinkType.DeadEnd)) ?? new List<ValueTuple<MassModification, CrossLinkType>>(0));
                if(canSelfLink) {
                    xlPeptideMasses.AddRange(xl.BoundMasses?.Select(m => new ValueTuple<MassModification, CrossLinkType>(m, CrossLinkType.SelfLinked)) ?? new List<ValueTuple<MassModification, CrossLinkType>>(0));
                }
            }

            // Charges run from 1 to MaxCharge, not from MinCharge. The filter keeps masses inside
            // [MinMassRange, MaxMassRange] inclusive: for a range of 500–5000 and a mass of 6000,
            // the product 5500 × -1000 is negative, so the candidate is dropped.
            for (int i = 1; i <= MaxCharge; i++) {
                candidates.AddRange(
                    xlPeptideMasses.Select(tpl => new CrossLinkPeptide(p, null, tpl.Item1 != null ? xl : null, tpl.Item1, i, tpl.Item2)) // de/bm
                    .Where(xlp => (xlp.MonoIsotopicMass - MinMassRange) * (MaxMassRange - xlp.MonoIsotopicMass) >= 0)
                );
            }
            // Sorted by mass ascending with _peptideMZComparer.
            candidates.Sort(_peptideMZComparer);
            return candidates;
        }

        /// <summary>
        /// Counts the mass types CreateMonomericCandidates will produce: one free form, plus dead
        /// ends, plus bound masses when self-linking. For example, 2 dead ends, 1 bound mass,
        /// self-linking and MaxCharge 4 give (16, 4).
        /// </summary>
        private (int, int) CalculateMonomericCandidateListCapacity(CrossLinker xl, bool canSelfLink) {
            int typeMassListCapacity = 1; // Closed peptides are in all cases present

            if(canSelfLink && xl != null) {
                typeMassListCapacity += (xl.DeadEndMasses?.Count ?? 0) + (xl.BoundMasses?.Count ?? 0);
            }
            else if(xl != null) {
                typeMassListCapacity += xl.DeadEndMasses?.Count ?? 0;
            }

            return (typeMassListCapacity * MaxCharge, typeMassListCapacity);
        }

        /// <summary>
        /// Builds candidate open-mod and monomeric maps.
        /// </summary>
        protected (IDictionary<double, List<(int, double)>>, IDictionary<double, double>) BuildRTMaps(IRun run, IDictionary<int, (ObriRia.Core.Domain.Peptide, List<(double, double)>)> finalPeptidesMap) {
            IDictionary<double, List<(int, double)>> rtMap = null;
            IDictionary<double, double> precursorMap = null;
            // Builds both maps concurrently; Parallel.Invoke returns only after both delegates
            // finish, so the null checks below see their results.
            Parallel.Invoke(
                () =>
                {
                    rtMap = MakeFinalRTPSMMap(finalPeptidesMap);
                },
                () =>
                {
                    precursorMap = MakePrecursorMap(run, FragmentMSLevel);
                });

            // A null from either builder aborts with an exception.
            if (rtMap == null)
            {
                throw new Exception("Could not create retention time - peptides map");
            }
            if (precursorMap == null)
            {
                throw new Exception("Could not create ms2-ms1 rt map");
            }

            return (rtMap, precursorMap);
        }
        #endregion

        #region Retention Time to Peptide Map Creation
        /// <summary>
        /// Inverts the peptide map into retention time → list of (peptide id, second PSM value);
        /// for example, peptide 7 with PSMs at 12.5 and 14.0 adds an entry to both times' lists,
        /// and a time shared by several peptides collects them all.
        /// </summary>
        protected IDictionary<double, List<(int, double)>> MakeFinalRTPSMMap(IDictionary<int, (ObriRia.Core.Domain.Peptide, List<(double, double)>)> finalPeptidesMap) {
            Dictionary<double, List<(int, double)>> finalRTPeptidesMap = new Dictionary<double, List<(int, double)>>();
            foreach(int pid in finalPeptidesMap.Keys) {
                (ObriRia.Core.Domain.Peptide, List<(double, double)>) t = finalPeptidesMap[pid];
                for(int i = 0; i < t.Item2.Count; i++) { // At least 1 for NO break regions.
                    if(!finalRTPeptidesMap.TryGetValue(t.Item2[i].Item1, out List<(int, double)> v)) {
                        v = new List<(int, double)>();
                        finalRTPeptidesMap.Add(t.Item2[i].Item1, v);
                    }
                    v.Add((t.Item1.Id, t.Item2[i].Item2));
                }
            }
            return finalRTPeptidesMap;
        }

        /// <summary>
        /// Shared by all instances; compares PSM tuples by their second value, ascending, so the
        /// lowest value sorts first.
        /// </summary>
        protected static Comparer<(int, double)> _psmTupleScoreComparer = Comparer<(int, double)>.Create((a, b) => a.Item2.CompareTo(b.Item2));

        #endregion
    }
}
