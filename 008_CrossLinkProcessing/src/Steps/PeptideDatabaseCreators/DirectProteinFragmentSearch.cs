/*
 * Runs the linear-peptide reduction stage of a crosslink search: proteins are ordered, optionally
 * paired with decoys and split into chunks, and for each chunk the best-scoring peptides per MS2
 * retention time are kept in bounded priority queues. CreatePeptideDatabase drives the flow. It
 * resets the per-run caches, registers the peptides of all chunks with a squash map and an
 * inter-candidate filter, and runs ReduceDatabase chunk by chunk. It then expands the queues with
 * variable-modification variants and flattens them into a map from peptide ID to (RT, E-value)
 * pairs. Each chunk also writes intra-link candidates as JSON files into a session directory,
 * which RetrieveCachedMatches later reads back, interns, deletes and returns. The peak, Y1 and
 * E-value caches exist only between ResetCaches and ReleaseCaches, and ProcessSpectrum and
 * BuildFragmentIndex rely on them.
 */
using CrossLink.Core;
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using CrossLink.Processing.Algorithms;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch;
using CrossLink.Processing.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Store.DataStructures;
using Microsoft.Practices.ServiceLocation;
using Newtonsoft.Json;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    /// <summary>
    /// Direct protein fragment search processes the protein database in chunks, building a fragment index
    /// for each chunk and matching the MS2 spectra against it.
    /// </summary>
    [Export]
    [Export(typeof(IPeptideDatabaseCreator))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class DirectProteinFragmentSearch : Legacy.LinearPeptideFragmentSearch
    {
        protected int _proteinChunkSize = 50;
        protected bool _skipY1Fragments = true;
        protected bool _includeComplementFragments = true;
        protected bool _includeNeutralLossFragments = false;
        protected bool _validateFreeFragments = true;
        protected bool _includeXLSpecificProductIons = false;
        protected bool _strictChargeCheck = false;
        protected MPFOption _majorPeakFilteringOption = MPFOption.DisabledGlobally;
        protected bool _denoiseSpectra = false;
        /// <summary>
        /// Looked up in the shared context cache on every access, so it sees whatever
        /// CreatePeptideDatabase last stored under "PeakCountMap"; it is null before that or if the
        /// entry is not an IMassCountIndex.
        /// </summary>
        protected IMassCountIndex _peakCountMap => Context.Cache["PeakCountMap"] as IMassCountIndex;
        /// <summary>
        /// Keyed by retention time; holds the spectrum info and evaluated peaks so each spectrum is
        /// loaded and filtered once per run. An empty peak list marks a spectrum with no usable
        /// peaks.
        /// </summary>
        protected IDictionary<double, (IMassSpectrum, ICollection<PeakData>)> _peakCache;
        /// <summary>
        /// Per retention time, the first residues of Y1 fragments whose bins were touched by a
        /// charge-valid peak; filled only while SkipY1Fragments is false, or with an empty set for
        /// spectra without peaks.
        /// </summary>
        protected IDictionary<double, HashSet<char>> _y1RtCache;
        /// <summary>
        /// Y1 fragment masses paired with their first residue, created with a 0.0001 bin width by
        /// ResetCaches and filled by BuildFragmentIndex.
        /// </summary>
        protected HashMassWithUniqueValuesIndex<char> _y1Index;
        /// <summary>
        /// E-value cache keyed by (major peak filtering, hit count, fragment mass bin, peak count
        /// bin); PassesEThreshold reads it with the first element always false.
        /// </summary>
        protected ConcurrentDictionary<(bool majorPeakFiltering, int numHitsBin, int fragMassBin, int numPeaksBin), double> _evalCache;

        /// <summary>
        /// Orders (peptide, score) pairs by peptide Id only, so two entries for the same peptide
        /// compare equal whatever their scores.
        /// </summary>
        protected IComparer<(Peptide, double)> PSMPeptideIDComparer = Comparer<(Peptide, double)>.Create((a,b) => a.Item1.Id.CompareTo(b.Item1.Id));

        /// <summary>
        /// Set by CreatePeptideDatabase to results folder / session GUID / run file name;
        /// ReduceDatabase writes one JSON file per chunk into it, and RetrieveCachedMatches
        /// consumes the files and sets it back to null.
        /// </summary>
        private string _cachedRunResultsPath;
        /// <summary>
        /// Source of IDs for variable-modification variants; incremented with Interlocked because
        /// ExpandQueuesWithVarmods assigns IDs from parallel tasks. ResetCaches sets it to 0 and
        /// ReduceDatabase sets it to 1, so the first variant of a reduction gets ID 2.
        /// </summary>
        private int nextPeptideID;

        /// <summary>
        /// Used by MEF composition; the NonShared creation policy gives every import its own
        /// instance, so the per-run caches held in fields are not shared between imports.
        /// </summary>
        [ImportingConstructor]
        public DirectProteinFragmentSearch(IServiceLocator serviceLocator) : base(serviceLocator)
        {
            Name = "Linear Peptide Search";
            MSSearchLevel = "2";
        }
        
        /// <summary>
        /// Copy constructor, uses conversion from base type.
        /// </summary>
        public DirectProteinFragmentSearch(Legacy.LinearPeptideFragmentSearch dbr) : base(dbr) 
        { 
            Name = "Linear Peptide Search";
            // MSSearchLevel is copied only when the source is itself a
            // DirectProteinFragmentSearch; from a plain base instance it stays null.
            if (dbr is DirectProteinFragmentSearch other)
            {
                MSSearchLevel = other.MSSearchLevel;
            }
        }

        /// <summary>
        /// Markdown help shown for this step's settings; it is plain text and has no effect on
        /// processing.
        /// </summary>
        public override string TooltipMarkdown => @"
*Settings for the initial linear peptide search prior to crosslink pairing.*

---

### **Fragment Charge States:** ###
The charge states for free fragments to be searched for each linear peptide during reduction (before forming cross-links).

### **Digestion:** ###
The enzyme used for digestion.

### **Minimum Peptide Length:** ###
The minimum length in amino-acids of each linear peptide.

### **Maximum Peptide Length:** ###
The maximum length in amino-acids of each linear peptide.

### **%[Advanced] E-Threshold (% Library Size):** ###
The percent E-value threshold (E-beta - linear score during reduction) for the weaker (i.e. less identifiable) crosslinking partner at each RT. A value of 100 means any peptide at a given RT (whose # matched fragments > threshold) can be paired with. We recommend leaving this value high and only reduce it if you face performance problems to only narrow in on the best candidates. Also, there are diminishing returns from lowering E-beta: as Eb decreases, the amount of computational improvement decreases non-linearly, while sensitivity increases non linearly. E.g. Eb100->Eb99 and Eb99->Eb1 will produce similar computational improvement, but Eb99->Eb50 will greatly reduce sensitivity relative to Eb100->Eb1. 

### **[Advanced] Minimum Fragment Count:** ###
The minimum number of linear, tagged or complement fragments to consider a peptide a valid crosslink partner at any given RT.

### **[Advanced] Number of Proteins per Chunk:** ###
The number of proteins that are processed together as a batch during reduction. The larger the chunk, the more memory is used. If you face high memory usage issues, we recommend lowering the value.

### **[Advanced] Include Complement Fragments:** ###
Whether to check for complement fragments in the linear peptide search. This option allows poorly fragmenting crosslinked peptides to be boosted via an open-modification-style search. This is useful for cases where a peptide doesn't generate enough linear fragments on its own and must rely on crosslinked fragments for initial identification prior to pairing.

### **[Advanced] Include Neutral Loss Fragments:** ###
Whether to check for neutral loss during the linear search (-H2O, -NH3).

### **[Advanced] Skip Y1 Ions:** ###
Whether to ignore Y1 ions during the linear search. This is useful for very specific digestions such as Trypsin where the terminus is shared by most peptides and will exist in almost every MS2 spectrum, providing very little identification value (but lots of computational overhead).

### **[Advanced] De-isotoped MS2:** ###
Enable this if the MS2 data is de-isotoped. This mode will not validate charges, as everything will be assumed to be collapsed to a single peak (1+).

### **[Advanced] Include Decoys:** ###
Whether to automatically generate decoys. Decoys are required to calculate False Discovery Rate and assign Q-values. Results without decoys are unreliable, and will have not have error estimates. The only reason to turn off this setting is when decoys are present in the protein database (where protein name should contain DECOY_ prefix). Removing decoys is NOT a computational shortcut for large datasets, as most decoys are not matched, and thus do not effect search time in a meaningful way. Conversely, false matching will likely occur at higher rates (as the E-values will shift as a result of the smaller database size), leading to equal or worse computational performance (ignoring the fact a completely uninterpretable result without estimated error is effectively useless).

### **[Advanced] Squash Ambiguous Peptides:** ###
Ambiguous peptides are treated as the same sequence and only searched once for all occurrences of this sequence in the library. Results which share these ambiguous sequences are grouped together as alternative sequences during export. Disabling this can make the search slower, and may reduce the accuracy of aggregation (if there are high-scoring ambiguous peptides).

### **[Advanced] Feature Driven Denoising:** ###
[BETA] Attempts to denoise MS2 by only keeping clear and distinct isotopic profiles and eliminating noise and single peaks at high-mass.
";

        /// <summary>
        /// Hidden and not marked as a persistent parameter; the importing constructor sets it to
        /// "2".
        /// </summary>
        [Browsable(false)]
        public string MSSearchLevel { get; set; }

        /// <summary>
        /// Persisted advanced setting; CreatePeptideDatabase raises an odd value by one before
        /// chunking, so the value read back after a run can differ from the one set.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [Category("Complexity Constraints")]
        [DisplayName("Number of proteins per chunk")]
        [PersistentParameter]
        public virtual int ProteinChunkSize
        {
            get => _proteinChunkSize;
            set
            {
                _proteinChunkSize = value;
                NotifyPropertyChanged<int>(() => ProteinChunkSize);
            }
        }

        /// <summary>
        /// When true, BuildFragmentIndex indexes only fragments numbered above 1, and
        /// ProcessSpectrum does not build the per-RT Y1 residue sets.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [Category("Fragment Search Space")]
        [DisplayName("Skip Y1 ions")]
        [PersistentParameter]
        public virtual bool SkipY1Fragments
        {
            get => _skipY1Fragments;
            set
            {
                _skipY1Fragments = value;
                NotifyPropertyChanged<bool>(() => SkipY1Fragments);
            }
        }

        /// <summary>
        /// Read only for non-cleavable crosslinkers; cleavable crosslinkers always use tagged
        /// matching in ProcessSpectrum.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [Category("Fragment Search Space")]
        [DisplayName("Include complement fragments")]
        [PersistentParameter]
        public virtual bool IncludeComplementFragments
        {
            get => _includeComplementFragments;
            set
            {
                _includeComplementFragments = value;
                NotifyPropertyChanged<bool>(() => IncludeComplementFragments);
            }
        }

        /// <summary>
        /// Passed twice to fragment generation in BuildFragmentIndex. Unlike most neighbouring
        /// settings it is not virtual.
        /// </summary>
        [Category("Fragment Search Space")]
        [DisplayName("Include neutral loss fragments")]
        [PersistentParameter]
        [AdvancedProcessingParameter, Browsable(false)]
        public bool IncludeNeutralLossFragments
        {
            get => _includeNeutralLossFragments;
            set
            {
                _includeNeutralLossFragments = value;
                NotifyPropertyChanged<bool>(() => IncludeNeutralLossFragments);
            }
        }

        /// <summary>
        /// When true, ProcessSpectrum replaces the relative-intensity cutoff with the
        /// feature-driven filter.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Spectrum Pre-Processing")]
        [DisplayName("Feature Driven Denoising")]
        public bool DenoiseSpectra
        {
            get => _denoiseSpectra;
            set
            {
                _denoiseSpectra = value;
                NotifyPropertyChanged<bool>(() => DenoiseSpectra);
            }
        }

        /// <summary>
        /// When true, free-fragment matching in ProcessSpectrum skips charges that
        /// PeakDataUtility.IsChargeValid rejects; tagged and complement matching check charge
        /// validity whatever this is set to.
        /// </summary>
        [Browsable(false)]
        [PersistentParameter]
        public virtual bool ValidateFreeFragments
        {
            get => _validateFreeFragments;
            set
            {
                _validateFreeFragments = value;
                NotifyPropertyChanged<bool>(() => ValidateFreeFragments);
            }
        }

        /// <summary>
        /// Not persisted; passed straight to PeakDataUtility.EvaluatePeak for every retained peak.
        /// </summary>
        [Browsable(false)]
        public virtual bool StrictChargeCheck
        {
            get => _strictChargeCheck;
            set
            {
                _strictChargeCheck = value;
                NotifyPropertyChanged<bool>(() => StrictChargeCheck);
            }
        }

        /// <summary>
        /// Rebuilt for each CreatePeptideDatabase call; after RemoveNonAmbiguous it keeps only the
        /// ambiguous entries.
        /// </summary>
        protected ConcurrentIsoformSquashMap IsoformIsoformSquashMap { get; set; }

        /// <summary>
        /// Attempts to create matches from cached results.
        /// </summary>
        public List<RunResult> RetrieveCachedMatches(ParallelOptions po, List<RunResult> existing, Run run, Experiment exp)
        {
            // With no cache directory, either because CreatePeptideDatabase has not run or because
            // the path was already consumed and set to null, nothing is read; Directory.Exists
            // returns false for a null path.
            if (!Directory.Exists(this._cachedRunResultsPath))
            {
                return new List<RunResult>();
            }
            // Seeded with the experiment's own proteins so that cached peptides are re-pointed at
            // those objects; ToDictionary throws if two proteins share an Id.
            var proteinMap = new ConcurrentDictionary<int, Protein>(exp.Proteins.ToDictionary(p => p.Id, p => p));
            // Interning maps: the first object registered for a key wins, and later objects with
            // that key are matched against it.
            var peptideMap = new ConcurrentDictionary<int, Peptide>();
            var xlMap = new ConcurrentDictionary<string, CrossLinkPeptide>();
            
            var rrs = new List<RunResult>();
            if (existing.Any())
            {
                // Existing results are interned and given IDs first, so their crosslinks become
                // the registered instances that cached results are compared with.
                Processing.Steps.CrossLinkPeptideSearch.DefaultProcessor.InternXLsAndAssignIDs(existing, null);
                Parallel.ForEach(existing, GlobalPerformanceSettings.Default.PForOptions, rr =>
                {
                    // GetOrAdd returns the already registered crosslink when the charged key
                    // repeats. The duplicate object is kept in its run result, but its mass
                    // modifications are re-bound by name to the experiment's crosslinker;
                    // FirstOrDefault leaves null when no name matches.
                    if (xlMap.GetOrAdd(rr.LinkedPeptide.ChargedPeptideKey(true), rr.LinkedPeptide) != rr.LinkedPeptide)
                    {
                        if (rr.LinkedPeptide.MassModification != null)
                        {
                            rr.LinkedPeptide.MassModification = (rr.LinkedPeptide.Type == CrossLinkType.DeadEnd) ? exp.CrossLinker.DeadEndMasses.FirstOrDefault(m => m.Name == rr.LinkedPeptide.MassModification.Name) : exp.CrossLinker.BoundMasses.FirstOrDefault(m => m.Name == rr.LinkedPeptide.MassModification.Name);
                        }

                        if (rr.LinkedPeptide.SecondaryMassModification != null)
                        {
                            rr.LinkedPeptide.SecondaryMassModification = exp.CrossLinker.DeadEndMasses.FirstOrDefault(m => m.Name == rr.LinkedPeptide.SecondaryMassModification.Name);
                        }

                        // A peptide object that differs from the one registered under its Id has
                        // its protein re-pointed to the registered protein, or registers its own
                        // protein if that Id is new.
                        if (peptideMap.GetOrAdd(rr.LinkedPeptide.AlphaPeptide.Id, rr.LinkedPeptide.AlphaPeptide) != rr.LinkedPeptide.AlphaPeptide)
                        {
                            var prot = proteinMap.GetOrAdd(rr.LinkedPeptide.AlphaPeptide.Protein.Id, rr.LinkedPeptide.AlphaPeptide.Protein);
                            rr.LinkedPeptide.AlphaPeptide.Protein = prot;
                        }

                        // BetaPeptide is null for single-peptide crosslink types, so only the
                        // alpha side is relinked then.
                        if (rr.LinkedPeptide.BetaPeptide != null && peptideMap.GetOrAdd(rr.LinkedPeptide.BetaPeptide.Id, rr.LinkedPeptide.BetaPeptide) != rr.LinkedPeptide.BetaPeptide)
                        {
                            var prot = proteinMap.GetOrAdd(rr.LinkedPeptide.BetaPeptide.Protein.Id, rr.LinkedPeptide.BetaPeptide.Protein);
                            rr.LinkedPeptide.BetaPeptide.Protein = prot;
                        }
                    }
                });
            }
            
            // Files are read in parallel with the caller's options; only names ending in .json are
            // taken.
            Parallel.ForEach(Directory.EnumerateFiles(_cachedRunResultsPath).Where(f => f.EndsWith(".json")).ToList(), po, file =>
            {
                if (string.IsNullOrEmpty(file) || string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                {
                    return;
                }
                List<RunResultLite> lites = null;
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (StreamReader reader = new StreamReader(fs))
                using (JsonTextReader json = new JsonTextReader(reader))
                {
                    // Uses the same null-ignoring settings that ReduceDatabase used to write the
                    // file.
                    lites = JsonSerializer.CreateDefault(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).Deserialize<List<RunResultLite>>(json);
                }
                // A file that holds no results is deleted and contributes nothing.
                if (lites == null || lites.Any() == false)
                {
                    File.Delete(file);
                    return;
                }
                // Each lightweight record is rebuilt as a full RunResult bound to this run, then
                // goes through the same interning as the existing results.
                foreach (RunResult rr in lites.Select(rl => new RunResult(rl, run)).ToList())
                {
                    if (xlMap.GetOrAdd(rr.LinkedPeptide.ChargedPeptideKey(true), rr.LinkedPeptide) != rr.LinkedPeptide)
                    {
                        if (rr.LinkedPeptide.MassModification != null)
                        {
                            rr.LinkedPeptide.MassModification = (rr.LinkedPeptide.Type == CrossLinkType.DeadEnd) ? exp.CrossLinker.DeadEndMasses.FirstOrDefault(m => m.Name == rr.LinkedPeptide.MassModification.Name) : exp.CrossLinker.BoundMasses.FirstOrDefault(m => m.Name == rr.LinkedPeptide.MassModification.Name);
                        }

                        if (rr.LinkedPeptide.SecondaryMassModification != null)
                        {
                            rr.LinkedPeptide.SecondaryMassModification = exp.CrossLinker.DeadEndMasses.FirstOrDefault(m => m.Name == rr.LinkedPeptide.SecondaryMassModification.Name);
                        }

                        if (peptideMap.GetOrAdd(rr.LinkedPeptide.AlphaPeptide.Id, rr.LinkedPeptide.AlphaPeptide) != rr.LinkedPeptide.AlphaPeptide)
                        {
                            var prot = proteinMap.GetOrAdd(rr.LinkedPeptide.AlphaPeptide.Protein.Id, rr.LinkedPeptide.AlphaPeptide.Protein);
                            rr.LinkedPeptide.AlphaPeptide.Protein = prot;
                        }

                        if (rr.LinkedPeptide.BetaPeptide != null && peptideMap.GetOrAdd(rr.LinkedPeptide.BetaPeptide.Id, rr.LinkedPeptide.BetaPeptide) != rr.LinkedPeptide.BetaPeptide)
                        {
                            var prot = proteinMap.GetOrAdd(rr.LinkedPeptide.BetaPeptide.Protein.Id, rr.LinkedPeptide.BetaPeptide.Protein);
                            rr.LinkedPeptide.BetaPeptide.Protein = prot;
                        }
                    }
                    // rrs is a plain List shared by all file tasks, so additions are serialized.
                    lock (rrs)
                    {
                        rrs.Add(rr);
                    }
                }
                // Deleting each file after reading means a repeated call cannot return the same
                // results twice.
                File.Delete(file);
            });

            // Removes the whole session GUID folder, the parent of the run folder, while IDs are
            // assigned in parallel. Any failure in the delete is ignored.
            Parallel.Invoke(() =>
            {
                /* Delete the obsolete cache directory */
                try { Directory.Delete(Path.GetDirectoryName(_cachedRunResultsPath), true); } catch (Exception) { }
            }, () =>
            {
                Processing.Steps.CrossLinkPeptideSearch.DefaultProcessor.InternXLsAndAssignIDs(rrs, null);
            });
            // Clearing the path makes later calls return an empty list at the first check.
            this._cachedRunResultsPath = null;
            _serviceLocator.GetInstance<Microsoft.Practices.Prism.PubSubEvents.IEventAggregator>().GetEvent<SelvaTor.Core.Events.OutputEvent>().Publish($"Retrieved {rrs.Count} run results from cache.");
            return rrs;
        }

        protected virtual List<Protein> GetProteinList(Experiment xp)
        {
            // A copy is sorted so the experiment's own protein collection keeps its order.
            var proteins = xp.Proteins.ToList();
            // Throws when no registered digestion matches DigestionName, so the step cannot run
            // with an unknown enzyme.
            var digestion = _serviceLocator.GetAllInstances<ObriRia.Core.Domain.Digestion>().FirstOrDefault(item => item.Name == DigestionName);
            if (digestion == null)
            {
                throw new ArgumentException($"Service locator cannot find digestion instance with name '{DigestionName}'.");
            }
            // Distinct residues that carry any variable modification.
            var modSites = xp.AminoAcidModifications
                .Where(m => m.Type == AminoAcidModificationRuleType.Variable)
                .SelectMany(m => m.Sites)
                .Distinct()
                .ToList();
            // Sorts descending by (distinct cleavage residues present) × (distinct variable-mod
            // residues present); Intersect counts each residue type once. Example: sequence MKRSTK
            // with cleave sites K,R and mod sites S,T scores 2 × 2 = 4. A protein lacking either
            // kind scores 0 and goes last.
            proteins.Sort(Comparer<Protein>.Create((a, b) =>
            {
                var scoreA = a.Sequence.Intersect(digestion.CleaveSites).Count() * a.Sequence.Intersect(modSites).Count();
                var scoreB = b.Sequence.Intersect(digestion.CleaveSites).Count() * b.Sequence.Intersect(modSites).Count();
                return scoreB.CompareTo(scoreA);
            }));
            // Decoys are keyed by their name with the prefix removed, so each can be found from
            // its target's name; ToDictionary throws on duplicate names.
            if (CreateDecoys == true)
            {
                var decoys = ProteinUtility.CreateDecoys(
                    proteins,
                    Constants.DecoyPrefix,
                    digestion).ToDictionary(p => p.Name.Replace(Constants.DecoyPrefix, ""), p => p);
                proteins = proteins.SelectMany(p =>
                {
                    if (decoys.ContainsKey(p.Name) == false)
                    {
                        return new Protein[] { p };
                    }
                    // Each decoy is placed directly after its target and given the negated target
                    // Id, e.g. target 12 gets decoy -12; targets without a decoy pass through
                    // alone.
                    decoys[p.Name].Id = -p.Id;
                    return new Protein[] { p, decoys[p.Name] };
                }).Where(p => p != null).ToList();
            }
            return proteins;
        }

        public override (IDictionary<int, (Peptide, List<(double, double)>)>, int) CreatePeptideDatabase(BackgroundWorker worker, Experiment exp, IRun run, ICrossLinkPeptideGenerator pg, MSDataTools ms2Tools)
        {
            // With targets and decoys interleaved by GetProteinList, an even size keeps each pair
            // in the same chunk when every target has a decoy. Example: size 5 becomes 6, so
            // chunks hold three whole pairs instead of splitting one pair across two chunks.
            if (ProteinChunkSize % 2 == 1)
            {
                /* prevents odd-case where peptide may not be in database if split onto two chunk lines */
                ProteinChunkSize++;
            }

            // A fresh GUID gives each call its own cache folder, which also keeps the CreateNew
            // writes in ReduceDatabase from colliding with old files.
            var sessionGuid = Guid.NewGuid();

            var sw = Stopwatch.StartNew();

            // The file name is stripped of extensions twice, so sample.mzML.gz becomes sample; ??
            // "" covers a null file name.
            _cachedRunResultsPath = Path.Combine(exp.ResultsLocation, $"{sessionGuid}", Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(run.Source.FileName)) ?? "");
            if (!Directory.Exists(_cachedRunResultsPath))
            {
                Directory.CreateDirectory(_cachedRunResultsPath);
            }

            // Must run before any reduction: it assigns the crosslink generator and creates the
            // peak, Y1 and E-value caches that the spectrum and index code use.
            ResetCaches(worker, pg);

            var reductionMap = ReductionStorageFactoryTypes.Factories["Default"].NewReductionMap();

            var proteins = GetProteinList(run.Experiment);

            // Chunks are formed by position divided by chunk size. Example: 130 proteins with size
            // 50 give chunks of 50, 50 and 30.
            List<List<Protein>> proteinChunks = proteins
                .Select((p, i) => new { Index = i, Value = p })
                .GroupBy(t => t.Index / _proteinChunkSize)
                .Select(g => g.Select(t => t.Value).ToList())
                .ToList();
            var interCandidateQueueFilter = new InterCandidateQueueFilter(
                _serviceLocator.GetInstance<Microsoft.Practices.Prism.PubSubEvents.IEventAggregator>(),
                CrossLinkGenerator,
                run,
                exp.CrossLinker);

            IsoformIsoformSquashMap = new ConcurrentIsoformSquashMap();
            // With more than 100 chunks, chunks are grouped by chunk index modulo 10, so peptides
            // are generated one tenth at a time. Example: with 250 chunks, group 0 holds chunks 0,
            // 10, 20 and so on. Otherwise every chunk falls into one group.
            foreach (var g in proteinChunks.Select((pc, i) => (pc, i)).GroupBy(t => proteinChunks.Count > 100 ? t.i % 10 : 1))
            {
                // Only static modifications are applied here; the variable rules are handed to the
                // filter, and variants are generated later by ExpandQueuesWithVarmods.
                var peptides = GetIndividualPeptidesForCrossLinking(
                    worker,
                    GlobalPerformanceSettings.Default.PForOptions,
                    g.SelectMany(t => t.pc).ToList(),
                    run.Experiment.AminoAcidModifications.Where(item => item.Type == AminoAcidModificationRuleType.Static),
                    false,
                    false).ToList();

                IsoformIsoformSquashMap.AddRange(peptides);
                interCandidateQueueFilter.AddRange(peptides, run.Experiment.AminoAcidModifications.Where(item => item.Type == AminoAcidModificationRuleType.Variable));
            }

            // Runs only after peptides from every group have been added, so an entry is judged
            // non-ambiguous against the whole database.
            IsoformIsoformSquashMap.RemoveNonAmbiguous();

            // Forces collection of the per-group peptide lists before the memory-heavy reduction
            // begins.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // The peptide count is returned with the map and is also the library size that
            // ReduceDatabase uses.
            var peptideCount = interCandidateQueueFilter.Npeptides;

            // On cancellation the map is null, but the peptide count is still reported.
            if (worker.CancellationPending)
            {
                return (null, peptideCount);
            }

            // A new peak frequency index for this run; ProcessSpectrum increments it once for
            // every peak it keeps.
            Context.Cache["PeakCountMap"] = new ArrayMassCountIndex(0.001, 10000);

            var mapFromBinsToPeptidesForVarmodExpansion = ReduceDatabase(
                worker,
                exp,
                run,
                ms2Tools,
                proteinChunks,
                peptideCount,
                IsoformIsoformSquashMap,
                interCandidateQueueFilter);

            if (worker.CancellationPending)
            {
                return (null, peptideCount);
            }


            // ReduceDatabase collapsed each chunk's queues back to unmodified peptides before
            // merging them, so variable-modification variants are generated again for the final
            // map.
            ExpandQueuesWithVarmods(
                run,
                mapFromBinsToPeptidesForVarmodExpansion,
                exp.AminoAcidModifications.Where(x => x.Type == AminoAcidModificationRuleType.Variable).ToList());

            /* Will empty out storageMap into reductionMap */
            TransferStorageMap(mapFromBinsToPeptidesForVarmodExpansion, reductionMap);

            // Drops the per-run caches; ProcessSpectrum and BuildFragmentIndex need ResetCaches
            // again before further use.
            ReleaseCaches();
 
            if (worker.CancellationPending)
            {
                return (null, peptideCount);
            }

            sw.Stop();
            // CSV-style log line: file, stage, total number of (RT, E-value) entries, elapsed
            // seconds and unit.
            Log?.AppendLine($"{run.Source.FileName},Peptide DB Creation,{reductionMap.Sum(kvp => kvp.Value.Item2.Count())},{sw.Elapsed.TotalSeconds},PSMs");
            sw.Restart();

            // Logs the number of distinct peptide IDs in the reduction map under the squash stage
            // label.
            Log?.AppendLine($"{run.Source.FileName},Ambiguous Peptide Squash,{reductionMap.Count},{sw.Elapsed.TotalSeconds},Peptides");
            sw.Restart();

            return (reductionMap, peptideCount);
        }

        protected virtual ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> ReduceDatabase(BackgroundWorker worker, Experiment exp, IRun run, MSDataTools ms2Tools, List<List<Protein>> proteinChunks, int peptideCount, ConcurrentIsoformSquashMap squasher, InterCandidateQueueFilter interCandidateQueueFilter)
        {
            // Materialized once and reused by every chunk's expansion and filtering.
            var expVarmods = exp.AminoAcidModifications.Where(item => item.Type == AminoAcidModificationRuleType.Variable).ToList();

            // Variant IDs start above 1 for each reduction; ExpandQueuesWithVarmods increments
            // before use.
            nextPeptideID = 1;
            // Accumulates results across all chunks: each RT maps to a queue capped at the
            // generator's TopN.
            var storageMap = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();

            for (int chunkNumber = 0; chunkNumber < proteinChunks.Count; chunkNumber++)
            {

                // Cancelling stops at a chunk boundary and returns what has been merged so far.
                if (worker.CancellationPending)
                {
                    break;
                }

                // Each chunk starts from an empty map, so its queues hold only hits against that
                // chunk's proteins.
                var newStorageMap = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();

                // The chunk number is passed 1-based for progress text.
                ChunkedReduce(worker, chunkNumber + 1, proteinChunks.Count, proteinChunks[chunkNumber], peptideCount, squasher, newStorageMap, run, ms2Tools, exp.CrossLinker);

                // Variable modification peptides are referenced by the same peptides as their unmodified counter part, modify those peptides rather than adding new queues
                this.ExpandQueuesWithVarmods(run, newStorageMap, expVarmods);

                // MapChunk returns PSMs grouped by peptide, the IDs of proteins outside the chunk,
                // and the IDs of the chunk's own proteins; Item3, the chunk's own IDs, is the set
                // that is kept here.
                var mapResult = MapChunk(proteinChunks[chunkNumber], newStorageMap);
                var chunkPSMs = mapResult.Item1;
                var prefixProteinIDs = mapResult.Item3;

                // Site-union counts are computed for the chunk's peptides and copied into a
                // dictionary keyed by Peptide for FilterQueues.
                var cachedMap = new Dictionary<Peptide, int>(CrossLinkGenerator.CacheSiteUnionCounts(chunkPSMs.Select(kvp => kvp.Value.Item1), exp.CrossLinker));

                // Variants are dropped only after MapChunk has used them, so intra-link candidates
                // below still see the modified peptides through chunkPSMs.
                newStorageMap = CollapseQueuesWithVarmods(newStorageMap);

                // Intra candidates are reduced to their lightweight form so they can be written as
                // JSON.
                var matchesFromSpectrum = CrossLinkGenerator
                    .GenerateIntraObligateCandidates(worker, run, exp.CrossLinker, chunkPSMs, CrossLinkGenerator.ElutionTimeSelector, CrossLinkGenerator.MSTools, true)
                    .Select(rr => rr.ToLite())
                    .ToList();

                // No file is written for a chunk without matches. FileMode.CreateNew throws if the
                // file already exists, and file names are the 0-based chunk index.
                if (matchesFromSpectrum.Any())
                {
                    using (FileStream fs = new FileStream(Path.Combine(_cachedRunResultsPath, $"{chunkNumber}.json"), FileMode.CreateNew, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(fs))
                    using (JsonTextWriter json = new JsonTextWriter(sw))
                    {
                        JsonSerializer.CreateDefault(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).Serialize(json, matchesFromSpectrum);
                    }
                }

                /* Prepare priority queues for next run */
                newStorageMap = interCandidateQueueFilter.FilterQueues(prefixProteinIDs, cachedMap, expVarmods, newStorageMap);

                // Empty queues are skipped. Each RT key occurs once in newStorageMap and chunks
                // run one after another, so each merged queue gets additions from only one thread
                // at a time.
                Parallel.ForEach(newStorageMap, GlobalPerformanceSettings.Default.PForOptions, kvp =>
                {
                    if (kvp.Value.Count == 0)
                    {
                        return;
                    }
                    // GetOrAdd with a value builds a wrapper on every call, but only the first one
                    // stored for an RT is kept.
                    var pqw = storageMap.GetOrAdd(kvp.Key, new PeptideEValuePriorityQueueWrapper(CrossLinkGenerator.TopN));
                    foreach (var psm in kvp.Value.GetPeptides())
                    {
                        pqw.Add(psm.Peptide, psm.EValue);
                    }
                });
            }
            return storageMap;
        }

        private void ReleaseCaches()
        {
            // The peak count index in Context.Cache is not cleared here and stays available after
            // the run.
            this._peakCache = null;
            this._y1Index = null;
            this._y1RtCache = null;
            this._evalCache = null;
        }

        private void ResetCaches(BackgroundWorker worker, ICrossLinkPeptideGenerator pg)
        {
            // The generator is stored first because other methods read its TopN, charge limits and
            // flags through CrossLinkGenerator.
            this.CrossLinkGenerator = pg;
            worker.ReportProgress(0, "Initializing...");
            nextPeptideID = 0;
            _peakCache = new ConcurrentDictionary<double, (IMassSpectrum, ICollection<PeakData>)>();
            _y1RtCache = new ConcurrentDictionary<double, HashSet<char>>();
            // Uses the same 0.0001 bin width as the fragment index in BuildFragmentIndex;
            // ProcessSpectrum looks up _y1Index with bin numbers taken from that index.
            _y1Index = new HashMassWithUniqueValuesIndex<char>(0.0001);
            _evalCache = new ConcurrentDictionary<(bool, int, int, int), double>();
        }

        /// <summary>
        /// Converts queues from variable mod peptides into static/unmod peptides to simplify chunked processing.
        /// </summary>
        private static ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> CollapseQueuesWithVarmods(ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> stepMap)
        {
            // Moves every queue out of stepMap into a new map, keeping only peptides that have no
            // variable-modification site; capacities are preserved and stepMap ends empty.
            var map = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();
            Parallel.ForEach(stepMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, k =>
            {
                // Keys are taken as a snapshot first, so a key missing at removal time means
                // another thread touched the map at the same time, and the exception reports that.
                if (!stepMap.TryRemove(k, out PeptideEValuePriorityQueueWrapper q))
                {
                    throw new Exception("Priority Queue was altered during collapse -- an unsyncronized access pattern.");
                }

                // Each key is handled by exactly one iteration, so the new queue is filled without
                // locking.
                var pw = map.GetOrAdd(k, _ => new PeptideEValuePriorityQueueWrapper(q.MaxCapacity));
                foreach (var psm in q.GetPeptides())
                {
                    if (!psm.Peptide.ElementalModificationSites.Any(x => x.Item2.Type == AminoAcidModificationRuleType.Variable))
                    {
                        pw.Add(psm.Peptide, psm.EValue);
                    }
                }
            });
            return map;
        }

        private static void TransferStorageMap(
            ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> storageMap,
            IConcurrentDictionary<int, (Peptide, List<(double, double)>)> reductionMap)
        {
            // Inverts the RT → queue storage into peptide ID → (peptide, list of (RT, E-value)).
            // Example: peptide 7 queued at RT 12.5 and 13.1 ends as (peptide 7, [(12.5, e1),
            // (13.1, e2)]) in no fixed order.
            Parallel.ForEach(storageMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                foreach (var psm in storageMap[rt].GetPeptides())
                {
                    var potentialStats = reductionMap.GetOrAdd(psm.Peptide.Id, (psm.Peptide, new List<(double, double)>()));
                    // Several RT tasks can append to the same peptide's list, so each append takes
                    // the list's lock.
                    lock (potentialStats.Item2)
                    {
                        potentialStats.Item2.Add((rt, psm.EValue));
                    }
                }
                // Removing the RT key after its queue has been read leaves the storage map empty
                // at the end.
                storageMap.TryRemove(rt, out var _);
            });
        }

        protected ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> CollapseStorageMap(IRun run, ConcurrentDictionary<double,PeptideEValuePriorityQueueWrapper> storageMap, Dictionary<Peptide, int> siteMaps)
        {
            // Builds filtered queues and empties the source map: a peptide is kept only if it has
            // an entry in siteMaps and its mass is not within 7 / MaxCharge of the singly charged
            // precursor m/z.
            var newStorageMap = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();
            Parallel.ForEach(storageMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, k =>
            {
                var spec = run.Source.GetSpectrumInfo(k);
                // The reported precursor is converted to charge 1 so it can be compared with the
                // peptide's monoisotopic mass.
                var singlyChargedPrecursorMZ = PeptideUtility.GetChargedMassFromDifferentCharge(spec.PrecursorMass, spec.PrecursorCharge, 1);
                storageMap.TryRemove(k, out var hqueue);
                foreach (var psm in hqueue.GetPeptides())
                {
                    var eval = psm.EValue;
                    var peptide = psm.Peptide;
                    if (!siteMaps.ContainsKey(peptide))
                    {
                        continue; /* Did not map to a suitable crosslinking partner. */
                    }
                    // The exclusion window narrows as MaxCharge grows; with MaxCharge 7 it is
                    // ±1.0.
                    if (Math.Abs(singlyChargedPrecursorMZ - peptide.MonoIsotopicMass) < (7d / CrossLinkGenerator.MaxCharge))
                    {
                        continue; /* Peptide mass too close to the precursor mass. */
                    }
                    var pqw = newStorageMap.GetOrAdd(k, new PeptideEValuePriorityQueueWrapper(CrossLinkGenerator.TopN));
                    lock (pqw)
                    {
                        pqw.Add(peptide, eval);
                    }
                }
                hqueue.Clear();
            });
            return newStorageMap;
        }

        #region --- Major Step 0, pathway 1: Create varmod peptides after initial search to identify target peptides ---

        /// <summary>
        /// Take candidate peptides and make more peptides from them with the specified variable modifications.
        /// </summary>
        protected virtual int ExpandQueuesWithVarmods(
            IRun run,
            ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> existingMap,
            IList<AminoAcidModificationRule> varmods)
        {
            // Keyed by parent peptide Id so each peptide's variants are generated once, even when
            // it is queued at many retention times.
            var tempMap = new ConcurrentDictionary<int, List<Peptide>>();

            // Keys are taken as a snapshot, and each RT queue is handled by one task.
            Parallel.ForEach(existingMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                var pw = existingMap[rt];
                // The queue's peptides are copied because variants are added to the same queue
                // inside the loop.
                foreach (var psm in pw.GetPeptides().ToList())
                {
                    var loc = new List<Peptide>();
                    var potentialVariants = tempMap.GetOrAdd(psm.Peptide.Id, loc);
                    // GetOrAdd returns the caller's own list only when this task inserted it, so
                    // only that task generates variants; other tasks lock the same list before
                    // reading it.
                    if (potentialVariants == loc) // we are the first to create this value, so set
                    {
                        lock (potentialVariants)
                        {
                            foreach (var modedPeptideVariant in ProteinUtility.GetPeptideVariantsWithModifications(psm.Peptide, varmods, true, 2, 1))
                            {
                                // Every variant gets a new unique ID, so a variant is never
                                // confused with its parent or with variants of other peptides.
                                modedPeptideVariant.Id = Interlocked.Increment(ref nextPeptideID);
                                potentialVariants.Add(modedPeptideVariant);
                            }
                        }
                    }
                    lock (potentialVariants)
                    {
                        foreach (var modedPeptideVariant in potentialVariants)
                        {
                            // Variants join the parent's queue with the parent's E-value, so they
                            // compete for the same TopN slots at that RT.
                            pw.Add(modedPeptideVariant, psm.EValue);
                        }
                    }
                }
            });
            // Returns the last ID issued so far.
            return nextPeptideID;
        }
        #endregion

        protected virtual (ConcurrentDictionary<int, (Peptide, List<(double RT, double EValue)>)>, HashSet<int>, HashSet<int>) MapChunk(
            List<Protein> chunk,
            ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> storageMap)
        {
            // Groups PSMs by peptide ID, but only for peptides whose protein belongs to the chunk.
            var chunkPSMs = new ConcurrentDictionary<int, (Peptide, List<(double RT, double EValue)>)>();
            var chunkProteinIDs = new HashSet<int>(chunk.Select(p => p.Id));
            var prefixProteinIDs = new HashSet<int>();
            Parallel.ForEach(storageMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                foreach (var psm in storageMap[rt].GetPeptides())
                {
                    // A hit on a protein outside the chunk is not grouped; its protein ID is
                    // collected in the second returned set instead.
                    if (chunkProteinIDs.Contains(psm.Peptide.Protein.Id) == false)
                    {
                        lock (prefixProteinIDs)
                        {
                            prefixProteinIDs.Add(psm.Peptide.Protein.Id);
                        }
                        continue;
                    }
                    var psms = chunkPSMs.GetOrAdd(psm.Peptide.Id, (psm.Peptide, new List<(double RT, double EValue)>()));
                    // Several RT tasks can add to the same peptide's list, so appends are locked.
                    lock (psms.Item2)
                    {
                        psms.Item2.Add((rt, psm.EValue));
                    }
                }
            });
            return (chunkPSMs, prefixProteinIDs, chunkProteinIDs);
        }

        /// <summary>
        /// Process M/z peaks. First indexes all the peaks for an efficient seek later.
        /// </summary>
        protected void ProcessSpectrum(
            IRun run,
            CrossLinker xl,
            double rt,
            MSDataTools ms2Tools,
            HashMassIndex<(int, int, int, ReductionIonType)> fragIndex,
            FragmentHitMap fragHitMap,
            FragmentHitMap fragTopNHitMap,
            int maxFragCharge,
            Dictionary<int, Protein> idProteinMap)
        {
            // Spectra whose precursor charge lies outside the generator's range are skipped
            // entirely and get no cache entry.
            var specInfo = run.Source.GetSpectrumInfo(rt);
            if (specInfo.PrecursorCharge < CrossLinkGenerator.MinCharge || specInfo.PrecursorCharge > CrossLinkGenerator.MaxCharge)
            {
                return;
            }

            ICollection<PeakData> peaks;

            // On the first visit for an RT, the spectrum is loaded, smoothed, peak-picked,
            // filtered and evaluated, and the result is cached; later visits reuse the cached
            // peaks.
            if (!_peakCache.TryGetValue(rt, out var peakCache))
            {
                var spec = run.Source.GetSpectrum(rt);

                // An empty spectrum is cached with empty peak and Y1 sets, so later visits take
                // the cached path and match nothing.
                if (spec.Count == 0)
                {
                    _peakCache.Add(rt, (specInfo, new List<PeakData>()));
                    _y1RtCache.Add(rt, new HashSet<char>());
                    return;
                }

                // Smoothing applies only when a smoother is configured and enabled; the smoothed
                // points replace the spectrum's values.
                if (ms2Tools.Smoother != null && ms2Tools.Smoother.Enabled)
                {
                    var smoothed = ms2Tools.Smoother.Execute(spec);
                    spec = new MassSpectrum(smoothed.XValues, smoothed.YValues, spec);
                }
                
                List<MSPeak> filteredPeakX;
                // Centroided data is used as is apart from dropping points with zero or negative
                // intensity; profile data goes through the peak picker.
                if (spec.IsCentroid)
                {
                    filteredPeakX = new List<MSPeak>();
                    for (var i = 0; i < spec.Count; i++)
                    {
                        if (spec.YValues[i] > 0)
                        {
                            filteredPeakX.Add(new MSPeak(spec.XValues[i], spec.YValues[i], 0, 0, 0));
                        }
                    }
                    filteredPeakX = filteredPeakX.ToList();
                }
                else
                {
                    filteredPeakX = ms2Tools.PeakPicker.Execute(spec).ToList();
                }
                if (filteredPeakX == null || filteredPeakX.Count == 0)
                {
                    _peakCache.Add(rt, (specInfo, new List<PeakData>()));
                    _y1RtCache.Add(rt, new HashSet<char>());
                    return;
                }

                // The feature-driven filter works on a mass index of the picked peaks, and its
                // output is flattened and sorted back into m/z order.
                if (DenoiseSpectra)
                {
                    var featureDrivenSpectrumFilter = new FeatureDrivenSpectrumFilter(
                        run.Experiment,
                        run.Source.MS2FragmentationMethods,
                        ms2Tools,
                        150);

                    filteredPeakX = featureDrivenSpectrumFilter
                        .Denoise(new HashMassIndex<MSPeak>(filteredPeakX.Select(p => (p.MZ, p)), 0.0001), specInfo.PrecursorCharge, null)
                        .Flatten()
                        .OrderBy(p => p.MZ)
                        .ToList();
                }
                else
                {
                    // Without denoising, peaks below a fixed percentage of the spectrum's most
                    // intense peak are removed.
                    var maxIntensity = filteredPeakX.Max(item => item.Intensity);
                    filteredPeakX.RemoveAll(peak => peak.Intensity < ObriRia.Processing.Algorithms.OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100d * maxIntensity);
                }
                // Each kept peak is evaluated against the whole filtered list, using charge 1 and
                // the precursor charge as bounds, and counted in the run-wide peak frequency
                // index.
                peaks = new List<PeakData>(filteredPeakX.Count);
                foreach (var peak in filteredPeakX)
                {
                    /* Evaluate charge, sequence membership and minor peak here */
                    peaks.Add(PeakDataUtility.EvaluatePeak(peak, filteredPeakX, 1, spec.PrecursorCharge, ms2Tools.MassSelector, StrictChargeCheck));

                    /* Record frequency we see this peak over all MS/MS */
                    _peakCountMap.Increment(peak.MZ);
                }
                _peakCache.Add(rt, (specInfo, peaks));

                /* Cache any bins relevant for Y1 ion matching */
                var y1Bins = new HashSet<int>();
                var y1Bin = new HashSet<char>();
                if (!SkipY1Fragments)
                {
                    foreach (var peakData in peaks)
                    {
                        var chargeValid = false;
                        foreach (var charge in ChargeStates)
                        {
                            chargeValid = PeakDataUtility.IsChargeValid(peakData, charge);
                            if (chargeValid)
                            {
                                break;
                            }
                        }
                        if (chargeValid)
                        {
                            var mzTol = ms2Tools.MassSelector.GetMZToleranceForMassOneSide(peakData.MZ);
                            for (var b = fragIndex.GetBin(peakData.MZ - mzTol); b <= fragIndex.GetBin(peakData.MZ + mzTol); b++)
                            {
                                y1Bins.Add(b);
                            }
                        }
                    }

                    foreach (var bin in y1Bins)
                    {
                        foreach (var val in _y1Index.GetValues(bin))
                        {
                            y1Bin.Add(val);
                        }
                    }
                    // When Y1 fragments are skipped, no Y1 entry is made for this RT.
                    _y1RtCache.Add(rt, y1Bin);
                }

            }
            else
            {
                peaks = peakCache.Item2;
            }

            /* matching bins */

            var fragPeakHits = new HashSet<int>();
            // Sets of bin numbers: free hits, open-mass complement hits, and hits through long and
            // short cleaved tags for binding site 1 and site 2.
            var complementPeakHits = new HashSet<int>();

            var tagPeakHits = new HashSet<int>();
            var complementTagPeakHits = new HashSet<int>();
            var matchingTagBins_light1 = new HashSet<int>();
            var matchingTagBins_heavy1 = new HashSet<int>();
            var matchingTagBins_light2 = new HashSet<int>();
            var matchingTagBins_heavy2 = new HashSet<int>();

            var specInfoOfPrecursor = _peakCache[rt].Item1;
            // When the reported charge is not used, the limit is double.MaxValue, so none of the
            // checks that compare a fragment with the precursor mass ever skip anything.
            var singlyChargedPrecursorMZ = CrossLinkGenerator.UseReportedCharge ? PeptideUtility.GetChargedMassFromDifferentCharge(specInfoOfPrecursor.PrecursorMass, specInfoOfPrecursor.PrecursorCharge, 1) : double.MaxValue;
            // Complement charges reach up to one below the precursor charge. Example: a 4+
            // precursor allows charges 2 and 3. An unknown charge of 0 or less falls back to 3.
            var maxOpenModCharge = specInfoOfPrecursor.PrecursorCharge > 0 ? specInfoOfPrecursor.PrecursorCharge - 1 : 3;

            foreach (var peak in peaks)
            {
                var fragPeakHitsRef = fragPeakHits;
                for (var charge = 1; charge <= maxFragCharge; charge++)
                {
                    // The peak is read as charge z and converted to a 1+ mass, then every index
                    // bin within the mass selector's one-sided tolerance is recorded.
                    var neutralMass = PeptideUtility.GetChargedMassFromDifferentCharge(peak.MZ, charge, 1);
                    var neutralMzTolerance = ms2Tools.MassSelector.GetMZToleranceForMassOneSide(neutralMass);
                    if (CrossLinkGenerator.UseReportedCharge && neutralMass > singlyChargedPrecursorMZ + 3)
                    {
                        continue; /* Fragment exceeds the precursor mass */
                    }
                    if (ValidateFreeFragments && !PeakDataUtility.IsChargeValid(peak, charge))
                    {
                        continue; /* Charge disproved for peak */
                    }
                    foreach (var bin in fragIndex.GetBinsInRange(neutralMass - neutralMzTolerance, neutralMass + neutralMzTolerance))
                    {
                        fragPeakHitsRef.Add(bin);
                    }
                }

                // Cleavable crosslinkers use tagged matching. Non-cleavable ones use open-mass
                // complements, and only when IncludeComplementFragments is on.
                if (xl.IsCleavable)
                {
                    CountAllTaggedMatches(xl, ms2Tools, fragIndex, maxFragCharge, peak, singlyChargedPrecursorMZ, matchingTagBins_heavy1, matchingTagBins_light1, matchingTagBins_heavy2, matchingTagBins_light2);
                }
                else if (IncludeComplementFragments && !xl.IsCleavable)
                {
                    CountOpenMassComplements(ms2Tools, fragIndex, maxOpenModCharge, peak, singlyChargedPrecursorMZ, specInfoOfPrecursor, complementPeakHits);
                }
            }

            // For cleavable crosslinkers, a bin counts as a linked hit only if a long-tag shift
            // and a short-tag shift from the same site both reached it; StoreLinkedFragPeakHits
            // then also requires a binding site in the fragment.
            if (xl.IsCleavable)
            {
                StoreFragPeakHits(rt, fragIndex, fragHitMap, fragPeakHits);
                StoreFragPeakHits(rt, fragIndex, fragTopNHitMap, tagPeakHits);
                StoreLinkedFragPeakHits(rt, fragIndex, fragHitMap, matchingTagBins_heavy1.Intersect(matchingTagBins_light1), idProteinMap, xl, xl.BindingSites1.ToCharArray());
                if (xl.HeteroBiFunctional)
                {
                    StoreLinkedFragPeakHits(rt, fragIndex, fragHitMap, matchingTagBins_heavy2.Intersect(matchingTagBins_light2), idProteinMap, xl, xl.BindingSites2.ToCharArray());
                }
            }
            else
            {
                // For non-cleavable crosslinkers, complement hits are merged with free hits into
                // the same hit map.
                StoreFragPeakHits(rt, fragIndex, fragHitMap, fragPeakHits.Concat(complementPeakHits));
                StoreFragPeakHits(rt, fragIndex, fragTopNHitMap, tagPeakHits.Concat(complementTagPeakHits));
            }
        }

        #region ---- Major Step 1, processing optional preconditions: cleavable & non-cleavable peptide SCAN preparation

        /// <summary>
        /// For cleavable crosslinkers, we use the alternative complementary fragment matching. Forward + backward ions are separated, and those masses are legal-masses, thus are simply added to the index. Need to shift the precursor and not complement.
        /// </summary>
        private void CountAllTaggedMatches(CrossLinker xl, MSDataTools ms2Tools, HashMassIndex<(int, int, int, ReductionIonType)> fragIndex, int maxFragCharge, PeakData peakData, double singlyChargedPrecursorMZ, HashSet<int> longBins, HashSet<int> shortBins, HashSet<int> heteroLongBins2, HashSet<int> heteroShortBins2)
        {
            // Long-tag site-1 bins go to the caller's heavy1 set and short-tag bins to light1;
            // site-2 tags are tried only for heterobifunctional crosslinkers.
            foreach (var tag in xl.CleavedLongSite1Masses)
            {
                CountTaggedMassComplements(xl, ms2Tools, fragIndex, maxFragCharge, peakData, singlyChargedPrecursorMZ, tag, longBins);
            }
            foreach (var tag in xl.CleavedShortSite1Masses)
            {
                CountTaggedMassComplements(xl, ms2Tools, fragIndex, maxFragCharge, peakData, singlyChargedPrecursorMZ, tag, shortBins);
            }
            if (xl.HeteroBiFunctional)
            {
                foreach (var tag in xl.CleavedLongSite2Masses)
                {
                    CountTaggedMassComplements(xl, ms2Tools, fragIndex, maxFragCharge, peakData, singlyChargedPrecursorMZ, tag, heteroLongBins2);
                }
                foreach (var tag in xl.CleavedShortSite2Masses)
                {
                    CountTaggedMassComplements(xl, ms2Tools, fragIndex, maxFragCharge, peakData, singlyChargedPrecursorMZ, tag, heteroShortBins2);
                }
            }
        }

        private void CountTaggedMassComplements(CrossLinker xl, MSDataTools ms2Tools, HashMassIndex<(int, int, int, ReductionIonType)> fragIndex, int maxOpenModCharge, PeakData peakData, double singlyChargedPrecursorMZ, MassModification tag, HashSet<int> binsRef)
        {
            // The caller passes its maximum fragment charge here; only charges that the peak's
            // charge evaluation accepts are used.
            for (var charge = 1; charge <= maxOpenModCharge; charge++)
            {
                if (!PeakDataUtility.IsChargeValid(peakData, charge))
                {
                    continue;
                }

                var neutralMass = PeptideUtility.GetChargedMassFromDifferentCharge(peakData.MZ, charge, 1);
                if (CrossLinkGenerator.UseReportedCharge && neutralMass > singlyChargedPrecursorMZ + 3)
                {
                    continue; /* Fragment exceeds the precursor mass */
                }
                // The tag's monoisotopic mass is removed from the uncharged fragment mass, and the
                // remainder is expressed as a 1+ m/z to match the index.
                var complementedMass = PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMass(peakData.MZ, charge) - tag.MonoisotopicMass, 1);

                var complementedMassTolerance = ms2Tools.MassSelector.GetMZToleranceForMassOneSide(complementedMass);
                foreach (var bin in fragIndex.GetBinsInRange(complementedMass - complementedMassTolerance, complementedMass + complementedMassTolerance))
                {
                    binsRef.Add(bin);
                }
            }
        }

        private void CountOpenMassComplements(MSDataTools ms2Tools, HashMassIndex<(int, int, int, ReductionIonType)> fragIndex, int maxOpenModCharge, PeakData peakData, double singlyChargedPrecursorMZ, IMassSpectrum specInfo, HashSet<int> matchingOpenModBinsRef)
        {
            // Starts at charge 2, so singly charged peaks never produce open-mass complements.
            for (var charge = 2; charge <= maxOpenModCharge; charge++)
            {
                if (!PeakDataUtility.IsChargeValid(peakData, charge))
                {
                    continue;
                }

                var neutralMass = PeptideUtility.GetChargedMassFromDifferentCharge(peakData.MZ, charge, 1);
                if (CrossLinkGenerator.UseReportedCharge && neutralMass > singlyChargedPrecursorMZ + 3)
                {
                    continue; // Fragment exceeds the precursor mass
                }
                // Complement mass is the uncharged precursor mass minus the uncharged fragment
                // mass at this charge, expressed as 1+; it stands for the rest of the precursor
                // beyond this fragment.
                var complementedMass = PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMass(specInfo.PrecursorMass, specInfo.PrecursorCharge) - PeptideUtility.GetUnchargedMass(peakData.MZ, charge), 1);

                var complementedMassTolerance = ms2Tools.MassSelector.GetMZToleranceForMassOneSide(complementedMass);
                foreach (var bin in fragIndex.GetBinsInRange(complementedMass - complementedMassTolerance, complementedMass + complementedMassTolerance))
                {
                    matchingOpenModBinsRef.Add(bin);
                }
            }
        }

        #endregion




        #region ---- Major Step 2: Create the required Fragment Index ----

        /// <summary>
        /// Builds a fragment index from the isoform collapsed proteins and the experimental fragmentation properties.
        /// </summary>
        protected virtual HashMassIndex<(int, int, int, ReductionIonType)> BuildFragmentIndex(BackgroundWorker worker, IRun run, CrossLinker xl, IList<Protein> proteins, int chunkNumber, int numChunks)
        {
            // The index covers every fragmentation method reported by the run's source, and each
            // method's ions are added separately.
            var fragMethods = run.Source.MS2FragmentationMethods;
            var mods = run.Experiment.AminoAcidModifications;

            // Same lookup as in GetProteinList; throws for an unknown digestion name.
            var digestion = _serviceLocator.GetAllInstances<ObriRia.Core.Domain.Digestion>().FirstOrDefault(item => item.Name == DigestionName);
            if (digestion == null)
            {
                throw new ArgumentException($"Service locator cannot find digestion instance with name '{DigestionName}'.");
            }

            var fragIndex = new HashMassIndex<(int pid, int start, int stop, ReductionIonType type)>(0.0001); // we have to keep track of the start stop because skip identified at precursor needs to only look at the exact same sequence, not any protein sequence with the same mass
            // Shared progress counter for the parallel loop; it feeds progress text only.
            var proteinIndex = 0;

            Parallel.ForEach(
                proteins,
                new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                (protein, state) =>
                {
                    // Cancellation stops the parallel loop, and the partial index is still
                    // returned.
                    if (worker.CancellationPending)
                    {
                        state.Stop();
                        return;
                    }

                    worker.ReportProgress(100 * ++proteinIndex / proteins.Count, $"[{chunkNumber}/{numChunks}]: Building Index ({proteinIndex}/{proteins.Count})");
                    foreach (var fragMethod in fragMethods)
                    {
                        var fragIons = ProteinUtility.GenerateFragmentIonsFromProtein(
                            protein,
                            mods,
                            digestion,
                            fragMethod,
                            IncludeNeutralLossFragments,
                            IncludeNeutralLossFragments,
                            digestion.MaxPeptideSize - 1,
                            1,
                            2,
                            1);

                        // With Y1 skipped, only fragments numbered 2 or higher are kept; otherwise
                        // fragments numbered 1 or higher are kept.
                        var minFragNum = _skipY1Fragments ? 1 : 0;

                        foreach (var frag in fragIons.Where(frag => frag.Number > minFragNum))
                        {
                            // When Y1 ions are kept, a number-1 fragment whose (mass, first
                            // residue) is not yet in _y1Index goes there and not into the main
                            // index; one already present falls through to the main index.
                            if (!_skipY1Fragments && frag.Number == 1 && !_y1Index.Contains(frag.MonoIsotopicMass, frag.Sequence[0]))
                            {
                                lock (_y1Index)
                                {
                                    _y1Index.Add(frag.MonoIsotopicMass, frag.Sequence[0]);
                                }
                                continue;
                            }
                            // The index is shared by all protein tasks, so every add takes its
                            // lock.
                            lock (fragIndex)
                            {
                                fragIndex.Add(frag.MonoIsotopicMass, (frag.Protein.Id, frag.AminoAcidStart, frag.AminoAcidStop, FragmentHitMap.ConvertIonTypeToReductionIonType(frag.Type)));
                            }

                            /* when cleavable, we need to store the fragments generated from each backbone too */
                            if (xl.IsCleavable)
                            {
                                // Tags are made distinct first by name and then by mass. Each tag
                                // adds a shifted copy of the fragment only when the fragment
                                // contains a site-1 binding site, given its terminal position and
                                // ion direction.
                                foreach (var tag in xl.GetSite1CleavedTagsMassModifications().DistinctBy(x => x.Name).DistinctBy(x => x.MonoisotopicMass))
                                {
                                    if (ExperimentalCrossLinkUtility.CountSites(frag.Sequence.ToArray(), frag.AminoAcidStart == 1, frag.IsForwardIon || frag.IsParentIon, frag.AminoAcidStop == protein.Sequence.Length, frag.IsBackwardIon || frag.IsParentIon, xl.BindingSites1.ToArray(), xl.CanBeLinkedToPeptideNTerminalResidue.Value, xl.CanBeLinkedToPeptideCTerminalResidue.Value, xl.CanBeLinkedToProteinNTerminal.Value, xl.CanBeLinkedToProteinCTerminal.Value, true) > 0)
                                    {
                                        lock (fragIndex)
                                        {
                                            fragIndex.Add(frag.MonoIsotopicMass + tag.MonoisotopicMass, (frag.Protein.Id, frag.AminoAcidStart, frag.AminoAcidStop, FragmentHitMap.ConvertIonTypeToReductionIonType(frag.Type)));
                                        }
                                    }
                                }
                                // Site-2 tags are indexed the same way, only for
                                // heterobifunctional crosslinkers.
                                if (xl.HeteroBiFunctional)
                                {
                                    foreach (var tag in xl.GetSite2CleavedTagsMassModifications().DistinctBy(x => x.Name).DistinctBy(x => x.MonoisotopicMass))
                                    {
                                        if (ExperimentalCrossLinkUtility.CountSites(frag.Sequence.ToArray(), frag.AminoAcidStart == 1, frag.IsForwardIon || frag.IsParentIon, frag.AminoAcidStop == protein.Sequence.Length, frag.IsBackwardIon || frag.IsParentIon, xl.BindingSites2.ToArray(), xl.CanBeLinkedToPeptideNTerminalResidue.Value, xl.CanBeLinkedToPeptideCTerminalResidue.Value, xl.CanBeLinkedToProteinNTerminal.Value, xl.CanBeLinkedToProteinCTerminal.Value, true) > 0)
                                        {
                                            lock (fragIndex)
                                            {
                                                fragIndex.Add(frag.MonoIsotopicMass + tag.MonoisotopicMass, (frag.Protein.Id, frag.AminoAcidStart, frag.AminoAcidStop, FragmentHitMap.ConvertIonTypeToReductionIonType(frag.Type)));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Peptides sharing start, stop and mass are grouped, so each distinct span and
                    // mass is indexed once.
                    var peptides = GetIndividualPeptidesForCrossLinking(new Protein[] { protein }, run.Experiment.AminoAcidModifications, false, false)
                        .GroupBy(pep => (pep.AminoAcidStart, pep.AminoAcidStop, pep.MonoIsotopicMass), pep => pep);
                    // Parent-ion entries are indexed when the crosslinker is cleavable or has an
                    // MS2-labile bound mass; otherwise only when a dead-end mass is MS2-labile.
                    bool openSearch;
                    if (!xl.IsCleavable && !xl.BoundMasses.Any(x => x.IsMS2Labile))
                    {
                        openSearch = xl.DeadEndMasses.Any(x => x.IsMS2Labile);
                    }
                    else
                    {
                        openSearch = true;
                    }
                    foreach (var group in peptides)
                    {
                        var peptide = group.First(); // they have the exact same mass and start stop, so they must have those 3 in common
                        if (openSearch)
                        {
                            lock (fragIndex)
                            {
                                fragIndex.Add(peptide.MonoIsotopicMass, (protein.Id, peptide.AminoAcidStart, peptide.AminoAcidStop, ReductionIonType.Parent));
                            }
                        }

                        // Site-specific fragment modifications from both binding-site dictionaries
                        // are combined. Each key the peptide contains adds a parent entry shifted
                        // by each of that key's masses.
                        var siteSpecificMods = xl.SiteSpecificFragmentModifications1?.Concat(xl.SiteSpecificFragmentModifications2 ?? new Dictionary<string, List<MassModification>>())
                            ?? new Dictionary<string, List<MassModification>>();
                        foreach (var extraModMass in siteSpecificMods)
                        {
                            if (CrossLinkUtility.CountSites(peptide, xl, extraModMass.Key) > 0)
                            {
                                foreach (var mod in extraModMass.Value)
                                {
                                    lock (fragIndex)
                                    {
                                        fragIndex.Add(peptide.MonoIsotopicMass + mod.MonoisotopicMass, (protein.Id, peptide.AminoAcidStart, peptide.AminoAcidStop, ReductionIonType.Parent));
                                    }
                                }
                            }
                        }
                    }

                }
            );

            return fragIndex;
        }

        #endregion

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Adds this instance's decorated properties to the base class's parameter list.
            var parameterList = base.BuildSerializableParameterList();
            parameterList.AddDecoratedProperties(this, false);
            return parameterList;
        }

        protected void SaveReductionJSON(IRun run, IDictionary<int, (Peptide, List<(double, double)>)> map)
        {
            // Each precondition throws ArgumentException, so nothing is written when the run, map,
            // source or file name is missing.
            run = run ?? throw new ArgumentException("Cannot write reduction map: Run was null");
            map = map ?? throw new ArgumentException("Cannot write reduction map: reduction map was null");
            if (run.Source == null)
            {
                throw new ArgumentException("Cannot write reduction map: run.Sample was null");
            }
            if (string.IsNullOrEmpty(run.Source.FileName))
            {
                throw new ArgumentException("Cannot read reduction map: run.Sample.FileName was null|empty");
            }

            // Writes a comma-separated file named after the run's file name without its extension,
            // ending in _reductionPSMs.csv, in ReductionMapSaveDirectory.
            var path = Path.Combine(ReductionMapSaveDirectory, $"{Path.GetFileNameWithoutExtension(run.Source.FileName)}_reductionPSMs.csv");

            var header = "RT,Protein,Peptide MZ,Sequence,Precursor MZ,Precursor Z,Percent E,is_target,is_decoy";
            var lines = new List<string> { header };

            // One row per (peptide, RT) entry; rows are built in parallel, so their order after
            // the header is not fixed.
            Parallel.ForEach(map, GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var pep = kvp.Value.Item1;
                foreach (var rt_e in kvp.Value.Item2)
                {
                    var spec = run.Source.GetSpectrumInfo(rt_e.Item1);
                    // Numbers use invariant culture so decimals always use a point, which keeps
                    // the comma separator unambiguous.
                    var cells = new List<string>
                    {
                        string.Format(CultureInfo.InvariantCulture, "{0}", rt_e.Item1),
                        pep.Protein.Name.Replace(',', '-') ?? "", // Protects against duplication of comma sep protein names.
                        string.Format(CultureInfo.InvariantCulture, "{0}", pep.MonoIsotopicMass),
                        pep.Sequence ?? "",
                        string.Format(CultureInfo.InvariantCulture, "{0}", spec.PrecursorMass),
                        string.Format(CultureInfo.InvariantCulture, "{0}", spec.PrecursorCharge),
                        string.Format(CultureInfo.InvariantCulture, "{0}", rt_e.Item2),
                        string.Format(CultureInfo.InvariantCulture, "{0}", !pep.IsDecoy),
                        string.Format(CultureInfo.InvariantCulture, "{0}", pep.IsDecoy)
                    };
                    var line = string.Join(",", cells);
                    lock (lines)
                    {
                        lines.Add(line);
                    }
                }
            });

            // Rows are joined with \n and the file ends with a newline; an existing file is
            // overwritten.
            var output = string.Join("\n", lines);
            File.WriteAllText(path, output + "\n");
        }
        
        public override (bool, double) PassesEThreshold(ReductionScoringTuple match, int Npeptides, double toleranceAt1000MZ, double percentEThreshold)
        {
            // Too few matched fragments fails at once, with Npeptides reported as the score.
            if (match.Y < this.FragmentCountThreshold)
            {
                return (false, Npeptides);
            }
            // Created lazily so the method also works after ReleaseCaches has set the cache to
            // null.
            if (_evalCache == null)
            {
                _evalCache = new ConcurrentDictionary<(bool, int, int, int), double>();
            }
            // The first key element is always false here, so only non-filtered entries of the
            // cache are read.
            var key = (false, match.Y, match.H, match.V);
            var results = 
                (!_evalCache.ContainsKey(key)) ? 
                XLinkAlgorithm.EabScore(false, Npeptides, match.Y, match.H, match.V, toleranceAt1000MZ, MZRangeOMSSA) : 
                _evalCache[key];
            // The score is converted to a percentage of the library size. For example, a score of
            // 50 with 1000 peptides gives 5, which then passes a threshold above 5.
            results = 100 * results / Npeptides;
            // Passes only when the percentage is strictly below the threshold; a threshold of 100
            // lets any score under 100% through.
            return (results < percentEThreshold, results);
        }

        /// <summary>
        /// Stores the FragmentHitMap with the associated peaks, given a lookup into the fragment index (bins), for all known matches to existing peptide fragments.
        /// </summary>
        protected void StoreFragPeakHits(double rt, HashMassIndex<(int pid, int start, int stop, ReductionIonType type)> fragIndex, FragmentHitMap fragHitMap, IEnumerable<int> bins)
        {
            // Each index entry in a matched bin is recorded at this RT; bins with no entries are
            // skipped.
            foreach (var bin in bins)
            {
                var fragPeakHits = fragIndex.GetValues(bin);
                if (fragPeakHits == null)
                {
                    continue;
                }
                foreach (var peakHit in fragPeakHits)
                {
                    fragHitMap.Add(rt, peakHit.pid, peakHit.start, peakHit.stop, peakHit.type);
                }
            }
        }

        /// <summary>
        /// Stores the FragmentHitMap with the associated peaks, given a lookup into the fragment index (bins), for all known matches to existing peptide fragments.
        /// </summary>
        protected void StoreLinkedFragPeakHits(double rt, HashMassIndex<(int pid, int start, int stop, ReductionIonType type)> fragIndex, FragmentHitMap fragHitMap, IEnumerable<int> bins, Dictionary<int,Protein> idProteinMap, CrossLinker xl, char[] bindingSites)
        {
            // Like StoreFragPeakHits, but an entry is recorded only if its span contains one of
            // the given binding sites.
            foreach (var bin in bins)
            {
                var fragPeakHits = fragIndex.GetValues(bin);
                if (fragPeakHits == null)
                {
                    continue;
                }
                foreach (var peakHit in fragPeakHits)
                {
                    // Index spans are 1-based and inclusive, so start 3 and stop 7 give
                    // Substring(2, 5), residues 3 to 7.
                    var peptideSequence = idProteinMap[peakHit.pid].Sequence.Substring(peakHit.start - 1, 1 + peakHit.stop - peakHit.start).ToCharArray();
                    // Terminal flags: the span touches the protein N-terminus when it starts at
                    // residue 1, and the C-terminus when it ends at the last residue.
                    var nTermPresent = peakHit.start == 1;
                    // Forward ions are treated as N-terminal and other ions as C-terminal; parent
                    // ions count as both.
                    var isNTerm = FragmentHitMap.IsForward(peakHit.type) || FragmentHitMap.IsParentType(peakHit.type);
                    var cTermPresent = peakHit.stop == idProteinMap[peakHit.pid].Sequence.Length;
                    var isCTerm = !FragmentHitMap.IsForward(peakHit.type) || FragmentHitMap.IsParentType(peakHit.type);
                    // Crosslinker terminal permissions that are null count as allowed.
                    if (!ExperimentalCrossLinkUtility.AnySites(peptideSequence, nTermPresent, isNTerm, cTermPresent, isCTerm, bindingSites, xl.CanBeLinkedToPeptideNTerminalResidue ?? true, xl.CanBeLinkedToPeptideCTerminalResidue ??true, xl.CanBeLinkedToProteinNTerminal ?? true, xl.CanBeLinkedToProteinCTerminal ?? true, true))
                    {
                        continue;
                    }
                    fragHitMap.Add(rt, peakHit.pid, peakHit.start, peakHit.stop, peakHit.type);
                }
            }
        }
    }
}
