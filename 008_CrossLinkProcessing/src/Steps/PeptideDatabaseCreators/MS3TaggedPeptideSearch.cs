/*
 * Turns singly charged peptides into cleaved cross-link candidates, one per cleaved tag and
 * charge, and indexes each under its monoisotopic mass and neighbouring isotope positions in a
 * separate mass index per charge. MapCandidatesToRTs builds that index first. It then visits every
 * MS3 retention time in parallel, reads the scan's precursor mass and charge, and looks up
 * candidates within the MS2 tolerance window. Both loops report progress through the
 * BackgroundWorker and stop early when cancellation is pending.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    public class MS3TaggedPeptideSearch : DirectProteinFragmentSearch
    {
        /// <summary>
        /// Highest charge indexed: charges 1 through this value each get their own index, and all
        /// of them are searched when the reported charge is not used.
        /// </summary>
        private int _maxCleavedLinkCharge = 5;
        /// <summary>
        /// When true, only the index for the scan's reported precursor charge is searched; when
        /// false, every charge from 1 to _maxCleavedLinkCharge is searched.
        /// </summary>
        private bool _useReportedCharge = true;

        public MS3TaggedPeptideSearch(IServiceLocator serviceLocator) : base(serviceLocator)
        {
            Name = "[BETA] MS3 Tagged Peptide Search";
        }

        public MS3TaggedPeptideSearch(Legacy.LinearPeptideFragmentSearch dbr) : base (dbr)
        {
            Name = "[BETA] MS3 Tagged Peptide Search";
        }

        public override string Name { get; set; }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var step = new PersistedProcessingStep(this, false);
            return step;
        }

        public ConcurrentDictionary<CrossLinkPeptide, List<double>> MapCandidatesToRTs(BackgroundWorker bw, Sample sample, CrossLinker xlinker, 
            List<Peptide> singlyChargedPeptides, ElutionTimeSelector ets, MSDataTools ms2Tools, MSDataTools ms3Tools)
        {
            // Retention times of MS3 scans only, taken with the largest possible precursor
            // tolerance.
            var rts = sample.GetRetentionTimes(new DataExtractionSettings() { MSLevel = "3", PrecursorMassTolerance = double.MaxValue });
            var index = CleavedCrossLinkChargeMZIndex(bw, xlinker, singlyChargedPeptides);

            var fin = rts.Count;
            var prog = 0;

            var psmMap = new ConcurrentDictionary<CrossLinkPeptide, List<double>>();

            Parallel.ForEach(rts, GlobalPerformanceSettings.Default.PForOptions, (rt, state) =>
            {
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }
                // Percentage of scans started; for example, the 50th of 200 scans reports 25.
                bw.ReportProgress((int)(100.0 * ++prog / fin), $"Identifying Candidates ({prog}/{fin})");
                var scan = sample.GetSpectrumInfo(rt, 0d);
                // The tolerance is one-sided, so the searched window is twice err wide and centred
                // on the precursor mass.
                var err = ms2Tools.MassSelector.GetMZToleranceForMassOneSide(scan.PrecursorMass);
                var query = new List<CrossLinkPeptide>();
                if (_useReportedCharge)
                {
                    // No candidates are found if no index exists for the reported charge, e.g. a
                    // charge above _maxCleavedLinkCharge.
                    HashMassIndex<CrossLinkPeptide> chargeIndex;
                    if (index.TryGetValue(scan.PrecursorCharge, out chargeIndex))
                        query.AddRange(chargeIndex.GetRange(scan.PrecursorMass - err, scan.PrecursorMass + err));
                }
                else 
                {
                    // Relies on the index holding every charge from 1 to _maxCleavedLinkCharge,
                    // which is only true once at least one peptide was indexed before
                    // cancellation.
                    for (int i = 1; i <= _maxCleavedLinkCharge; i++)
                    {
                        query.AddRange(index[i].GetRange(scan.PrecursorMass - err, scan.PrecursorMass + err));
                    }
                }
            });
            return psmMap;
        }

        public ConcurrentDictionary<int, HashMassIndex<CrossLinkPeptide>> CleavedCrossLinkChargeMZIndex(BackgroundWorker bw, CrossLinker xlinker, List<Peptide> singlyChargedPeptides)
        {
            var fin = singlyChargedPeptides.Count;
            var prog = 0;

            var taggedPeptideIndex = new ConcurrentDictionary<int, HashMassIndex<CrossLinkPeptide>>();

            Parallel.ForEach(singlyChargedPeptides, GlobalPerformanceSettings.Default.PForOptions, (p, state) =>
            {
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }
                bw.ReportProgress((int)(100.0 * ++prog / fin), $"Indexing Precursor Masses ({prog}/{fin})");
                for (int z = 1; z <= _maxCleavedLinkCharge; z++)
                {
                    // Each call builds a new HashMassIndex argument, but only one instance per
                    // charge is stored, and all threads share it.
                    var index = taggedPeptideIndex.GetOrAdd(z, new HashMassIndex<CrossLinkPeptide>(0.0001));
                    // Isotope spacing in m/z at charge z; with a spacing of s, z = 2 gives s/2.
                    var delta = IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z;
                    foreach (var tagMass in xlinker.GetAllCleavedTagsMassModifications())
                    {
                        var peptide = new CrossLinkPeptide(p, null, xlinker, tagMass, z, CrossLinkType.CleavedCrossLink);
                        // Four keys per candidate: one isotope step below the monoisotopic mass,
                        // the mass itself, and one and two steps above it.
                        for (int i = -1; i < 3; i++)
                        {
                            var key = i * delta + peptide.MonoIsotopicMass;
                            // The per-charge index is shared across parallel iterations, so each
                            // Add is serialized on it.
                            lock (index)
                                index.Add(key, peptide);
                        }
                    }
                }
            });
            return taggedPeptideIndex;
        }
    }
}
