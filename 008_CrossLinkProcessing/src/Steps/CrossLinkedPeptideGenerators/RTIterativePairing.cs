/*
 * Generates candidate cross-linked peptide pairs for each MS2 spectrum and maps each candidate to
 * the retention times where its precursor mass fits. GenerateCrossLinksAndGetRts merges three
 * sources into one map: a monomer search, a search of prior results, and a per-spectrum pass. In
 * that pass, CreatePairingMapForSpectrum pairs each spectrum's peptides once per unordered pair,
 * and GetValidSpectrumCrossLinks tries each bound mass at the spectrum charge and then at the
 * other allowed charges. A beta partner drops out as soon as it lands in a coarse mass window.
 * Those windows come from ObtainCrossLinksToValidate or MaybeFindCrosslink, and
 * ValidatePrecursorMass then checks isotope offsets. Several helpers run a vectorized loop and
 * finish the remainder with a scalar loop.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Serialization;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using Newtonsoft.Json;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace CrossLink.Processing.Steps.CrossLinkedPeptideGenerators
{
    public class RTIterativePairing : PriorResultAwarePairing
    {
        /// <summary>
        /// Guards rtpsmMap in GenerateCrossLinksAndGetRts; parallel loop bodies both read and
        /// remove its entries, and a plain Dictionary cannot take concurrent mutation.
        /// </summary>
        readonly object __syncRoot = new object();

        /// <summary>
        /// MEF composes the step through this constructor; it only sets the display name.
        /// </summary>
        [ImportingConstructor]
        public RTIterativePairing(IServiceLocator serviceLocator) : base(serviceLocator)
        {
            Name = "[BETA] RTi Cross-link Peptide DB Creation";
        }

        /// <summary>
        /// Builds this step from another generator, carrying SearchXLDE over when the source is a
        /// PriorResultAwarePairing and otherwise keeping the default.
        /// </summary>
        public RTIterativePairing(CrossLinkPeptideGeneratorBase cpg) : base(cpg)
        {
            Name = "[BETA] RTi Cross-link Peptide DB Creation";
            RTIterativePairing cp = cpg as RTIterativePairing;
            if (cp != null)
            {
                SearchXLDE = cp.SearchXLDE;
            }

            // RTIterativePairing derives from PriorResultAwarePairing, so this check also matches
            // the case above and assigns the same value again.
            PriorResultAwarePairing pp = cpg as PriorResultAwarePairing;
            if (pp != null)
            {
                SearchXLDE = pp.SearchXLDE;
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }

        /// <summary>
        /// Returns each candidate cross-link with the retention times where it fits, or null when
        /// cancelled. The order of steps matters: site counts and the monomer search read
        /// finalPeptidesMap before it is cleared, and Prior is released only after its candidates
        /// are taken.
        /// </summary>
        public override IDictionary<CrossLinkPeptide, IList<double>> GenerateCrossLinksAndGetRts(BackgroundWorker bw, CrossLinker xlinker, IRun run, ElutionTimeSelector ets, AccurateMassSelector ms1Selector, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap)
        {
            var precursorMap = MakePrecursorMap(run, FragmentMSLevel);

            // Per-peptide site counts; RawSpectrumCrosslinks1 reads them to decide whether
            // dead-end combinations are tried for a pair.
            var siteMaps = CacheSiteUnionCounts(finalPeptidesMap.Values.Select(t => t.Item1), xlinker);
            // generate without filtering
            var candidateMap = SearchMonomers(bw, xlinker, ms1Selector, precursorMap, siteMaps, finalPeptidesMap);
            RemoveUnlinkablePeptides(finalPeptidesMap, siteMaps);

            // Returns candidates built from prior results, plus skipPairs: peptide id pairs that
            // the per-spectrum pairing below must not build again.
            var (candidates, skipPairs) = SearchPriors(bw, run, ms1Selector);
            Prior = null; // reclaim that memory

            // The monomer candidates join the prior ones so that a single aggregated map holds all
            // of them.
            candidates.Add(candidateMap);

            // candidateMx must support concurrent GetOrAdd, because the merge step of the parallel
            // loop below writes to it from several workers.
            var candidateMx = AggregateCandidateMaps(candidates);

            candidates = null;

            // make a final RTpsm map
            var rtpsmMap = MakeFinalRTPSMMap(finalPeptidesMap);

            // just in case
            finalPeptidesMap.Clear();
            // Together with the Clear above, this empties the caller's dictionary, not only the
            // local reference.
            finalPeptidesMap = null;
            // siteMaps stays alive only when SearchXLDE is on; otherwise it is released before the
            // collection below.
            if (!SearchXLDE)
            {
                siteMaps.Clear();
                siteMaps = null;
            }
            // Forces a collection once the large maps are released. The cache built next interns
            // cross-links by alpha id, beta id, charge and the three mass modifications. Equal
            // cross-links found in different spectra therefore become one key.
            GC.Collect();

            // add to the candidates map
            ConcurrentDictionary<CrossLinkPeptide, CrossLinkPeptide> cache =
                new ConcurrentDictionary<CrossLinkPeptide, CrossLinkPeptide>(new GenericIEqualityComparer<CrossLinkPeptide>(
                    xl => (xl.AlphaPeptide.Id, xl.BetaPeptide.Id, xl.Charge, xl.MassModification.GetHashCode(),
                        xl.SecondaryMassModification?.GetHashCode() ?? -1, xl.TertiaryMassModification?.GetHashCode() ?? -1).GetHashCode(),
                    (CrossLinkPeptide a, CrossLinkPeptide b) => a.AlphaPeptide.Id == b.AlphaPeptide.Id && a.Charge == b.Charge && a.BetaPeptide.Id == b.BetaPeptide.Id &&
                        object.Equals(a.MassModification, b.MassModification) &&
                        object.Equals(a.SecondaryMassModification, b.SecondaryMassModification) &&
                        object.Equals(a.TertiaryMassModification, b.TertiaryMassModification)
                ));

            // finish is the retention-time count taken before the loop starts removing entries, so
            // the percentage is measured against the starting size; for example, the 50th of 200
            // reports 25.
            int progressFinish = rtpsmMap.Count;
            int finish = progressFinish;
            int progress = 0;

            // Each worker fills a private dictionary from cross-link to retention times and merges
            // it into candidateMx once, at the end. The keys are copied to a list first because
            // entries are removed during the loop.
            Parallel.ForEach(rtpsmMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions,
                () => { return new Dictionary<CrossLinkPeptide, IList<double>>(); },
                (double rt, ParallelLoopState state, Dictionary<CrossLinkPeptide, IList<double>> acc) =>
                {
                    // On cancel, the loop stops and null is returned as the worker state; the
                    // merge step below skips it.
                    if (bw.CancellationPending)
                    {
                        state.Stop();
                        return null;
                    }
                    bw.ReportProgress((int)(100 * (double)(++progress) / finish), $"Identifying CSM Candidates ({progress}/{finish})");

                    // The spectrum at this retention time supplies the precursor mass and charge
                    // used as the match target.
                    var rawSpectrum = run.Source.GetSpectrumInfo(rt, 0);

                    List<(Peptide, double)> psmsByRt;
                    lock (__syncRoot)
                    {
                        psmsByRt = rtpsmMap[rt];
                    }
                    var mz = rawSpectrum.PrecursorMass;
                    var z = rawSpectrum.PrecursorCharge;
                    // Entries are removed under the same lock that guards reads; the keys were
                    // copied to a list beforehand so enumeration is not affected.
                    lock (__syncRoot)
                    {
                        rtpsmMap.Remove(rt);
                    }

                    // Each cross-link goes through the cache first, so its retention times collect
                    // under the shared instance; for example, a pair found at 10.2 and 11.5 on the
                    // same worker ends with acc[xl] = [10.2, 11.5].
                    foreach (var r in GetValidSpectrumCrossLinks(ms1Selector, xlinker, psmsByRt, skipPairs, mz, z).Select(
                        (xl) => cache.GetOrAdd(xl, xl))
                    )
                    {
                        if (!acc.ContainsKey(r))
                        {
                            acc[r] = new List<double>();
                        }
                        acc[r].Add(rt);
                    }

                    return acc;
                },
                (Dictionary<CrossLinkPeptide, IList<double>> acc) =>
                {
                    if (acc == null)
                    {
                        return;
                    }
                    foreach (var k in acc)
                    {
                        // GetOrAdd stores this worker's list when the key is new. If another
                        // worker stored one first, that list is returned and these times are
                        // appended to it instead. The append is done under a lock on that list
                        // because other workers may be appending to it at the same time.
                        IList<double> weak = candidateMx.GetOrAdd(k.Key, k.Value);

                        if (weak != k.Value)
                        {
                            foreach (var cit in k.Value)
                            {
                                lock (weak)
                                {
                                    weak.Add(cit);
                                }
                            } // nb alternative locking strategy might be better
                        }
                    }
                }
            );

            // A cancelled run returns null, discarding any partial results.
            if (bw.CancellationPending)
            {
                return null;
            }
            return candidateMx;
        }

        /// <summary>
        /// Yields at most one cross-link per pair: first at the assumed charge rtZ, then at each
        /// other charge from MinCharge to MaxCharge, stopping at the first hit. siteMaps must
        /// contain every paired peptide, or its indexer throws.
        /// </summary>
        protected IEnumerable<CrossLinkPeptide> RawSpectrumCrosslinks1(AccurateMassSelector ms1Selector, CrossLinker xlinker, Dictionary<Peptide, int> siteMaps, List<(Peptide, double)> psms, Dictionary<int, HashSet<int>> skipPairs, double rtMass, int rtZ)
        {
            Dictionary<Peptide, List<Peptide>> pairs = CreatePairingMapForSpectrum(psms, skipPairs);
            foreach (var kvp in pairs)
            {
                Peptide p1 = kvp.Key;
                foreach (Peptide p2 in kvp.Value)
                {
                    // Dead-end combinations are tried only when SearchXLDE is on and at least one
                    // peptide counts two or more sites; for example, counts 1 and 3 give skipXLDE
                    // false.
                    var skipXLDE = !SearchXLDE || (siteMaps[p1] < 2 && siteMaps[p2] < 2);

                    // just search the assumed charge
                    var z = rtZ;
                    var temp = MaybeFindCrosslink(ms1Selector, xlinker, p1, p2, z, rtMass, skipXLDE);
                    if (temp == null)
                    {
                        // try the other charge states, limited to MinCharge and MaxCharge
                        for (z = MinCharge; z <= MaxCharge; z++)
                        {
                            if (z != rtZ)
                            {
                                temp = MaybeFindCrosslink(ms1Selector, xlinker, p1, p2, z, rtMass, skipXLDE);
                                if (temp != null)
                                {
                                    yield return temp;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        yield return temp;
                    }
                }
            }
        }

        /// <summary>
        /// For each alpha peptide, tries every bound mass at rtZ, then every bound mass at each
        /// other allowed charge. A partner leaves betaPeptides once it falls in a coarse window, so
        /// each alpha–beta pair yields at most one cross-link. Unlike RawSpectrumCrosslinks1, no
        /// dead-end combinations are tried here.
        /// </summary>
        protected IEnumerable<CrossLinkPeptide> GetValidSpectrumCrossLinks(AccurateMassSelector ms1Selector, CrossLinker xlinker, List<(Peptide, double)> psms, Dictionary<int, HashSet<int>> skipPairs, double rtMass, int rtZ)
        {
            Dictionary<Peptide, List<Peptide>> pairs = CreatePairingMapForSpectrum(psms, skipPairs);
            // Iterates a copy of the keys because each entry is removed as its alpha is taken,
            // letting its list go while the caller keeps pulling results.
            foreach (Peptide p1 in pairs.Keys.ToList())
            {
                var betaPeptides = pairs[p1];
                pairs.Remove(p1);
                if (betaPeptides.Any())
                {
                    foreach (MassModification mod in xlinker.BoundMasses)
                    {
                        foreach (var xl in SpectrumXLinksAtChargeAndReduceBeta(ms1Selector, xlinker, mod, p1, betaPeptides, rtMass, rtZ))
                        {
                            yield return xl;
                        }

                        // All partners have already matched, so no further bound masses or charges
                        // are needed.
                        if (!betaPeptides.Any())
                        {
                            break;
                        }
                    }

                    // Only partners left unmatched at rtZ reach the other charges.
                    if (betaPeptides.Any())
                    {
                        // try disjoint charge states if needed
                        for (int z = MinCharge; z <= MaxCharge; z++)
                        {
                            if (z != rtZ)
                            {
                                foreach (MassModification mod in xlinker.BoundMasses)
                                {
                                    foreach (var xl in SpectrumXLinksAtChargeAndReduceBeta(ms1Selector, xlinker, mod, p1, betaPeptides, rtMass, z))
                                    {
                                        yield return xl;
                                    }

                                    if (!betaPeptides.Any())
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields the cross-links that pass ValidatePrecursorMass. Every partner inside the coarse
        /// window is nulled and then removed, whether or not it validated, so the caller never
        /// retries it. Callers must enumerate to the end: stopping early leaves nulled slots in
        /// betaPeptides, because RemoveAll runs only after the loop.
        /// </summary>
        public static IEnumerable<CrossLinkPeptide> SpectrumXLinksAtChargeAndReduceBeta(AccurateMassSelector ms1Selector, CrossLinker xlinker, MassModification bm, Peptide p1, List<Peptide> betaPeptides, double rtMass, int z)
        {
            if (!betaPeptides.Any()) yield break;
            var xlinksToValidate = ObtainCrossLinksToValidate(ms1Selector, xlinker, p1, betaPeptides, bm, rtMass, z);

            if (xlinksToValidate == null) yield break;

            // i indexes betaPeptides. ObtainCrossLinksToValidate computes all masses on its first
            // MoveNext and reads only partners[j] at each yield, so nulling an earlier slot does
            // not disturb later ones.
            foreach ((var stxl, var i) in xlinksToValidate)
            {
                if (ValidatePrecursorMass(ms1Selector, stxl, rtMass))
                {
                    yield return stxl;
                }
                betaPeptides[i] = null;
            }
            betaPeptides.RemoveAll(p => p == null);
        }

        /// <summary>
        /// Alpha candidates are the psms whose score is below AlphaPercentEThreshold. Each is
        /// paired with every psm peptide, itself included, unless skipPairs or an earlier pairing
        /// lists the pair. Example with threshold 0.05 and psms A(0.01), B(0.5), C(0.02): A gets
        /// [A, B, C]; C gets [B, C], because A–C is already recorded; B never becomes a key.
        /// </summary>
        protected Dictionary<Peptide, List<Peptide>> CreatePairingMapForSpectrum(List<(Peptide, double)> psms, Dictionary<int, HashSet<int>> skipPairs)
        {
            // pairs all the peptides from list psms that have not been paired before
            var paired = new Dictionary<int, HashSet<int>>();
            var pairs = new Dictionary<Peptide, List<Peptide>>();
            IEnumerable<Peptide> psmPeptides;
            foreach (var p1 in from t in psms
                               where t.Item2 < AlphaPercentEThreshold
                               select t.Item1)
            {
                // The query is lazy and runs during the foreach below while paired grows. A
                // peptide id repeated in psms is therefore paired only once per alpha.
                psmPeptides = from t in psms
                              where ShouldPair(p1, t.Item1, paired) && ShouldPair(p1, t.Item1, skipPairs)
                              select t.Item1;
                // add paired entries
                if (!paired.ContainsKey(p1.Id))
                {
                    // The entry is created before the query runs, so ShouldPair sees p1's set as
                    // it fills.
                    paired.Add(p1.Id, new HashSet<int>());
                }
                foreach (Peptide p2 in psmPeptides)
                {
                    // add paired entries
                    if (!paired.ContainsKey(p2.Id))
                    {
                        paired.Add(p2.Id, new HashSet<int>());
                    }
                    paired[p1.Id].Add(p2.Id);
                    paired[p2.Id].Add(p1.Id);

                    // add the pair to the pairs map
                    Peptide key, val;
                    key = p1;
                    val = p2;
                    if (pairs.ContainsKey(key))
                    {
                        pairs[key].Add(val);
                    }
                    else
                    {
                        pairs[key] = new List<Peptide> { val };
                    }
                }
            }
            return pairs;
        }

        /// <summary>
        /// Returns the first cross-link whose mass falls in the window and passes
        /// ValidatePrecursorMass. The first entry in the window decides: if it fails validation,
        /// null is returned without trying the remaining masses.
        /// </summary>
        public static CrossLinkPeptide MaybeFindCrosslink(AccurateMassSelector ms1Selector, CrossLinker xlinker, Peptide p1, Peptide p2, int z, double rtMass, bool skipXLDE)
        {
            // The window is BiggerMassToleranceModififer / z plus this tolerance on either side.
            // When the observed mass is higher, it widens to 5.75 / z plus this tolerance; at z =
            // 3 that is about 1.917 plus the tolerance.
            double forwardTolerance = ms1Selector.GetMZToleranceForMassOneSide(rtMass);

            // base forward Tolerance
            var fr = BiggerMassToleranceModififer / z + forwardTolerance;

            // increased tolerance in the case that the spectrum has the mod but the match did not 
            var backwardsTolerance = ((5.75 / z)) + forwardTolerance;

            // With skipXLDE only bound masses are tried; otherwise each bound mass is followed by
            // its dead-end combinations.
            if (skipXLDE)
            {
                foreach (MassModification xlinkMass in xlinker.BoundMasses)
                {
                    CrossLinkPeptide xl = new CrossLinkPeptide(p1, p2, xlinker, xlinkMass, z, CrossLinkType.CrossLinked);
                    if (Math.Abs(xl.MonoIsotopicMass - rtMass) < fr ||
                        (rtMass > xl.MonoIsotopicMass && Math.Abs(xl.MonoIsotopicMass - rtMass) < backwardsTolerance))
                    {
                        if (ValidatePrecursorMass(ms1Selector, xl, rtMass))
                        {
                            return xl;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                return null;
            }

            foreach (MassModification m in xlinker.BoundMasses)
            {
                CrossLinkPeptide xl = new CrossLinkPeptide(p1, p2, xlinker, m, z, CrossLinkType.CrossLinked);
                if (Math.Abs(xl.MonoIsotopicMass - rtMass) < fr ||
                    (rtMass > xl.MonoIsotopicMass && Math.Abs(xl.MonoIsotopicMass - rtMass) < backwardsTolerance))
                {
                    if (ValidatePrecursorMass(ms1Selector, xl, rtMass))
                    {
                        return xl;
                    }
                    else
                    {
                        return null;
                    }
                }

                // also try the bound mass combined with each dead-end mass
                foreach (MassModification m2 in xlinker.DeadEndMasses)
                {
                    // Builds the bound mass together with a dead-end mass as a
                    // CrossLinkedPlusDeadEnd candidate and tests it against the same window.
                    xl = new CrossLinkPeptide(p1, p2, xlinker, m, m2, z, CrossLinkType.CrossLinkedPlusDeadEnd);
                    if (Math.Abs(xl.MonoIsotopicMass - rtMass) < fr ||
                        (rtMass > xl.MonoIsotopicMass && Math.Abs(xl.MonoIsotopicMass - rtMass) < backwardsTolerance))
                    {
                        if (ValidatePrecursorMass(ms1Selector, xl, rtMass))
                        {
                            return xl;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// False when either peptide's id set lists the other, so a pair recorded in one direction
        /// only is still excluded; an empty dictionary excludes nothing.
        /// </summary>
        protected bool ShouldPair(Peptide p1, Peptide p2, Dictionary<int, HashSet<int>> skipPairs)
        {
            return ((!skipPairs.ContainsKey(p1.Id)) || (!skipPairs[p1.Id].Contains(p2.Id))) &&
                   ((!skipPairs.ContainsKey(p2.Id)) || (!skipPairs[p2.Id].Contains(p1.Id)));
        }

        /// <summary>
        /// Collects, for every prior cross-link whose mass falls near an MS2 precursor, the
        /// retention times where this happens. It returns these per-worker maps with the skip index
        /// from BuildSkipIndex.
        /// </summary>
        public (List<IDictionary<CrossLinkPeptide, IList<double>>> msndbs, Dictionary<int, HashSet<int>> skipIndex) SearchPriors(BackgroundWorker bw, Run run, MSDataTools tools)
        {
            // these are candidates built from the prior results, so the xl peptides need not be rebuilt
            List<IDictionary<CrossLinkPeptide, IList<double>>> candidates = new List<IDictionary<CrossLinkPeptide, IList<double>>>();

            // With no prior bins, it returns no candidates and an empty skip index, so the pairing
            // skips nothing.
            if (Prior == null || !Prior.Bins.Any())
            {
                return (candidates, new Dictionary<int, HashSet<int>>());
            }

            // MS2 retention times are fetched with the widest possible precursor tolerance.
            IList<double> rts = run.Sample.GetRetentionTimes(
                        new DataExtractionSettings
                        {
                            MSLevel = "2",
                            PrecursorMassTolerance = double.MaxValue
                        }
                );

            int progress = 0;
            int progressFinish = rts.Count;
            Parallel.ForEach(rts, GlobalPerformanceSettings.Default.PForOptions,
                () => { return new Dictionary<CrossLinkPeptide, IList<double>>(); },
                (double rt, ParallelLoopState state, Dictionary<CrossLinkPeptide, IList<double>> acc) =>
                {
                    bw.ReportProgress((int)(100 * (double)(++progress) / progressFinish), $"Searching Cached Crosslinks ({progress}/{progressFinish})");
                    var rs = run.Sample.GetSpectrumInfo(rt, 0);

                    // The search range is twice the one-side tolerance on each side; at 0.01
                    // around 800, that is 799.98 to 800.02.
                    double precursorTolerance = tools.MassSelector.GetMZToleranceForMassOneSide(rs.PrecursorMass) * 2;

                    // search and add to the range of precursor masses
                    foreach (var hit in Prior.GetRange(rs.PrecursorMass - precursorTolerance, rs.PrecursorMass + precursorTolerance))
                    {
                        if (!acc.ContainsKey(hit))
                        {
                            acc.Add(hit, new List<double>() { rt });
                        }
                        else
                        {
                            acc[hit].Add(rt);
                        }
                    }

                    return acc;
                },
                // final value logic
                acc =>
                {
                    // candidates is a plain List, so each worker's map is appended under a lock.
                    // Maps from different workers may share keys; merging them is left to the
                    // caller's aggregation step.
                    lock (__SyncRoot)
                    {
                        candidates.Add(acc);
                    }
                }
            );
            return (candidates, BuildSkipIndex());
        }

        /// <summary>
        /// Precomputed isotope offsets for charges 1 to 19, with 64 entries each; a lookup with any
        /// other charge throws.
        /// </summary>
        public static readonly Dictionary<int, double[]> _isotopicShiftArrayByCharge = BuildIsotopicShiftsByChargeArraysMap();

        /// <summary>
        /// True when rtMass lies within tolerance of the monoisotopic mass plus or minus k isotope
        /// spacings for k from 0 to stpre + 2, which accepts a pick of a neighbouring isotope peak
        /// in either direction. stpre + 2 must stay below 64 for the table.
        /// </summary>
        public static bool ValidatePrecursorMass(AccurateMassSelector ms1Selector, CrossLinkPeptide xl, double rtMass, double binSize = 0.001)
        {
            var stpre = IsotopicProfile.ApproximateIndexOfHighestIsotope(xl.MonoIsotopicMass, xl.Charge, true);
            var tr = 2 * ms1Selector.GetMZToleranceForMassOneSide(xl.MonoIsotopicMass) + binSize;
            var mass = xl.MonoIsotopicMass;
            int i = 0;

            // vectorized check of the isotope shifts
            if (Vector.IsHardwareAccelerated)
            {
                // Vector lanes run while a full vector fits before stpre + 2. With 4 lanes and
                // stpre 3, the vector loop covers 0–3 and the scalar loop covers 4–5.
                int step = Vector<double>.Count;
                var monotol = new Vector<double>(ms1Selector.GetMZToleranceForMassOneSide(xl.MonoIsotopicMass));
                var monomass = new Vector<double>(xl.MonoIsotopicMass);
                var rtmass = new Vector<double>(rtMass);
                for (; i <= (stpre + 2) - step; i += step)
                {
                    var qquats = new Vector<double>(_isotopicShiftArrayByCharge[xl.Charge], i);
                    if (Vector.LessThanAny(Vector.Abs((qquats + monomass - rtmass)), monotol))
                    {
                        return true;
                    }
                    else
                    {
                        // Negating the offsets checks the isotopes below the monoisotopic mass as
                        // well.
                        qquats *= new Vector<double>(-1.0);
                        if (Vector.LessThanAny(Vector.Abs((qquats + monomass - rtmass)), monotol))
                        {
                            return true;
                        }
                    }
                }
            }

            // Handles the offsets the vector loop left, or all of them without hardware
            // acceleration. The scalar test uses tr, twice the one-side tolerance plus binSize
            // (0.005 and 0.001 give 0.011), whereas the vector block compares against the one-side
            // tolerance alone.
            for (; i <= stpre + 2; i++)
            {
                if (Math.Abs(xl.MonoIsotopicMass - _isotopicShiftArrayByCharge[xl.Charge][i] - rtMass) < tr)
                {
                    return true;
                }
                else if (Math.Abs(xl.MonoIsotopicMass + _isotopicShiftArrayByCharge[xl.Charge][i] - rtMass) < tr)
                {
                    return true;
                }
            }
            return false;
        }

        public static Dictionary<int, double[]> BuildIsotopicShiftsByChargeArraysMap()
        {
            Dictionary<int, double[]> DISBCAM = new Dictionary<int, double[]>();
            for (int i = 1; i < 20; i++)
            {
                double[] arr = new double[64];

                for (int j = 0; j < 64; j++)
                {
                    // Entry j is j average isotope spacings divided by the charge; for charge 2,
                    // entry 3 is 1.5 spacings.
                    arr[j] = j * (IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / ((double)i));
                }
                DISBCAM[i] = arr;
            }
            return DISBCAM;
        }

        /// <summary>
        /// Returns, with its index, each partner whose cross-link mass with p1 and bound mass bm at
        /// rtCharge lands in the same forward and backward windows as MaybeFindCrosslink. The
        /// tolerance here comes from GetMZToleranceArray per mass. Being an iterator, the whole
        /// body runs on the first MoveNext, reading partners as it stands then.
        /// </summary>
        public static IEnumerable<(CrossLinkPeptide p, int i)> ObtainCrossLinksToValidate(AccurateMassSelector ms1Selector, CrossLinker xlinker, Peptide p1, List<Peptide> partners, MassModification bm, double rtMass, int rtCharge)
        {
            // A long array because vector comparisons on doubles produce Vector<long> masks, which
            // ConditionalSelect writes straight into it; 0 means no match, otherwise the entry
            // holds the charge.
            long[] zMask = new long[partners.Count];
            double forwardTolerance = BiggerMassToleranceModififer / rtCharge;

            // base forward Tolerance
            double fr = forwardTolerance;

            // increased tolerance in the case that the spectrum has the mod but the match did not 
            var backwardsTolerance = (5.75 / rtCharge);

            var alphaPeptide = p1.MonoIsotopicMass;
            double[] BetaPrecursorMasses = partners.Select(p => p.MonoIsotopicMass).ToArray();
            var chargedmasses = GetChargedXLinkMassArray(alphaPeptide, BetaPrecursorMasses,
                rtCharge, bm.MonoisotopicMass);
            var mzTolArray = GetMZToleranceArray(ms1Selector, chargedmasses);

            // this is to vectorize and check upto step peptides against this peptide
            int i = 0;
            // The vector path runs only when there are more partners than lanes, and its bound
            // always leaves a tail for the scalar loop. With 4 lanes, 9 partners split 0–7 vector
            // and 8 scalar; 8 partners split 0–3 vector and 4–7 scalar.
            if (Vector.IsHardwareAccelerated && partners.Count > Vector<double>.Count)
            {
                int step = Vector<double>.Count;
                for (; i < partners.Count - step; i += step)
                {
                    // vectorized bounds
                    var fedge = new Vector<double>(fr) + new Vector<double>(mzTolArray, i);
                    var bedge = new Vector<double>(backwardsTolerance) + new Vector<double>(mzTolArray, i);
                    var rvec = new Vector<double>(rtMass);
                    var a = new Vector<double>(chargedmasses, i);
                    var diffmasses = Vector.Abs(a - rvec);
                    var lessMask = Vector.LessThan(diffmasses, fedge);
                    // Matches when the observed mass is higher than the computed one and within
                    // the wider backward edge.
                    var backMask = Vector.BitwiseAnd(Vector.GreaterThan(rvec, a), Vector.LessThan(diffmasses, bedge));
                    Vector.ConditionalSelect(Vector.BitwiseOr(lessMask, backMask), new Vector<long>(rtCharge), Vector<long>.Zero).CopyTo(zMask, i);
                }
            }

            // rest of the peptides
            double fedge2, bedge2;
            for (; i < partners.Count; i++)
            {
                fedge2 = forwardTolerance + mzTolArray[i];
                bedge2 = backwardsTolerance + mzTolArray[i];
                // base forward Tolerance
                if (Math.Abs(chargedmasses[i] - rtMass) < fedge2 ||
                    (rtMass > chargedmasses[i] && Math.Abs(chargedmasses[i] - rtMass) < bedge2))
                {
                    zMask[i] = rtCharge;
                }
            }

            // Builds cross-links only for flagged partners, at the charge stored in the mask.
            for(int j = 0; j < partners.Count; j++)
            {
                
                if (zMask[j] > 0)
                {
                    var p2 = partners[j];
                    var xl = new CrossLinkPeptide(p1, p2, xlinker, bm, (int)zMask[j], CrossLinkType.CrossLinked);

                    yield return (xl, j);
                }
            }
        }

        /// <summary>
        /// For each beta, the charged mass at XLinkCharge of uncharged alpha plus uncharged beta
        /// plus primary and secondary. Both inputs are first uncharged from peptideCharge. The
        /// vector branch and the scalar loop use the same formula.
        /// </summary>
        public static double[] GetChargedXLinkMassArray(double AlphaPeptide, double[] BetaPeptides, int XLinkCharge, double primary, double secondary = 0.0, int peptideCharge = 1)
        {
            double alpha = PeptideUtility.GetUnchargedMass(AlphaPeptide, peptideCharge);
            double[] r = new double[BetaPeptides.Length];
            if (Vector.IsHardwareAccelerated)
            {
                double[] qeta = PeptideUtility.GetUnchargedMonoIsotopicMass(BetaPeptides, peptideCharge);
                double[] qetac = SumUnchargedPairMasses(alpha, qeta, primary, secondary);
                return PeptideUtility.GetChargedMonoIsotopicMass(qetac, XLinkCharge);
            }
            for (int i = 0; i < BetaPeptides.Length; i++)
            {
                r[i] = PeptideUtility.GetChargedMass(alpha + primary + secondary + PeptideUtility.GetUnchargedMass(BetaPeptides[i], peptideCharge), XLinkCharge);
            }
            return r;
        }

        /// <summary>
        /// Element-wise alpha + primary + secondary + beta[i].
        /// </summary>
        public static double[] SumUnchargedPairMasses(double alpha, double[] beta, double primary, double secondary)
        {
            double[] r = new double[beta.Length];

            // this is to vectorize and check upto step peptides against this peptide
            int i = 0;
            if (Vector.IsHardwareAccelerated)
            {
                int step = Vector<double>.Count;
                var alphaQuat = new Vector<double>(alpha);
                var primaryQuat = new Vector<double>(primary);
                var secondaryQuat = new Vector<double>(secondary);
                // The bound leaves at least one element for the scalar loop; with 4 elements and 4
                // lanes the vector loop does not run at all.
                for (; i < beta.Length - step; i += step)
                {
                    var a = new Vector<double>(beta, i);
                    (alphaQuat + primaryQuat + a + secondaryQuat).CopyTo(r, i);
                }
            }

            for (; i < beta.Length; i++)
            {
                r[i] = alpha + primary + secondary + beta[i];
            }

            return r;
        }

        /// <summary>
        /// Vector chunks get a per-mass tolerance from the option: Th gives twice MassTolerance,
        /// PPM gives mz × 2 × MassTolerance / 1e6 (10 ppm at m/z 1000 gives 0.02), and any other
        /// option gives 0.
        /// </summary>
        public static double[] GetMZToleranceArray(AccurateMassSelector mzSelector, double[] mz)
        {
            int i = 0;
            double[] r = new double[mz.Length];

            if (Vector.IsHardwareAccelerated)
            {
                var q = new Vector<double>(1000000);
                var mtq = new Vector<double>(mzSelector.MassTolerance * 2);
                int step = Vector<double>.Count;
                // iterate in whole vector steps, leaving the remainder for the loop below
                for (; i < mz.Length - step; i += step)
                {
                    switch (mzSelector.MassToleranceOption)
                    {
                        // constant mass tolerance
                        case MassToleranceOption.Th:
                            mtq.CopyTo(r, i);
                            break;
                        // parts per million
                        case MassToleranceOption.PPM:
                            (new Vector<double>(mz, i) * (mtq / q)).CopyTo(r, i);
                            break;
                        default:
                            Vector<double>.Zero.CopyTo(r, i);
                            break;
                    }
                }
            }

            // clean up the final < step extra masses at the end
            for (; i < mz.Length; i++)
            {
                // The remainder, or every mass without hardware acceleration, uses the selector's
                // own one-side tolerance.
                r[i] = mzSelector.GetMZToleranceForMassOneSide(mz[i]);
            }

            return r;
        }
    }
}
