/*
 * Records the retention times at which reduction fragments were observed, grouped by protein, then
 * by the fragment's anchoring residue and ion type, then by the residue its other end reaches. Add
 * fills these three levels of concurrent dictionaries, creating each level with a get-or-add step,
 * and appends to the innermost list under a lock. GetHitsForPeptide reads one protein's entries
 * for a peptide's anchoring terminus and yields the times of fragments ending inside that peptide.
 * ExportToFile writes every stored time as a CSV row. The static helpers classify and convert ion
 * types, and IsForward decides which fragment end serves as the key.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Performance;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CrossLink.Core.Domain {
    public class FragmentHitMap {
        #region Private Fields

        /// <summary>
        /// Maps protein id to (anchor residue, ion type) to covered residue to retention times; the
        /// field is not readonly because Clear swaps in a new instance.
        /// </summary>
        private ConcurrentDictionary<int, ConcurrentDictionary<(int ResId, ReductionIonType Type), ConcurrentDictionary<int, List<double>>>> _map;
        private readonly int _numProteins;
        #endregion

        public FragmentHitMap(int numProteins) {
            _numProteins = numProteins;
            // The concurrency level comes from the usable core count and the initial capacity from
            // the protein count; capacity only sizes the table, so more proteins can still be
            // added.
            _map = new ConcurrentDictionary<int, ConcurrentDictionary<(int ResId, ReductionIonType Type), ConcurrentDictionary<int, List<double>>>>(GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable, _numProteins);
        }

        public void Add(double retentionTime, int proteinId, int start, int stop,
                        ReductionIonType type) {
            // Forward types (A, B, C and the parent kinds) anchor at start and cover up to stop,
            // while X, Y and Z swap them; a Y fragment with start 5 and stop 12 is stored under
            // anchor 12 with covered residue 5, and unsupported types throw from IsForward.
            int resId = IsForward(type) ? start : stop;
            int coveredResId = IsForward(type) ? stop : start;
            // If another thread adds the same protein between TryGetValue and TryAdd, TryAdd fails
            // and the stored instance is read back, so every thread appends into one shared
            // dictionary; the two lower levels follow the same pattern.
            if (!_map.TryGetValue(proteinId, out var fragMap)) {
                fragMap = new ConcurrentDictionary<(int, ReductionIonType), ConcurrentDictionary<int, List<double>>>();
                if (!_map.TryAdd(proteinId, fragMap)) {
                    fragMap = _map[proteinId];
                }
            }

            // The key pairs the anchor with the exact type, so A and B fragments sharing an anchor
            // are kept apart, and repeated Add calls with equal arguments append duplicate times.
            var fragKey = (resId, type);
            if (!fragMap.TryGetValue(fragKey, out var coveredResidues)) {
                coveredResidues = new ConcurrentDictionary<int, List<double>>();
                if (!fragMap.TryAdd(fragKey, coveredResidues)) {
                    coveredResidues = fragMap[fragKey];
                }
            }

            if (!coveredResidues.TryGetValue(coveredResId, out var retentionTimes)) {
                retentionTimes = new List<double>();
                if (!coveredResidues.TryAdd(coveredResId, retentionTimes)) {
                    retentionTimes = coveredResidues[coveredResId];
                }
            }

            // Locking the object so that re-run by different threads don't cause issues
            lock (retentionTimes) {
                retentionTimes.Add(retentionTime);
            }
        }

        /// <summary>
        /// Gets the retention time when the fragments are covering the specified peptide. 
        /// </summary>
        /// <param name="proteinId">
        /// The protein id.
        /// </param>
        /// <param name="peptideStart">
        /// The peptide start.
        /// </param>
        /// <param name="peptideStop">
        /// The peptide stop.
        /// </param>
        /// <param name="type">
        /// The reduction ion type.
        /// </param>
        /// <returns>
        /// The <see cref="IList{Double}"/>.
        /// </returns>
        public IEnumerable<double> GetHitsForPeptide(int proteinId, int peptideStart, int peptideStop,
                                                     ReductionIonType type) {
            // This uses the same anchor rule as Add, so only fragments of exactly this type that
            // share the peptide's start (forward) or stop (reverse) are considered; as an
            // iterator, nothing runs until enumeration.
            bool isForward = IsForward(type);
            int resId = isForward ? peptideStart : peptideStop;
            if (!_map.TryGetValue(proteinId, out var fragMap)) {
                yield break;
            }

            // Entries are gathered by covered residue into a local dictionary, so the position
            // walk below can look each position up directly.
            var fragList = new ConcurrentDictionary<int, List<double>>();
            if (fragMap.TryGetValue((resId, type), out var coveredResidues)) {
                // Adding all of the parent/left-hand fragments - this is needed when calculating a secondary end
                // Adding own reference because if the prefix covers a thing - it's useful information and we should
                // not load it again.
                foreach (var node in coveredResidues) {
                    fragList[node.Key] = node.Value;
                }
            }

            if (!fragList.Any()) {
                // Nothing was found for the peptide
                yield break;
            }

            if (fragList.Values.All(list => list.Count == 0)) {
                // This scenario is very unlikely but this is protection from the 
                // scenario when the XL is on the N-terminus of a protein - so there
                // cannot be a single fragment to cover it
                yield break;
            }

            // For fragment ion types, every position from start to stop is tried as the covered
            // end, which yields all sub-fragments that lie inside the peptide.
            if (!IsParentType(type)) {
                // let's look all the covered sites
                for (int position = peptideStart; position <= peptideStop; position++) {
                    // The full-length fragment is the one covering the opposite terminus; for B
                    // ions on peptide 10..15 positions 10 to 14 are yielded and 15 is skipped, and
                    // for Y ions positions 11 to 15 are yielded and 10 is skipped.
                    if (position == peptideStart && !isForward || position == peptideStop && isForward) {
                        // Skipping the full-length fragment (parent)
                        continue;
                    }

                    if (fragList.TryGetValue(position, out var peptides)) {
                        foreach (double val in peptides) {
                            yield return val;
                        }
                    }
                }
            }
            else {
                // Parent kinds yield only the full-length entry, and since IsForward returns true
                // for all three parent kinds this position is always peptideStop.
                var coveredPosition = isForward ? peptideStop : peptideStart;
                if (fragList.TryGetValue(coveredPosition, out var peptides)) {
                    foreach (double val in peptides) {
                        yield return val;
                    }
                }
            }
        }

        public void Clear() {
            // The old map is emptied and then replaced with a fresh one sized as in the
            // constructor.
            _map.Clear();
            _map = new ConcurrentDictionary<int, ConcurrentDictionary<(int ResId, ReductionIonType Type), ConcurrentDictionary<int, List<double>>>>(GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable, _numProteins);
        }

        public void ExportToFile(string path, IEnumerable<Protein> proteins) {
            // ToDictionary throws on duplicate protein ids, and the indexer below throws
            // KeyNotFoundException for any mapped protein id missing from proteins.
            var proteinLookup = proteins.ToDictionary(p => p.Id, p => p);
            // FileMode.Create overwrites an existing file at path.
            using (var fs = new FileStream(path, FileMode.Create)) {
                using (var sw = new StreamWriter(fs)) {
                    sw.WriteLine(string.Join(",", "Protein", "ReductionIonType", "Terminus", "Cleave Site", "Sequence", "RT"));
                    foreach (var kvp in _map) {
                        int proteinId = kvp.Key;
                        var protein = proteinLookup[proteinId];
                        var proteinFrags = kvp.Value;
                        foreach (var frags in proteinFrags) {
                            var (terminusResId, ionType) = frags.Key;
                            var fragCoveredPositions = frags.Value;
                            foreach (var coveredResiduePosition in fragCoveredPositions) {
                                int terminalResId = coveredResiduePosition.Key;
                                var retentionTimes = coveredResiduePosition.Value;
                                // Residue ids are 1-based, so the substring starts at the smaller
                                // id minus one and spans both ends inclusive: anchor 12 with
                                // covered 5 gives Substring(4, 8), residues 5 to 12.
                                string seq = protein.Sequence.Substring(Math.Min(terminusResId - 1, terminalResId - 1),
                                                                        Math.Abs(terminalResId - terminusResId) + 1);
                                foreach (double retTime in retentionTimes) {
                                    // One row is written per stored retention time, rounded to
                                    // three decimals, with the fields joined by commas as they
                                    // are.
                                    sw.WriteLine(string.Join(",", protein.Name, ionType, string.Format("{0}", terminusResId),
                                                             string.Format("{0}", terminalResId),
                                                             seq ?? "",
                                                             string.Format("{0}", Math.Round(retTime, 3))));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the specified fragment type is a 'forward' or 'N-terminal' fragment.
        /// </summary>
        /// <param name="type">
        /// The fragment type.
        /// </param>
        /// <returns>
        /// <c>true</c> if the specified fragment type is a 'forward' or 'N-terminal' fragment.
        /// </returns>
        public static bool IsForward(ReductionIonType type) {
            // The parent kinds count as forward; any type outside these nine throws
            // NotSupportedException.
            if (type == ReductionIonType.A ||
                type == ReductionIonType.B ||
                type == ReductionIonType.C ||
                type == ReductionIonType.Parent ||
                type == ReductionIonType.ParentXLCleavedShort ||
                type == ReductionIonType.ParentXLCleavedLong) {
                return true;
            }
            else if (type == ReductionIonType.X ||
                     type == ReductionIonType.Y ||
                     type == ReductionIonType.Z) {
                return false;
            }
            else {
                throw new NotSupportedException($"Reduction ion type '{type}' is not supported.");
            }
        }

        public static ReductionIonType ConvertIonTypeToReductionIonType(IonType type) {
            // Each base ion and its water-loss and ammonia-loss variants collapse to the same
            // reduction type; IonTypes.Parent maps to Parent, and anything else throws.
            if (type == IonTypes.A || type == IonTypes.AWaterLoss || type == IonTypes.AAmmoniaLoss) {
                return ReductionIonType.A;
            }

            if (type == IonTypes.B || type == IonTypes.BWaterLoss || type == IonTypes.BAmmoniaLoss) {
                return ReductionIonType.B;
            }

            if (type == IonTypes.C || type == IonTypes.CWaterLoss || type == IonTypes.CAmmoniaLoss) {
                return ReductionIonType.C;
            }

            if (type == IonTypes.X || type == IonTypes.XWaterLoss || type == IonTypes.XAmmoniaLoss) {
                return ReductionIonType.X;
            }

            if (type == IonTypes.Y || type == IonTypes.YWaterLoss || type == IonTypes.YAmmoniaLoss) {
                return ReductionIonType.Y;
            }

            if (type == IonTypes.Z || type == IonTypes.ZWaterLoss || type == IonTypes.ZAmmoniaLoss) {
                return ReductionIonType.Z;
            }

            if (type == IonTypes.Parent) {
                return ReductionIonType.Parent;
            }

            throw new NotSupportedException($"Reduction ion type '{type}' is not supported.");
        }

        public static IonType ConvertReductionIonTypeToIonType(ReductionIonType type) {
            // This does not invert the method above: all three parent kinds become
            // IonTypes.Parent, and loss variants are never returned.
            switch (type) {
                case ReductionIonType.Parent:
                case ReductionIonType.ParentXLCleavedShort:
                case ReductionIonType.ParentXLCleavedLong:
                    return IonTypes.Parent;
                case ReductionIonType.A:
                    return IonTypes.A;
                case ReductionIonType.B:
                    return IonTypes.B;
                case ReductionIonType.C:
                    return IonTypes.C;
                case ReductionIonType.X:
                    return IonTypes.X;
                case ReductionIonType.Y:
                    return IonTypes.Y;
                case ReductionIonType.Z:
                    return IonTypes.Z;
                default:
                    throw new NotSupportedException($"Reduction ion type '{type}' is not supported.");
            }
        }

        public static bool IsParentType(ReductionIonType type) {
            // Returns true only for the three parent kinds and false for every other value,
            // including those IsForward rejects.
            switch (type) {
                case ReductionIonType.Parent:
                case ReductionIonType.ParentXLCleavedShort:
                case ReductionIonType.ParentXLCleavedLong:
                    return true;
            }
            return false;
        }
    }
}
