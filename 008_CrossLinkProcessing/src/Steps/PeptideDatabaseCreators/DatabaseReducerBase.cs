/*
 * Builds a peptide library for cross-link searching and scores matches against it. A protein list
 * is digested with a named digestion looked up through the service locator, optionally with decoys
 * appended first. The digest is passed through ProteinUtility.FilterDecoys and can then be
 * "squashed". Squashing groups peptides by sequence plus ordered modification sites and records,
 * on each peptide of a shared group, the other proteins it also comes from. Scoring helpers turn
 * an E-value-style score into a percentage of library size and test it against a threshold.
 * CrossLinkGenerator must be assigned before peptides are requested, and subclasses supply
 * CreatePeptideDatabase.
 */
using CrossLink.Core;
using CrossLink.Core.Domain;
using CrossLink.Processing.Algorithms;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    /// <summary>
    /// Shared settings and digestion logic for peptide-database creators; only
    /// CreatePeptideDatabase is left for subclasses to implement.
    /// </summary>
    public abstract class DatabaseReducerBase : ProcessingStepBase, IPeptideDatabaseCreator
    {
        protected readonly IServiceLocator _serviceLocator;

        /// <summary>
        /// Defaults to charges 1 and 2; only subclasses can replace the list.
        /// </summary>
        [Browsable(false)]
        public List<int> ChargeStates { get; protected set; } = new List<int> { 1, 2 };

        private bool _deisotoped = false;

        private bool _includeDecoys = true;
        private int _fragmentCountThreshold = 2;
        private bool _mipOnly = true;
        private bool _squashIsoformPeptides = true;
        private int _minSize = 5;
        private int _maxSize = 60;
        private double _percentEvalueThreshold = 99;
        private string _digestionName = string.Empty;


        /// <summary>
        /// Defaults the digestion to the Name of the first registered NaiveTrypsinDigestion,
        /// falling back to "Unspecific" when none is registered or its name is empty.
        /// </summary>
        public DatabaseReducerBase(IServiceLocator serviceLocator) : base()
        {
            _serviceLocator = serviceLocator;

            _digestionName = serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item is NaiveTrypsinDigestion)?.Name ?? string.Empty;
            if (string.IsNullOrEmpty(_digestionName))
                _digestionName = "Unspecific";
        }

        /// <summary>
        /// Copies only the locator, squash flag, digestion name and size limits; every other
        /// setting keeps its field initializer (decoys on, fragment threshold 2, E-threshold 99).
        /// </summary>
        public DatabaseReducerBase(DatabaseReducerBase g)
        {
            _serviceLocator = g._serviceLocator;

            this._squashIsoformPeptides = g.SquashIsoformPeptides;
            // Assigns the field directly, so the label remapping in the DigestionName setter is
            // not applied again.
            this._digestionName = g.DigestionName;
            this._minSize = g.MinSize;
            this._maxSize = g.MaxSize;
        }

        [Browsable(false)]
        public StringBuilder Log { get; set; }

        [Browsable(false)]
        public string ReductionMapSaveDirectory { get; set; }

        [Browsable(false)]
        public ICrossLinkPeptideGenerator CrossLinkGenerator { get; set; }


        /// <summary>
        /// Static and mutable, so any change is seen by every instance; precursor tolerance is set
        /// to double.MaxValue with MS level "2".
        /// </summary>
        public static DataExtractionSettings MS2ExtractionSettings = new DataExtractionSettings { PrecursorMassTolerance = double.MaxValue, MSLevel = "2" };

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }



        [Browsable(false)]
        [AdvancedProcessingParameter]
        [Category("Complexity Constraints")]
        [DisplayName("% E-Threshold (% Library Size)")]

        public virtual double PercentEThreshold
        {
            get { return _percentEvalueThreshold; }
            // Clamps into (0, 100]: for example -5 becomes 0.0000000001 and 150 becomes 100.
            set
            {
                _percentEvalueThreshold = value;
                if (_percentEvalueThreshold < 0) _percentEvalueThreshold = 0.0000000001;
                if (_percentEvalueThreshold > 100) _percentEvalueThreshold = 100;

                NotifyPropertyChanged(() => PercentEThreshold);
            }
        }

        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Category("Complexity Constraints")]
        [DisplayName("Minimum Fragment Count")]
        [Browsable(false)]

        public virtual int FragmentCountThreshold
        {
            get { return _fragmentCountThreshold; }
            // Negative values become 0; PassesEThreshold rejects any match whose Y is below this
            // value.
            set
            {
                _fragmentCountThreshold = value;
                if (_fragmentCountThreshold < 0) _fragmentCountThreshold = 0;

                NotifyPropertyChanged(() => FragmentCountThreshold);
            }
        }

        [PersistentParameter]
        [Browsable(false)]
        public bool MIPOnly
        {
            get { return _mipOnly; }
            set
            {
                _mipOnly = value;

                NotifyPropertyChanged(() => MIPOnly);
            }
        }

        [PersistentParameter]
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [DisplayName("De-isotoped MS2")]
        [Description("Provided data has been de-isotoped")]
        public bool DeIsotopedData
        {
            get { return _deisotoped; }
            set
            {
                _deisotoped = value;

                NotifyPropertyChanged(() => DeIsotopedData);
            }
        }

        /// <summary>
        /// String value of the name of the digestion to use
        /// </summary>
        [PersistentParameter]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ItemsSource(typeof(DigestionItemsSource))]
        [DisplayName("Digestion")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(1)]
        public virtual string DigestionName
        {
            get { return _digestionName; }
            // Display labels are mapped to the Name of the registered Digestion of the matching
            // type. "Trypsin" and "Trypsin (Expasy)" both resolve to TrypsinDigestion. When that
            // type is not registered, the stored name becomes string.Empty. Any other value is
            // stored unchanged. The lookup in GetIndividualPeptidesForCrossLinking matches on this
            // exact name.
            set
            {
                if (value == "Trypsin")
                {
                    _digestionName = _serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item is TrypsinDigestion)?.Name ?? string.Empty;
                }
                else if (value == "Trypsin (Naive)")
                {
                    _digestionName = _serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item is NaiveTrypsinDigestion)?.Name ?? string.Empty;
                }
                else if (value == "Trypsin(Semi - Specific)")
                {
                    _digestionName = _serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item is SemiSpecificTrypsinDigestion)?.Name ?? string.Empty;
                }
                else if (value == "Trypsin (Expasy)")
                {
                    _digestionName = _serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item is TrypsinDigestion)?.Name ?? string.Empty;
                }
                else
                {
                    _digestionName = value;
                }

                NotifyPropertyChanged(() => DigestionName);
            }
        }

        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [DisplayName("Include Decoys")]
        public bool CreateDecoys
        {
            get { return _includeDecoys; }
            set
            {
                _includeDecoys = value;

                NotifyPropertyChanged(() => CreateDecoys);
            }
        }

        [PersistentParameter]
        [DisplayName("Minimum Peptide Length")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(8)]
        public virtual int MinSize
        {
            get { return _minSize; }
            set
            {
                // Raised to at least 3; neither size setter compares against the other limit.
                _minSize = value;
                if (_minSize < 3) _minSize = 3;

                NotifyPropertyChanged(() => MinSize);
            }
        }

        [PersistentParameter]
        [DisplayName("Maximum Peptide Length")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.PropertyOrder(9)]
        public virtual int MaxSize
        {
            get { return _maxSize; }
            set
            {
                // Raised to at least 1.
                _maxSize = value;
                if (_maxSize < 1) _maxSize = 1;

                NotifyPropertyChanged(() => MaxSize);
            }
        }

        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [DisplayName("Squash Ambiguous Peptides")]
        public virtual bool SquashIsoformPeptides
        {
            get { return _squashIsoformPeptides; }
            set
            {
                _squashIsoformPeptides = value;

                NotifyPropertyChanged(() => SquashIsoformPeptides);
            }
        }


        /// <summary>
        /// Each protein includes a list of Peptides
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<Peptide> GetIndividualPeptidesForCrossLinking(IEnumerable<Protein> proteins, IEnumerable<AminoAcidModificationRule> aminoAcidModifications, bool? createDecoyOverride = null, bool? squashIsoformsOverride = null)
        {
            // Because this is an iterator method, none of the body, including the checks that
            // throw, runs until the caller starts enumerating. ToList makes a fresh list, so
            // decoys appended below do not change the caller's sequence.
            List<Protein> proteinList = proteins.ToList();
            List<AminoAcidModificationRule> aaMods = aminoAcidModifications.ToList();

            var inputProteins = proteinList;
            var inputAAmods = aaMods;

            // Matches on exact Name; if nothing matches, an ArgumentException is thrown at the
            // first enumeration.
            Digestion digestion = _serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item.Name == this.DigestionName);
            if (digestion == null)
                throw new ArgumentException("Service locator cannot find digestion instance with name '" + DigestionName + "'.");

            // MaxMassRange and MaxCharge are read from this generator below, so it must be set
            // first.
            if (CrossLinkGenerator == null)
                throw new ArgumentException("CrossLinkPeptideGenerator reference missing from LinearPeptideDatabaseCreator");

            // Ensures that Peptide.Charge is not set
            digestion.MinPeptideCharge = 1;
            digestion.MaxPeptideCharge = 1;
            digestion.MinMassCharge = 0;
            // The settings are written onto the Digestion instance returned by the locator. The
            // upper mass bound is MaxMassRange × MaxCharge, for example 5000 × 4 = 20000.
            digestion.MaxMassCharge = this.CrossLinkGenerator.MaxMassRange * this.CrossLinkGenerator.MaxCharge;
            digestion.MinPeptideSize = this.MinSize;
            digestion.MaxPeptideSize = this.MaxSize;


            IEnumerable<Peptide> peps;

            // A non-null override wins over the CreateDecoys setting; for example, false skips
            // decoys even when CreateDecoys is true.
            if (createDecoyOverride ?? this.CreateDecoys)
            {
                // Append the Decoy sequences to the end of the list
                inputProteins.AddRange(ProteinUtility.CreateDecoys(inputProteins, Constants.DecoyPrefix, digestion).ToList());
            }

            // Digests targets plus any appended decoys, then hands the result to FilterDecoys
            // before any squashing.
            peps = ProteinUtility.FilterDecoys(ProteinUtility.DigestProteinsAndAssignModifications(inputProteins,
                                                                inputAAmods,
                                                                digestion,
                                                                int.MaxValue,
                                                                int.MaxValue));


            // Squashing materializes the whole digest into a list; without it, peptides stream
            // lazily from the digest.
            if (squashIsoformsOverride ?? this.SquashIsoformPeptides)
                peps = this.SquashAmbiguousPeptides(peps, _serviceLocator);

            foreach (var p in peps)
            {
                // Positive Ids of decoys are negated, for example 42 becomes -42, so the sign
                // marks decoys; Ids already zero or negative are left as they are. Enumerating the
                // result twice repeats the whole digestion.
                if (p.IsDecoy && p.Id > 0)
                    p.Id = -p.Id;
                yield return p;
            }

        }

        /// <summary>
        /// Each protein includes a list of Peptides
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<Peptide> GetIndividualPeptidesForCrossLinking(BackgroundWorker bw, ParallelOptions po, IEnumerable<Protein> proteins, IEnumerable<AminoAcidModificationRule> aminoAcidModifications,
                                                                                bool? createDecoyOverride = null, bool? squashIsoformsOverride = null)
        {
            // Same pipeline as the overload above; only the digest call differs, and it receives
            // the worker and parallel options.
            List<Protein> proteinList = proteins.ToList();
            List<AminoAcidModificationRule> aaMods = aminoAcidModifications.ToList();

            var inputProteins = proteinList;
            var inputAAmods = aaMods;

            Digestion digestion = _serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item.Name == this.DigestionName);
            if (digestion == null)
                throw new ArgumentException("Service locator cannot find digestion instance with name '" + DigestionName + "'.");

            if (CrossLinkGenerator == null)
                throw new ArgumentException("CrossLinkPeptideGenerator reference missing from LinearPeptideDatabaseCreator");

            // Ensures that Peptide.Charge is not set
            digestion.MinPeptideCharge = 1;
            digestion.MaxPeptideCharge = 1;
            digestion.MinMassCharge = 0;
            digestion.MaxMassCharge = this.CrossLinkGenerator.MaxMassRange * this.CrossLinkGenerator.MaxCharge;
            digestion.MinPeptideSize = this.MinSize;
            digestion.MaxPeptideSize = this.MaxSize;


            IEnumerable<Peptide> peps;

            if (createDecoyOverride ?? this.CreateDecoys)
            {
                // Append the Decoy sequences to the end of the list
                inputProteins.AddRange(ProteinUtility.CreateDecoys(inputProteins, Constants.DecoyPrefix, digestion).ToList());
            }

            // The worker and parallel options are forwarded only to this digest call; decoy
            // creation and squashing do not use them.
            peps = ProteinUtility.FilterDecoys(ProteinUtility.DigestProteinsAndAssignModificationsWithoutDeterministicIDs(bw, po, inputProteins,
                                                                inputAAmods,
                                                                digestion,
                                                                int.MaxValue,
                                                                int.MaxValue));


            if (squashIsoformsOverride ?? this.SquashIsoformPeptides)
                peps = this.SquashAmbiguousPeptides(peps, _serviceLocator);

            foreach (var p in peps)
            {
                if (p.IsDecoy && p.Id > 0)
                    p.Id = -p.Id;
                yield return p;
            }

        }


        /// <summary>
        /// Groups peptides by modified sequence and records the alternative proteins of ambiguous peptides.
        /// </summary>
        /// <param name="pepSeq"></param>
        public virtual List<Peptide> SquashAmbiguousPeptides(IEnumerable<Peptide> pepSeq, IServiceLocator serviceLocator = null)
        {
            // Groups by HashableModSites key first, then annotates each group in parallel.
            var modMap = AggregatePeptidesByModdedSequence(pepSeq);
            return SquashAmbiguousPeptides(modMap);
        }

        public virtual List<Peptide> SquashAmbiguousPeptides(IDictionary<string, List<Peptide>> modMap, IServiceLocator serviceLocator = null)
        {
            // Groups are processed concurrently, so every append to the shared list is made under
            // filteredLock, and output order varies between runs.
            object filteredLock = new object();
            var filteredPeptides = new List<Peptide>();

            Parallel.ForEach(modMap, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (kvp) =>
            {
                // Null or empty groups contribute nothing.
                if (kvp.Value == null || kvp.Value.Count < 1) return;

                // A peptide with a unique key is kept as is, and its AlternativeProteinIsoforms is
                // left untouched.
                if (kvp.Value.Count == 1)
                {
                    lock (filteredLock)
                    {
                        filteredPeptides.Add(kvp.Value.First());
                    }

                    return;
                }
                // Keeps the first Protein seen for each distinct name, so proteins sharing a name
                // count once.
                List<Protein> seenProteins = kvp.Value.Select(f => f.Protein)
                    .DistinctBy(pr => pr.Name).ToList();

                // No peptide is dropped here: each one in the group is added, so the output is as
                // long as the input and only alternatives are filled in.
                foreach (var p in kvp.Value)
                {
                    {
                        // Peptides of labelled proteins are kept without alternatives being
                        // assigned.
                        if (p.Protein.IsLabelled)
                        {
                            lock (filteredLock)
                            {
                                filteredPeptides.Add(p);
                            }
                            continue;
                        }

                        // Example: a group drawn from proteins named A, B and C gives the peptide
                        // from B the list [A, C].
                        p.AlternativeProteinIsoforms = seenProteins.Where(pr => pr != p.Protein).ToList(); // (same modified peptide associated with this protein)

                        lock (filteredLock)
                        {
                            filteredPeptides.Add(p);
                        }
                    }
                }
            });

            return filteredPeptides.ToList();
        }

        /// <summary>
        /// Same rules as the parallel version, applied in dictionary enumeration order, so the
        /// output order is stable for a given map.
        /// </summary>
        public virtual List<Peptide> SquashAmbiguousPeptidesSingleThread(IDictionary<string, List<Peptide>> modMap, IServiceLocator serviceLocator = null)
        {
            object filteredLock = new object();
            var filteredPeptides = new List<Peptide>();

            foreach (var kvp in modMap)
            {
                if (kvp.Value == null || kvp.Value.Count < 1) continue;

                if (kvp.Value.Count == 1)
                {
                    filteredPeptides.Add(kvp.Value.First());
                    continue;
                }
                List<Protein> seenProteins = kvp.Value.Select(p => p.Protein)
                    .DistinctBy(pr => pr.Name).ToList();

                foreach (var p in kvp.Value)
                {
                    {
                        if (p.Protein.IsLabelled)
                        {
                            filteredPeptides.Add(p);
                            continue;
                        }

                        p.AlternativeProteinIsoforms = seenProteins.Where(pr => pr != p.Protein).ToList(); // (same modified peptide associated with this protein)

                        filteredPeptides.Add(p);
                    }
                }
            }

            return filteredPeptides.ToList();
        }


        /// <summary>
        /// Creates a hashable string to characterize a peptide (sequence and mod sites and types)
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private static string HashableModSites(Peptide p)
        {
            // Sites are ordered by position, so list order does not change the key; for example,
            // sites (7, Oxidation) and (2, Phospho) give "_2_Phospho__7_Oxidation_".
            return string.Join("", p.ElementalModificationSites.OrderBy(t => t.Item1).Select(t => $"_{t.Item1}_{t.Item2.Title}_"));
        }

        /// <summary>
        /// Aggregates peptides that have the same amino acid sequence and the same modification site(s)
        /// </summary>
        /// <param name="pepSeq"></param>
        /// <returns></returns>
        protected static IDictionary<string, List<Peptide>> AggregatePeptidesByModdedSequence(IEnumerable<Peptide> pepSeq)
        {
            // The key is the sequence, "_" and the site string; an unmodified peptide gives a key
            // such as "PEPTIDEK_".
            ConcurrentDictionary<string, List<Peptide>> peptides = new ConcurrentDictionary<string, List<Peptide>>();
            Parallel.ForEach(pepSeq, GlobalPerformanceSettings.Default.PForOptions, (p) =>
            {
                string key = p.Sequence + "_" + HashableModSites(p);
                // Under contention, GetOrAdd may build a spare list that is then discarded, but
                // every thread receives the one list stored for the key.
                List<Peptide> peps = peptides.GetOrAdd(key, new List<Peptide>());
                // List<T> is not thread-safe, so adds are serialized per group; the order of
                // peptides inside a group still depends on thread timing.
                lock (peps)
                {
                    peps.Add(p);
                }
            });

            return peptides;
        }

        public virtual (bool, double) PassesEThreshold(ReductionScoringTuple match, int Npeptides, double toleranceAt1000MZ)
        {
            // Uses the instance's PercentEThreshold as the cut-off.
            return PassesEThreshold(match, Npeptides, toleranceAt1000MZ, this.PercentEThreshold);
        }

        public virtual (bool, double) PassesEThreshold(ReductionScoringTuple match, int Npeptides, double toleranceAt1000MZ, double percentEThreshold)
        {
            // Too few fragments fails at once without computing a score; the second value is then
            // Npeptides itself.
            if (match.Y < this.FragmentCountThreshold)
                return (false, Npeptides);


            // The m/z range passed in is the fixed MZRangeOMSSA of 1200.
            double eabScore = XLinkAlgorithm.EabScore(false, Npeptides, match.Y, match.H, match.V, toleranceAt1000MZ, MZRangeOMSSA);
            // The score is turned into a percentage of the library size. For example, a score of
            // 50 with 1000 peptides gives 5 percent. The check passes when this percentage is
            // below the threshold (smaller E-values are better).
            eabScore = 100 * eabScore / Npeptides;

            // With Npeptides of 0, double division gives infinity or NaN instead of throwing, and
            // both fail the < test.
            return (eabScore < percentEThreshold, eabScore);
        }
        public const double MZRangeOMSSA = 1200;

        /// <summary>
        /// Returns peptides keyed by int, each with its (retention time, E-value) matches, plus an
        /// event count.
        /// </summary>
        public abstract (IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptides, int events) CreatePeptideDatabase(BackgroundWorker bw, Experiment exp, IRun run, ICrossLinkPeptideGenerator pg, MSDataTools ms2Tools);
    }
}
