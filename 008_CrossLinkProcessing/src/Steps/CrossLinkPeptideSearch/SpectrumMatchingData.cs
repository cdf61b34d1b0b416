/*
 * Holds mutable per-spectrum state as public fields: a peak index, maps between fragments,
 * features and peaks, decoys, sites, a threshold, an intensity sum and counts of possible
 * fragments. The constructor fills every field, so readers find empty collections and zeros rather
 * than null.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using System.Collections.Generic;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public class SpectrumMatchingData
    {
        public double InitialThreshold;
        public double MaxIntensitySum;

        public HashMassIndex<MSPeak> PeakIndex;
        public Dictionary<CrossLinkFragment, List<MSPeak>> ObservedProfiles;
        public Dictionary<CrossLinkFragment, FragmentFeature> FragmentFeatures;
        /// <summary>
        /// Maps in the opposite direction to ObservedProfiles, from a peak to the list of fragments
        /// recorded against it.
        /// </summary>
        public Dictionary<MSPeak, List<CrossLinkFragment>> MIPClaims;
        public List<DecoyFeature> Decoys;
        public List<CrossLinkSite> Sites;

        public int NumPossibleFragments;
        public int NumPossibleFragmentsAlpha;
        public int NumPossibleFragmentsBeta;

        /// <summary>
        /// Counts and sums start at zero and collections start empty, so code that increments or
        /// appends can use them directly.
        /// </summary>
        public SpectrumMatchingData()
        {
            PeakIndex = new HashMassIndex<MSPeak>(1E-4);
            ObservedProfiles = new Dictionary<CrossLinkFragment, List<MSPeak>>();
            FragmentFeatures = new Dictionary<CrossLinkFragment, FragmentFeature>();
            MIPClaims = new Dictionary<MSPeak, List<CrossLinkFragment>>();
            Decoys = new List<DecoyFeature>();
            Sites = new List<CrossLinkSite>();

            InitialThreshold = 0.0;
            MaxIntensitySum = 0.0;

            NumPossibleFragments = 0;
            NumPossibleFragmentsAlpha = 0;
            NumPossibleFragmentsBeta = 0;
        }
    }
}
