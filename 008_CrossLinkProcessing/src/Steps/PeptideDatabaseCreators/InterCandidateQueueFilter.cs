/*
 * Keeps a mass index of every unmodified and fixed-modified peptide from the digest, keyed by
 * uncharged mass and holding the absolute ID of the protein it came from. It uses that index to
 * prune per-spectrum peptide queues down to peptides that could be one half of a cross-link with a
 * peptide from another protein. The constructors fix the linker mass offsets and the precursor
 * mass window of the run's MS2 spectra. AddRange then fills the index and sets MinimumDeltaMass.
 * FilterQueues takes each spectrum's queue out of the input map and keeps only peptides for which
 * a partner mass, equal to precursor minus linker minus peptide, matches an index entry of a
 * different protein.
 */
using Accord.Math;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;
using System.Linq;
using ObriRia.Core.Utility;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using CrossLink.Processing.Steps.CrossLinkedPeptideGenerators;
using CrossLink.Processing.Utility;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    /// <summary>
    /// A class to filter chunked search arrays on precursor peptide 
    /// </summary>
    public class InterCandidateQueueFilter
    {
        /// <summary>
        /// Gets EventAggregator
        /// </summary>
        protected IEventAggregator EventAggregator { get; }

        /// <summary>
        /// Gets ProteinIDOnePlusPepMZIndex
        /// </summary>
        protected HashMassIndex<int> ProteinIDOnePlusPepMZIndex { get; set; }

        /// <summary>
        /// Gets XLinker
        /// </summary>
        protected CrossLinker XLinker { get; }

        /// <summary>
        /// Gets Run
        /// </summary>
        protected IRun Run { get; }

        /// <summary>
        /// Gets CrossLinkGenerator
        /// </summary>
        protected ICrossLinkPeptideGenerator CrossLinkGenerator { get; }

        /// <summary>
        /// Gets NegativeMassOffsets
        /// </summary>
        protected double[] NegativeMassOffsets { get; }

        /// <summary>
        /// Gets NegativeBoundMasses
        /// </summary>
        protected double[] NegativeBoundMasses { get; }

        /// <summary>
        /// Gets NegativeDEMasses
        /// </summary>
        protected double[] NegativeDEMasses { get; }

        /// <summary>
        /// Gets or sets MinimumDeltaMass
        /// </summary>
        protected double MinimumDeltaMass { get; set; }

        /// <summary>
        /// Gets or sets MinUnchargedMass
        /// </summary>
        protected double MinUnchargedMass { get; set; }

        /// <summary>
        /// Gets or sets MaxUnchargedMass
        /// </summary>
        protected double MaxUnchargedMass { get; set; }

        /// <summary>
        /// Gets Npeptides
        /// </summary>
        public int Npeptides { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InterCandidateQueueFilter"/> class.
        /// </summary>
        /// <param name="ea">Event Aggregator</param>
        /// <param name="xlg">Crosslink generator</param>
        /// <param name="run">Run</param>
        /// <param name="xlinker">Crosslinker</param>
        public InterCandidateQueueFilter(IEventAggregator ea, ICrossLinkPeptideGenerator xlg, IRun run, CrossLinker xlinker)
        {
            this.EventAggregator = ea;
            this.CrossLinkGenerator = xlg;
            this.Run = run;
            this.XLinker = xlinker;

            // Each array holds linker masses with their sign flipped, so adding a precursor mass
            // to it later gives precursor minus linker mass.
            if (this.XLinker.BoundMasses.Any())
            {
                NegativeBoundMasses = this.XLinker.BoundMasses.Select(m => m.MonoisotopicMass).ToArray().Multiply(-1);
            }
            else
            {
                NegativeBoundMasses = new double[0];
            }

            if (this.XLinker.DeadEndMasses.Any())
            {
                NegativeDEMasses = this.XLinker.DeadEndMasses.Select(m => m.MonoisotopicMass).ToArray().Multiply(-1);
            }
            else
            {
                NegativeDEMasses = new double[0];
            }

            // The offsets are 0, then the negated bound masses, then the negated dead-end masses;
            // the array stays empty only when the linker has neither kind.
            if (this.XLinker.BoundMasses.Any() || this.XLinker.DeadEndMasses.Any())
            {
                NegativeMassOffsets = (new double[1] { 0 }).Concat(NegativeBoundMasses).Concat(NegativeDEMasses).ToArray();
            }
            else
            {
                NegativeMassOffsets = new double[0];
            }

            // Index entries map a peptide's uncharged mass to an absolute protein ID.
            this.ProteinIDOnePlusPepMZIndex = new HashMassIndex<int>(0.0001);
            var source = run.Source;
            DataExtractionSettings e = new DataExtractionSettings()
            {
                MSLevel = "2",
                PrecursorMassTolerance = double.MaxValue
            };

            // Scans every MS2 spectrum, whatever its precursor, to find the lightest and heaviest
            // uncharged precursor mass in the run.
            var rts = source.GetRetentionTimes(e);
            foreach (var rt in rts)
            {
                var frag = run.Source.GetSpectrumInfo(rt);

                var un = PeptideUtility.GetUnchargedMass(frag.PrecursorMass, frag.PrecursorCharge);

                // A value of 0 means not yet set, so the first spectrum always sets both bounds.
                if (un > MaxUnchargedMass || MaxUnchargedMass == 0)
                {
                    MaxUnchargedMass = un;
                }

                if (un < MinUnchargedMass || MinUnchargedMass == 0)
                {
                    MinUnchargedMass = un;
                }
            }

            // Widens the window by 3 Da on each side; with no spectra both bounds stay 0 and the
            // window becomes -3 to 3.
            MinUnchargedMass = MinUnchargedMass - 3;
            MaxUnchargedMass = MaxUnchargedMass + 3;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InterCandidateQueueFilter"/> class.
        /// </summary>
        /// <param name="ea">Event Aggregator</param>
        /// <param name="xlg">Crosslink generator</param>
        /// <param name="run">Run</param>
        /// <param name="xlinker">Crosslinker</param>
        /// <param name="digest">Digest</param>
        public InterCandidateQueueFilter(
            IEventAggregator ea,
            ICrossLinkPeptideGenerator xlg,
            IRun run,
            CrossLinker xlinker,
            IEnumerable<Peptide> digest) : this(ea, xlg, run, xlinker)
        {
            // Only fixed modifications are applied when indexing, so AddRange returns the count of
            // digest peptides visited, not the count of index entries.
            this.Npeptides = AddRange(digest, run.Experiment.AminoAcidModifications.Where(item => item.Type == AminoAcidModificationRuleType.Fixed));
            // LINQ Min throws on an empty sequence, so this is computed only when there is at least
            // one bound mass. It also needs the index to be non-empty.
            if (this.XLinker.BoundMasses.Any())
            {
                this.MinimumDeltaMass = this.ProteinIDOnePlusPepMZIndex.MinMass() + this.XLinker.BoundMasses.Min(x => x.MonoisotopicMass) - 3.0;
            }
        }

        /// <summary>
        /// Adds peptides from a digest to the filter
        /// </summary>
        /// <param name="digest">Digest</param>
        /// <param name="varmods">Fixed modifications</param>
        /// <returns>THe number of peptides added</returns>
        public int AddRange(IEnumerable<Peptide> digest, IEnumerable<AminoAcidModificationRule> varmods)
        {
            int n = 0;
            // Maps an index bin to the protein IDs already stored in it, so a protein is indexed
            // at most once per mass bin.
            var uniqueMap = new ConcurrentDictionary<int, HashSet<int>>();

            // On a later call, the map is first seeded from the bins already in the index, so
            // peptides added again do not create duplicate entries.
            if (this.ProteinIDOnePlusPepMZIndex.Any())
            {
                Parallel.ForEach(this.ProteinIDOnePlusPepMZIndex.Bins, GlobalPerformanceSettings.Default.PForOptions, bin =>
                {
                    HashSet<int> intSet = uniqueMap.GetOrAdd(ProteinIDOnePlusPepMZIndex.GetBin(bin.lowerMass), new HashSet<int>());
                    foreach (var i in bin.members)
                    {
                        lock (intSet)
                        {
                            intSet.Add(i);
                        }
                    }
                });
            }

            Parallel.ForEach(digest, GlobalPerformanceSettings.Default.PForOptions, p =>
            {
                // The count includes every peptide visited, even one whose variants add nothing
                // new.
                Interlocked.Increment(ref n);
                // Decoys are marked by a negative ID; the sign check keeps a second call from
                // flipping it back, and an ID of 0 stays 0.
                if (p.IsDecoy && p.Id >= 0)
                {
                    p.Id *= -1;
                }

                // Many peptides share one protein object, so the check and the negation of the
                // protein ID run under a lock to avoid flipping it twice.
                lock (p.Protein)
                {
                    if (p.IsDecoy && p.Protein.Id >= 0)
                    {
                        p.Protein.Id *= -1;
                    }
                }

                foreach (Peptide item2 in p.GetPeptideVariantsWithModifications(varmods, false, 2, 1))
                {
                    var bin = uniqueMap.GetOrAdd(ProteinIDOnePlusPepMZIndex.GetBin(item2.UnchargedMass), new HashSet<int>());
                    var contained = false;
                    lock (bin)
                    {
                        // HashSet.Add returns true only when the absolute protein ID was not yet
                        // in this bin, so only first sightings reach the index.
                        contained = bin.Add(Math.Abs(p.Protein.Id));
                    }

                    // The index itself is shared by all parallel iterations, so each insertion
                    // takes a lock on it.
                    if (contained)
                    {
                        lock (ProteinIDOnePlusPepMZIndex)
                        {
                            this.ProteinIDOnePlusPepMZIndex.Add(item2.UnchargedMass, Math.Abs(p.Protein.Id));
                        }
                    }
                }
            });

            // For example, a lightest indexed mass of 500.0 and a lightest bound mass of 138.0
            // give 635.0 after subtracting the 3 Da margin.
            if (this.XLinker.BoundMasses.Any())
            {
                this.MinimumDeltaMass = this.ProteinIDOnePlusPepMZIndex.MinMass() + this.XLinker.BoundMasses.Min(x => x.MonoisotopicMass) - 3.0;
            }

            // Adds to the running total, so repeated AddRange calls accumulate.
            this.Npeptides += n;

            return n;
        }

        /// <summary>
        /// Filters the dictionary of priority queues
        /// </summary>
        /// <param name="siteMaps">Maps of sites</param>
        /// <param name="varmods">Variable modifications</param>
        /// <param name="spectrumQueues">Priority queues of peptides</param>
        /// <returns>Filtered priority queues</returns>
        public ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> FilterQueues(Dictionary<Peptide, int> siteMaps, List<AminoAcidModificationRule> varmods, ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> spectrumQueues)
        {
            // An empty ID set disables the protein restriction in the overload below.
            return FilterQueues(new HashSet<int>(), siteMaps, varmods, spectrumQueues);
        }

        /// <summary>
        /// Filters the dictionary of priority queues
        /// </summary>
        /// <param name="chunkProteinIDs">Protein IDs to filter on</param>
        /// <param name="siteMaps">Maps of sites</param>
        /// <param name="varmods">Variable modifications</param>
        /// <param name="spectrumQueues">Priority queues of peptides</param>
        /// <returns>Filtered priority queues</returns>
        public ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> FilterQueues(HashSet<int> chunkProteinIDs, Dictionary<Peptide, int> siteMaps, List<AminoAcidModificationRule> varmods, ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> spectrumQueues)
        {
            ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> finalMap = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();
            // With no bound masses no cross-link partner can be computed, so every spectrum is
            // dropped and the input map is left untouched.
            if (!this.NegativeBoundMasses.Any())
            {
                return finalMap;
            }

            // Takes at least four entries of the charge-1 isotopic shift table, more when the SIMD
            // vector is wider, so the precursor is also tried at isotope-shifted masses.
            var shifts = CrossLink.Processing.Steps.CrossLinkedPeptideGenerators.RTIterativePairing._isotopicShiftArrayByCharge[1].Take(Math.Max(4, Vector<double>.Count)).ToArray();

            Parallel.ForEach(spectrumQueues.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, k =>
            {
                var s = Run.Source.GetSpectrumInfo(k);
                var mass = PeptideUtility.GetUnchargedMass(s.PrecursorMass, s.PrecursorCharge);
                // Uses twice the one-sided mass tolerance at this precursor mass.
                var tol = 2 * this.CrossLinkGenerator.MSTools.MassSelector.GetMZToleranceForMassOneSide(mass);

                // Sets a floor of 0.02 on the window used for both the range check and the index
                // lookup.
                var minFilterTol = Math.Max(0.02, tol);

                // A fresh queue holding at most TopN peptides replaces the input queue for this
                // spectrum key.
                var hits = new PeptideEValuePriorityQueueWrapper(CrossLinkGenerator.TopN);
                finalMap.GetOrAdd(k, hits);

                // Removing the key consumes the input: when this method finishes, spectrumQueues
                // has lost every key it held at the start.
                spectrumQueues.TryRemove(k, out var pvals);

                var values = pvals.GetPeptides();
                foreach (var pep in values)
                {
                    // Peptides carrying any fixed-modification site are skipped; the unmodified
                    // form is taken instead, and its variants are rebuilt below.
                    if (pep.Item2.ElementalModificationSites.Any(m => m.Item2.Type == AminoAcidModificationRuleType.Fixed))
                    {
                        continue;
                    }

                    var evalue = pep.Item1;
                    var peptide = pep.Item2;

                    if (!siteMaps.ContainsKey(peptide))
                    {
                        continue;
                    }

                    // The chunk check uses the signed protein ID, so decoy proteins must appear in
                    // the set with their negative IDs.
                    if (chunkProteinIDs.Any() && !chunkProteinIDs.Contains(peptide.Protein.Id))
                    {
                        continue;
                    }

                    var variants = peptide.GetPeptideVariantsWithModifications(varmods, false, 2, 1).ToList();
                    bool found = false;
                    foreach (var p in variants)
                    {
                        // Gives the mass left for the partner peptide plus the linker, assuming
                        // this variant is one half of the cross-link.
                        double testDelta = mass - p.UnchargedMass;

                        // If the remainder is below the lightest indexed peptide plus the lightest
                        // bound mass, less the 3 Da margin, no partner can fit.
                        if (testDelta < MinimumDeltaMass)
                        {
                            continue;
                        }

                        // Each candidate partner mass is precursor plus isotope shift, minus a
                        // bound mass, minus the variant mass; for example 3000.0 + 0 − 150.0 −
                        // 1200.0 = 1650.0.
                        var testMasses = shifts.AddSIMD(mass).SelectMany(imz => this.OpenMasses(NegativeBoundMasses, imz).AddSIMD(-p.UnchargedMass));
                        foreach (double om in testMasses)
                        {
                            // Partner masses outside the run's widened precursor window, plus the
                            // tolerance, are skipped without searching the index.
                            if (om < MinUnchargedMass - minFilterTol || om > MaxUnchargedMass + minFilterTol)
                            {
                                continue;
                            }

                            // Only partners from a different protein count, using absolute IDs so
                            // a decoy protein matches its own entries.
                            Func<int, bool> temp1 = currentID => currentID != Math.Abs(peptide.Protein.Id);
                            if (this.ProteinIDOnePlusPepMZIndex.GetRange(om - minFilterTol, om + minFilterTol).Any((temp1)))
                            {
                                hits.Add(peptide, evalue);
                                found = true;
                                // One matching partner is enough; the peptide is added once and
                                // the remaining masses and variants are not tried.
                                break;
                            }
                        }

                        if (found)
                        {
                            break;
                        }
                    }
                }

                // Empties the removed input queue after its peptides have been read.
                pvals.Clear();
            });

            return finalMap;
        }

        /// <summary>
        /// Offsets cross-linked masses
        /// </summary>
        /// <param name="negatedMassShifts">Shift masses by *-1</param>
        /// <param name="specMass">Spectral mass</param>
        /// <returns>Potential cross-linked mass</returns>
        private double[] OpenMasses(double[] negatedMassShifts, double specMass)
        {
            // Gives specMass minus each linker mass, one value per entry in the shift array.
            return negatedMassShifts.AddSIMD(specMass);
        }
    }
}
