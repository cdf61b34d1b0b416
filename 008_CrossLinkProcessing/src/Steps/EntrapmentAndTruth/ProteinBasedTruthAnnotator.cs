/*
 * Reads a ground-truth CSV of protein pairs into a symmetric map from each protein key to the keys
 * it is paired with, then answers truth queries for results at every level by reducing them to
 * proteins. Peptides, run results, groups, sites and residue pairs resolve through a cross-linked
 * peptide to its alpha and beta proteins. A protein is true when its key is in the map, and a pair
 * also needs the partner listed in the alpha's set. Load clears and rebuilds the map, so
 * membership checks made before it find nothing.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;
using CsvHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ObriRia.Core.Domain;
using SelvaTor.Core.Processing;

namespace CrossLink.Processing.Steps.EntrapmentAndTruth
{
    /// <summary>
    /// MEF exports the class both as itself and as a processing step; the shared policy gives one
    /// instance per container, so every importer sees the same loaded map.
    /// </summary>
    [Export]
    [Export(typeof(IProcessingStep))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ProteinBasedTruthAnnotator : ProcessingStepBase, IEntrapmentDatabaseAnnotator
    {
        private string _pathToGT;

        // Protein_A -> {Protein_B1, Protein_B2, ..., Protein_Bn}
        [Browsable(false)]
        public ConcurrentDictionary<string, HashSet<string>> ProteinInteractions { get; }

        public override string TooltipMarkdown
        {
            get
            {
                return
@"
*Configuration for annotating matches according to a custom protein-level ground truth.*

---

### **Extract accession from name:** ###
If checked, protein names will be parsed for their accession code, and the accession code will be used for comparison. That is, if the ground truth file contains Accessions, rather than complete names, check this box.

### **Path to ground-truth csv file:** ###
The absolute path to the ground truth csv file. This csv file should have two columns: Protein 1 | Protein 2, where each row indicates a plausible protein-protein interaction. To specify proteins individually, set Protein 1 and Protein 2 to the same entry.
";

            }
        }

        [Browsable(false)]
        public override string Name { get; set; } = "Protein Ground Truth Validator";

        [ImportingConstructor]
        public ProteinBasedTruthAnnotator()
        {
            // The map is created once here and never replaced; Load empties it in place, so
            // references to ProteinInteractions stay current.
            ProteinInteractions = new ConcurrentDictionary<string, HashSet<string>>();
        }

        /// <summary>
        /// GetKey applies this flag on every query, but Load stores CSV cells as written, so the
        /// file must hold accessions when this is on and full names when it is off.
        /// </summary>
        [PersistentParameter]
        [DisplayName("Extract accession from name")]
        public bool ExtractAccession
        {
            get { return _extractAccession; }
            set { _extractAccession = value; NotifyPropertyChanged(() => ExtractAccession); }
        }
        private bool _extractAccession;

        [PersistentParameter]
        [DisplayName("Path to ground-truth csv file")]
        public string GroundTruthPath
        {
            get { return _pathToGT; }
            set { _pathToGT = value; NotifyPropertyChanged(() => GroundTruthPath); }
        }

        /// <summary>
        /// Maps one protein key to its partners' keys in one direction only, so partners get no
        /// entry pointing back. If the key exists, TryAdd fails and GetOrAdd returns the stored
        /// set, into which the new keys are merged under a lock because HashSet is not thread-safe.
        /// </summary>
        public void Add(Protein keyProtein, IEnumerable<Protein> friends)
        {
            string key = GetKey(keyProtein);
            var associates = new HashSet<string>(friends.Select(p => GetKey(p)));

            if (!ProteinInteractions.TryAdd(key, associates))
            {
                HashSet<string> proteinAssociations = ProteinInteractions.GetOrAdd(key, associates);
                foreach (string a in associates)
                {
                    lock (proteinAssociations)
                    {
                        proteinAssociations.Add(a);
                    }
                }
            }
        }

        /// <summary>
        /// Records a CSV row in both directions: (P1, P2) gives P1 → {P2} and P2 → {P1}, and a row
        /// (P1, P1) makes P1 a key listing itself, which marks a single protein true. An empty side
        /// gets no key but is still added to the other side's set, so (P1, "") still makes P1
        /// known.
        /// </summary>
        public void Add(string alpha, string beta)
        {
            if (!string.IsNullOrEmpty(alpha))
            {
                var associates = ProteinInteractions.GetOrAdd(alpha, (string k) => new HashSet<string>());
                lock (associates)
                {
                    associates.Add(beta);
                }
            }

            if (!string.IsNullOrEmpty(beta))
            {
                var associates = ProteinInteractions.GetOrAdd(beta, (string k) => new HashSet<string>());
                lock (associates)
                {
                    associates.Add(alpha);
                }

            }
        }

        /// <summary>
        /// Header cells that mark the alpha column; HashSet's default comparer is ordinal and
        /// case-sensitive, so a cell must match an entry exactly, including surrounding spaces.
        /// </summary>
        private static HashSet<string> Protein1CellNames = new HashSet<string>(new List<string>()
        {
            "Protein1",
            "Protein 1",
            "protein1",
            "protein 1",
            "Alpha Protein",
            "alpha protein",
            "Protein1_UniProt_Accession"
        });
        private static HashSet<string> Protein2CellNames = new HashSet<string>(new List<string>()
        {
            "Protein2",
            "Protein 2",
            "protein2",
            "protein 2",
            "Beta Protein",
            "beta protein",
            "Protein2_UniProt_Accession"
        });

        /// <summary>
        /// Assumer csv format to be:
        /// Protein 1,Protein 2
        /// pname,pname2
        /// </summary>
        public void Load()
        {
            // Columns default to the first two, which are used when the header names neither side.
            int col1 = 0;
            int col2 = 1;

            // Clearing first makes a repeated Load replace earlier truth rather than merge with
            // it.
            ProteinInteractions.Clear();

            bool isHeader = true;
            // The first non-blank line is always taken as the header, even if it holds data; blank
            // lines anywhere are skipped.
            foreach (var line in File.ReadLines(_pathToGT))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var cells = line.Split(new char[] { ',' });
                if (isHeader)
                {
                    // Search for the correct columns
                    for (int i = 0; i < cells.Length; i++)
                    {
                        if (Protein1CellNames.Contains(cells[i]))
                            col1 = i;
                        else if (Protein2CellNames.Contains(cells[i]))
                            col2 = i;
                    }

                    isHeader = false;
                    continue;
                }
                else
                {
                    // Values are trimmed but header cells are not; a row with fewer cells than the
                    // chosen column index throws IndexOutOfRangeException.
                    Add(cells[col1].Trim(), cells[col2].Trim());
                }
            }
        }

        /// <summary>
        /// The cross-linker and digestion are ignored; truth comes only from the CSV.
        /// </summary>
        public void Load(CrossLinker xl, Digestion digest)
        {
            Load();
        }

        /// <summary>
        /// Only A's membership counts when there is no B or both sides share a full name (names,
        /// not keys, are compared). Otherwise both must be known and B must be in A's set. The
        /// indexer would throw for an unknown A, but &amp;&amp; stops at aTrue first. For pairs
        /// loaded from the CSV, (A, B) and (B, A) give the same verdict.
        /// </summary>
        public bool IsTrue(ProteinProteinInteraction obs)
        {
            bool aTrue = IsAlphaTrue(obs);

            if (obs.B == null || obs.A.Name == obs.B.Name)
                return aTrue;

            // I like B to be subordinate to A, in that A shouldn't be invalid unless B already is
            return aTrue && IsBetaTrue(obs) && (ProteinInteractions[GetKey(obs.A)].Contains(GetKey(obs.B)));
        }

        public bool IsAlphaTrue(ProteinProteinInteraction obs)
        {
            return ProteinInteractions.ContainsKey(GetKey(obs.A));
        }

        public bool IsBetaTrue(ProteinProteinInteraction obs)
        {
            return ProteinInteractions.ContainsKey(GetKey(obs.B));
        }

        /// <summary>
        /// Same rule as for interactions, reading the alpha and beta peptides' proteins.
        /// </summary>
        public bool IsTrue(CrossLinkPeptide obs)
        {
            bool aTrue = IsAlphaTrue(obs);

            if (obs.BetaPeptide == null || obs.BetaPeptide.Protein.Name == obs.AlphaPeptide.Protein.Name)
                return aTrue;

            // I like B to be subordinate to A, in that A shouldn't be invalid unless B already is
            return aTrue && IsBetaTrue(obs) && (ProteinInteractions[GetKey(obs.AlphaPeptide.Protein)].Contains(GetKey(obs.BetaPeptide.Protein)));
        }

        public bool IsAlphaTrue(CrossLinkPeptide obs)
        {
            return ProteinInteractions.ContainsKey(GetKey(obs.AlphaPeptide.Protein));
        }

        /// <summary>
        /// A peptide with no beta counts as beta-true, unlike the alpha check.
        /// </summary>
        public bool IsBetaTrue(CrossLinkPeptide obs)
        {
            return obs.BetaPeptide == null || ProteinInteractions.ContainsKey(GetKey(obs.BetaPeptide.Protein));
        }

        /// <summary>
        /// Run results, groups and sites all delegate to the cross-linked peptide, a group through
        /// its representative run result.
        /// </summary>
        public bool IsTrue(RunResult obs)
        {
            return IsTrue(obs.LinkedPeptide);
        }

        public bool IsAlphaTrue(RunResult obs)
        {
            return IsAlphaTrue(obs.LinkedPeptide);
        }

        public bool IsBetaTrue(RunResult obs)
        {
            return IsBetaTrue(obs.LinkedPeptide);
        }

        public bool IsTrue(RunResultGroup obs)
        {
            return IsTrue(obs.RepresentativeRunResult);
        }

        public bool IsAlphaTrue(RunResultGroup obs)
        {
            return IsAlphaTrue(obs.RepresentativeRunResult);
        }

        public bool IsBetaTrue(RunResultGroup obs)
        {
            return IsBetaTrue(obs.RepresentativeRunResult);
        }

        public bool IsTrue(CrossLinkSite obs)
        {
            return IsTrue(obs.LinkedPeptide);
        }

        public bool IsAlphaTrue(CrossLinkSite obs)
        {
            return IsAlphaTrue(obs.LinkedPeptide);
        }

        public bool IsBetaTrue(CrossLinkSite obs)
        {
            return IsBetaTrue(obs.LinkedPeptide);
        }

        /// <summary>
        /// Judged by the first supporting run result only, so Support must be non-empty; later
        /// supports are not checked.
        /// </summary>
        public bool IsTrue(UniqueResiduePair obs)
        {
            return IsTrue(obs.Support[0].Item1.RunResult.LinkedPeptide);
        }

        public bool IsAlphaTrue(UniqueResiduePair obs)
        {
            return IsAlphaTrue(obs.Support[0].Item1.RunResult.LinkedPeptide);
        }

        public bool IsBetaTrue(UniqueResiduePair obs)
        {
            return IsBetaTrue(obs.Support[0].Item1.RunResult.LinkedPeptide);
        }
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }

        /// <summary>
        /// With ExtractAccession on and a '|' in the name, the key is the second '|' field trimmed,
        /// so "db|ACC1|ENTRY" gives "ACC1"; otherwise the full name is the key.
        /// </summary>
        public string GetKey(Protein p)
        {
            if (!ExtractAccession || !p.Name.Contains("|"))
                return p.Name;

            return p.Name.Split('|')[1].Trim();
        }

        /// <summary>
        /// Judged through whichever overload matches the interaction's export wrapper.
        /// </summary>
        public bool IsTrue(PPI obs)
        {
            return IsTrue(obs.ToExportWrapper());
        }

        public bool IsAlphaTrue(PPI obs)
        {
            return IsAlphaTrue(obs.ToExportWrapper());
        }

        public bool IsBetaTrue(PPI obs)
        {
            return IsBetaTrue(obs.ToExportWrapper());
        }

        /// <summary>
        /// Unlike the Protein overload, a decoy unique protein is never true here even if its key
        /// is listed; the alpha and beta forms reuse this check.
        /// </summary>
        public bool IsTrue(UniqueProtein obs)
        {
            return !obs.Protein.IsDecoy && ProteinInteractions.ContainsKey(GetKey(obs.Protein));
        }

        public bool IsAlphaTrue(UniqueProtein obs)
        {
            return IsTrue(obs);
        }

        public bool IsBetaTrue(UniqueProtein obs)
        {
            return IsTrue(obs);
        }

        /// <summary>
        /// For a bare protein all three checks are the same membership test; partners are not
        /// consulted.
        /// </summary>
        public bool IsTrue(Protein p)
        {
            return ProteinInteractions.ContainsKey(GetKey(p));
        }

        public bool IsAlphaTrue(Protein p)
        {
            return ProteinInteractions.ContainsKey(GetKey(p));
        }

        public bool IsBetaTrue(Protein p)
        {
            return ProteinInteractions.ContainsKey(GetKey(p));
        }

        /// <summary>
        /// A peptide is judged by its protein alone.
        /// </summary>
        public bool IsTrue(Peptide obs)
        {
            return IsTrue(obs.Protein);
        }

        public bool IsAlphaTrue(Peptide obs)
        {
            return IsTrue(obs.Protein);
        }

        public bool IsBetaTrue(Peptide obs)
        {
            return IsTrue(obs.Protein);
        }
    }
}
