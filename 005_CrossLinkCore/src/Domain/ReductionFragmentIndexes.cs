/*
 * Builds a mass index of charged fragment masses keyed to peptide ids, alongside a running count
 * of the masses added for each peptide. AddFragmentsToIndex expands fragments over the requested
 * charge states first, then updates the count and the index under two separate locks that are
 * never held together.
 */
using System.Collections.Generic;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using ObriRia.Core.Utility;
using System.Linq;
using ObriRia.Core.Domain;

namespace CrossLink.Core.Domain
{
    public class ReductionFragmentIndexes {
        private readonly object _FragIndexLock;
        private readonly object _CountIndexLock;

        public ReductionFragmentIndexes() {
            _FragIndexLock = new object();
            _CountIndexLock = new object();
            FragIndex = new HashMassIndex<int>(0.0001);
            FragCountIndex = new Dictionary<int, int>();
        }

        /// <summary>
        /// Chaining to this() creates the locks and default collections, which are then replaced by
        /// the supplied ones; the locks only guard access made through this class.
        /// </summary>
        public ReductionFragmentIndexes(IMassIndex<int> fragIndex, IDictionary<int, int> fragCountIndex) : this() {
            FragIndex = fragIndex;
            FragCountIndex = fragCountIndex;
        }

        public IMassIndex<int> FragIndex { get; }
        public IDictionary<int, int> FragCountIndex { get; }

        public void AddFragmentsToIndex(int peptideID, IList<(int Key, double Value)> frags, IEnumerable<int> zStates)
        {
            List<double> precursorFrags = new List<double>();
            foreach (int charge in zStates)
            {
                // Include charged-fragments only when their charge magnitude is at least
                // the current charge state
                foreach (var frag in frags)
                {
                    // The fragment key's magnitude caps its charge: with zStates {1, 2}, a key-1
                    // fragment adds one mass and a key-2 fragment adds two, at charges 1 and 2.
                    if (System.Math.Abs(frag.Key) >= charge)
                    {
                        // Masses are given at charge 1, so they are used as they are for charge 1
                        // and converted for every higher charge.
                        double chargedMass = (charge == 1)
                                                 ? frag.Value
                                                 : PeptideUtility.GetChargedMassFromDifferentCharge(frag.Value, 1, charge);

                        precursorFrags.Add(chargedMass);
                    }
                }
            }

            lock (_CountIndexLock) {
                if (FragCountIndex.ContainsKey(peptideID)) {
                    // Counts accumulate across calls for the same peptide rather than being
                    // replaced.
                    FragCountIndex[peptideID] = FragCountIndex[peptideID] + precursorFrags.Count;
                }
                else {
                    FragCountIndex.Add(peptideID, precursorFrags.Count);
                }

            }

            lock (_FragIndexLock) {
                foreach (double f in precursorFrags) {
                    FragIndex.Add(f, peptideID);
                }
            }
        }
    }
}
