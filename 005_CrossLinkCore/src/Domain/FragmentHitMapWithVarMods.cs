using SelvaTor.Core.Domain;
using SelvaTor.Core.Performance;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Core.Domain {
    /// <summary>
    /// Like FragmentHitMap, but the fragment key also carries the encoded modification sites, so
    /// modified fragments are stored apart from unmodified ones. Unmodified fragments are expected
    /// under a null EncodedMods.
    /// </summary>
    public class FragmentHitMapWithVarMods {
        #region Private Fields

        private ConcurrentDictionary<int, ConcurrentDictionary<(int ResId, IonType Type, string EncodedMods), ConcurrentDictionary<int, List<double>>>> _map;
        private readonly int _numProteins;
        #endregion

        public FragmentHitMapWithVarMods(int numProteins) {
            _numProteins = numProteins;
            _map = new ConcurrentDictionary<int, ConcurrentDictionary<(int ResId, IonType Type, string EncodedMods), ConcurrentDictionary<int, List<double>>>>(GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable, _numProteins);
        }

        public void Add(double retentionTime, int proteinId, int start, int stop,
                        IonType type, string encodedMods) {
            int resId = ObriRia.Core.Domain.IonTypes.IsForwardIon(type) ? start : stop;
            int coveredResId = ObriRia.Core.Domain.IonTypes.IsForwardIon(type) ? stop : start;
            if (!_map.TryGetValue(proteinId, out var fragMap)) {
                // Lost-race handling matches FragmentHitMap.Add: on a failed TryAdd, reuse the
                // instance another thread stored.
                fragMap = new ConcurrentDictionary<(int, IonType, string), ConcurrentDictionary<int, List<double>>>();
                if (!_map.TryAdd(proteinId, fragMap)) {
                    fragMap = _map[proteinId];
                }
            }

            var fragKey = (resId, type, encodedMods);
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
                                                     IonType type, string encodedMods) {
            bool isForward = ObriRia.Core.Domain.IonTypes.IsForwardIon(type);
            int resId = isForward ? peptideStart : peptideStop;
            if (!_map.TryGetValue(proteinId, out var fragMap)) {
                yield break;
            }

            var fragList = new ConcurrentDictionary<(int ResId, string EncodedMods), List<double>>();
            // Unmodified fragments are looked up with a null mod key and stored in fragList under
            // a null mod string.
            if (fragMap.TryGetValue((resId, type, null), out var coveredResidues)) {
                // Adding all of the parent/left-hand fragments - this is needed when calculating a secondary end
                // Adding own reference because if the prefix covers a thing - it's useful information and we should
                // not load it again.
                foreach (var node in coveredResidues) {
                    fragList[(node.Key, null)] = node.Value;
                }
            }

            // Get list of modifications from peptide.
            var decodedMods = ModUtility.DecodeModSites(encodedMods);

            if (isForward) {
                // Mods are ordered from the anchored terminus outward, so taking the first N gives
                // exactly the mods a fragment of growing length would carry.
                decodedMods = decodedMods.OrderBy(item => item.ResidueId).ToList();
            }
            else {
                decodedMods = decodedMods.OrderByDescending(item => item.ResidueId).ToList();
            }

            // Look for decorated fragments.
            for (int modCounts = 1; modCounts <= decodedMods.Count; ++modCounts) {
                // With mods at residues 3, 7 and 10 on a forward ion, the keys tried are {3},
                // {3,7} and {3,7,10}.
                var sampleDecodedMods = decodedMods.Take(modCounts).ToList();
                string sampleEncodedMods = ModUtility.EncodeModSites(sampleDecodedMods);
                if (fragMap.TryGetValue((resId, type, sampleEncodedMods), out var coveredResidues2)) {
                    foreach (var node in coveredResidues2) {
                        fragList[(node.Key, sampleEncodedMods)] = node.Value;
                    }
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

            // Unlike FragmentHitMap, there is no separate branch for parent types here; the
            // full-length fragment is always skipped.
            for (int position = peptideStart; position <= peptideStop; ++position) {
                string encodedMods2 = null;
                // For each end position, rebuild the mod string a fragment ending there would
                // carry, so the lookup matches how it was recorded. With no mods it stays null and
                // only unmodified fragments match.
                if (encodedMods != null) {
                    encodedMods2 = ModUtility.EncodeModSites(decodedMods.Where(item => isForward && item.ResidueId <= position ||
                                                                               !isForward && item.ResidueId >= position).ToList());
                }
                if (position == peptideStart && !isForward || position == peptideStop && isForward) {
                    // Skipping the full-length fragment (parent)
                    continue;
                }

                if (fragList.TryGetValue((position, encodedMods2), out var peptides)) {
                    foreach (var val in peptides) {
                        yield return val;
                    }
                }
            }
        }

        public void Clear() {
            _map.Clear();
            _map = new ConcurrentDictionary<int, ConcurrentDictionary<(int ResId, IonType Type, string EncodedMods), ConcurrentDictionary<int, List<double>>>>(GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable, _numProteins);
        }
    }
}
