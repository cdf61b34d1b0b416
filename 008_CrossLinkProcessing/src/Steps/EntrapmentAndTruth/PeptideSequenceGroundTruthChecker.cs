/*
 * Decides whether matches are true against a ground truth built from a peptide CSV with sequence
 * and group columns, plus a protein-level checker. A Load call clears and refills two
 * sequence-keyed dictionaries: SequenceGroups maps linkable sequences to their group names, and
 * AdditionalFreePeptideSequenceGroups holds sequences that count only as monomeric (FREE) matches.
 * Each crosslink check first asks the protein checker and then looks the sequences up; a
 * two-peptide match must also have sequences that share a group. Run results, groups, sites and
 * residue pairs reduce to their linked peptide, while protein-level types go straight to the
 * protein checker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using NFX;

namespace CrossLink.Processing.Steps.EntrapmentAndTruth
{
    /// <summary>
    /// The part is shared, so SequenceGroups and AdditionalFreePeptideSequenceGroups are cleared
    /// and refilled by every Load call on the same instance.
    /// </summary>
    [Export]
    [Export(typeof(IProcessingStep))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PeptideSequenceGroundTruthChecker : ProcessingStepBase, IEntrapmentDatabaseAnnotator,
        IGroundTruther<Peptide>,
        IGroundTruther<CrossLinkPeptide>,
        IGroundTruther<RunResult>,
        IGroundTruther<RunResultGroup>,
        IGroundTruther<CrossLinkSite>,
        IGroundTruther<UniqueProtein>,
        IGroundTruther<UniqueResiduePair>,
        IGroundTruther<ProteinProteinInteraction>,
        IGroundTruther<PPI>
    {
        [Browsable(false)]
        public override string Name { get; set; } = "Peptide Ground Truther";

        /// <summary>
        /// Keyed by the upper-cased, trimmed CSV sequence, and also by digestion products after the
        /// two-argument Load; the set holds every group name the sequence appeared under, so one
        /// sequence can belong to several groups.
        /// </summary>
        [Browsable(false)]
        public ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>> SequenceGroups { get; }

        /// <summary>
        /// Holds sequences from FREE rows; the one-argument Load stores "FREE" in the set, the
        /// two-argument Load leaves the sets empty, and lookups only test whether the key is
        /// present.
        /// </summary>
        [Browsable(false)]
        public ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>> AdditionalFreePeptideSequenceGroups { get; }

        /// <summary>
        /// Owns the protein-level settings: the protein path and accession properties below read
        /// and write straight through to it.
        /// </summary>
        protected ProteinBasedTruthAnnotator ProteinChecker { get; }


        /// <summary>
        /// Has no default value; both Load overloads read this path directly, so it must be set
        /// before either one runs.
        /// </summary>
        private string _pathToGT;

        /// <summary>
        /// All three collections start empty, so every sequence lookup returns false until a Load
        /// has run.
        /// </summary>
        [ImportingConstructor]
        public PeptideSequenceGroundTruthChecker()
        {
            this.SequenceGroups = new ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>>();
            // Created once and kept for the life of the instance; neither Load overload clears it
            // before loading into it or adding entries to it.
            this.ProteinChecker = new ProteinBasedTruthAnnotator();
            this.AdditionalFreePeptideSequenceGroups = new ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>>();
        }

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*Configuration for annotating matches according to a custom protein-level ground truth.*

---
### **Path to peptides ground-truth csv:** ###
Absolute path to a csv file containing Sequence | Group columns, where the group-intersection is considered true (for crosslinks), and sequences present are considered true monomeric matches.

### **Path to proteins ground-truth csv file:** ###
The absolute path to the ground truth csv file. This csv file should have two columns: Protein 1 | Protein 2, where each row indicates a plausible protein-protein interaction. To specify proteins individually, set Protein 1 and Protein 2 to the same entry.

### **Extract accession from name:** ###
If checked, protein names will be parsed for their accession code, and the accession code will be used for comparison. That is, if the ground truth file contains Accessions, rather than complete names, check this box.
";
            }


        }

        [PersistentParameter]
        [DisplayName("Path to peptides ground-truth csv")]
        public string GroundTruthPath
        {
            get
            {
                return this._pathToGT;
            }

            set
            {
                this._pathToGT = value;
                this.NotifyPropertyChanged(() => this.GroundTruthPath);
            }
        }

        /// <summary>
        /// Stored on ProteinChecker itself; a non-empty value makes Load call ProteinChecker.Load
        /// instead of adding the fallback entry.
        /// </summary>
        [PersistentParameter]
        [DisplayName("Path to proteins ground-truth csv")]
        public string ProteinGroundTruthPath
        {
            get
            {
                return this.ProteinChecker.GroundTruthPath;
            }

            set
            {
                this.ProteinChecker.GroundTruthPath = value;
                this.NotifyPropertyChanged(() => this.ProteinGroundTruthPath);
            }
        }

        [PersistentParameter]
        [DisplayName("Extract accession from name")]
        public bool UseProteinAccessions
        {
            get { return this.ProteinChecker.ExtractAccession; }
            set
            {
                this.ProteinChecker.ExtractAccession = value;
                // Raises a change notice for the checker's property as well as for this one.
                this.NotifyPropertyChanged(() => this.ProteinChecker.ExtractAccession);
                this.NotifyPropertyChanged(() => this.UseProteinAccessions);
            }
        }

        /// <summary>
        /// Reads the peptide CSV: the first non-blank line is the header, and every later non-blank
        /// line files one sequence under its group.
        /// </summary>
        public void Load()
        {
            // With no protein path set, one fixed protein paired with itself is added in place of
            // loading a protein file.
            if (!string.IsNullOrEmpty(this.ProteinGroundTruthPath))
            {
                this.ProteinChecker.Load();
            }
            else
            {
                this.ProteinChecker.Add("Cas9", "Cas9");
            }

            // Cleared before reading, so a repeated Load on this shared instance replaces the
            // earlier peptide data rather than merging with it.
            this.SequenceGroups.Clear();
            this.AdditionalFreePeptideSequenceGroups.Clear();

            // These default column positions (group 0, sequence 1) apply when the header names
            // neither column.
            var topology = 0;
            var peptideLoc = 1;
            var first = true;
            foreach (var line in File.ReadLines(this._pathToGT))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // A plain comma split with no quote handling; a row with fewer fields than the
                // larger column index throws IndexOutOfRangeException.
                var split = line.Split(',');
                if (first)
                {
                    for (var i = 0; i < split.Length; i++)
                    {
                        // Header names match exactly and case-sensitively, with no trimming, so "
                        // Group" is not recognised; if a name repeats, the last such column wins.
                        if (split[i] == "Group")
                        {
                            topology = i;
                        }
                        else if (split[i] == "Peptide" || split[i] == "Sequence")
                        {
                            peptideLoc = i;
                        }
                    }

                    first = false;
                }
                else
                {
                    // Example: the header "Sequence,Group" sets peptideLoc to 0 and topology to 1,
                    // so the row " pepTIDEk ,A " stores the key "PEPTIDEK" under group "A".
                    var seq = split[peptideLoc].ToUpper().Trim();
                    // FREE is matched ignoring case, so rows marked "free" or "Free" also go to
                    // the free set.
                    if (split[topology].Trim().EqualsIgnoreCase("FREE"))
                    {
                        this.AdditionalFreePeptideSequenceGroups.GetOrAdd(seq, q => new HashSet<string>()).Add(split[topology].Trim());
                    }
                    else
                    {
                        this.SequenceGroups.GetOrAdd(seq, q => new HashSet<string>()).Add(split[topology].Trim());
                    }

                }
            }
        }

        /// <summary>
        /// Reads the CSV the same way as Load(), but also digests each row's raw sequence cell and
        /// files every product as linkable or free according to the crosslinker's binding sites.
        /// </summary>
        public void Load( CrossLinker xl, Digestion digest ) 
        {
            if (!string.IsNullOrEmpty(this.ProteinGroundTruthPath))
            {
                this.ProteinChecker.Load();
            }
            else
            {
                this.ProteinChecker.Add("Cas9", "Cas9");
            }

            this.SequenceGroups.Clear();
            this.AdditionalFreePeptideSequenceGroups.Clear();

            var topology = 0;
            var peptideLoc = 1;
            var first = true;
            foreach (var line in File.ReadLines(this._pathToGT))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var split = line.Split(',');
                if (first)
                {
                    for (var i = 0; i < split.Length; i++)
                    {
                        if (split[i] == "Group")
                        {
                            topology = i;
                        }
                        else if (split[i] == "Peptide" || split[i] == "Sequence")
                        {
                            peptideLoc = i;
                        }
                    }

                    first = false;
                }
                else
                {
                    var gtJointSequence = split[peptideLoc].ToUpper().Trim();
                    var membership = split[topology].Trim();
                    if (split[topology].Trim().EqualsIgnoreCase("FREE"))
                    {
                        // Unlike the parameterless Load, FREE rows get an empty set here, and
                        // non-FREE keys store the trimmed group text with its original case.
                        this.AdditionalFreePeptideSequenceGroups.GetOrAdd(gtJointSequence, _ => new HashSet<string>());
                    }
                    else
                    {
                        // A sequence listed under several groups collects all of them, which lets
                        // two peptides match through any group they share.
                        this.SequenceGroups.GetOrAdd(gtJointSequence, new HashSet<string>()).Add(membership);
                    }

                    // However, we know many of these samples come from a complete *tryptic* in silico digest of the protein sequence. That means other sequences for the same protein
                    // that derive from the target protein are (in effect) do belong to the ground truth, but aren't seen in the learned PSMs. Because of this, we go ahead and do
                    // the following, so that they don't count as false when creating the PSM dashboard:
                    var digested = digest.Digest(split[peptideLoc]); // All tryptic peptides for this protein
                    // Digests the raw, untrimmed cell; product sequences become keys as the
                    // digester returns them, without upper-casing.
                    foreach (var psmPeptide in digested)
                    {
                        // Do not want to promote consideration of a peptide that doesn't have any place a link could be anywhere in the sequence.
                        var seq = psmPeptide.Sequence.ToCharArray();
                        // Digest products of FREE rows, and those with no linkable site, go to
                        // the free set. Unset crosslinker flags default to peptide N-terminus and
                        // protein N-terminus being linkable, and both C-termini not being linkable.
                        if (membership.EqualsIgnoreCase("FREE") || !ExperimentalCrossLinkUtility.AnySites(seq, false, true, false, true, xl.BindingSites1.Union(xl.BindingSites2).ToArray(), xl.CanBeLinkedToPeptideNTerminalResidue ?? true, xl.CanBeLinkedToPeptideCTerminalResidue ?? false, xl.CanBeLinkedToProteinNTerminal ?? true, xl.CanBeLinkedToProteinCTerminal ?? false, true))
                        {
                            // Free products get an empty set; only their presence as a key
                            // matters.
                            this.AdditionalFreePeptideSequenceGroups.GetOrAdd(psmPeptide.Sequence, _ => new HashSet<string>());
                        }
                        else
                        {
                            // A linkable product of a non-FREE row inherits that row's group, so
                            // sibling peptides of a listed sequence can pair with each other.
                            this.SequenceGroups.GetOrAdd(psmPeptide.Sequence, new HashSet<string>()).Add(membership);
                        }
                    }
                }
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }

        /// <summary>
        /// A single-peptide match is true when its protein check and alpha sequence pass; a
        /// two-peptide match also needs both sequences in SequenceGroups and at least one group in
        /// common. For example, alpha groups {A,B} and beta {B} intersect in B and give true, while
        /// {A} and {C} give false.
        /// </summary>
        public bool IsTrue(CrossLinkPeptide obs)
        {
            if (!this.ProteinChecker.IsTrue(obs))
            {
                return false;
            }

            var trueAlpha = this.IsAlphaTrue(obs);

            if (obs.BetaPeptide == null)
            {
                // technically, this won't be true if we don't build this into PSM reporting...
                return trueAlpha;
            }
            else
            {
                var trueBeta = this.IsBetaTrue(obs);

                // && evaluates left to right, so the group intersection is computed only once
                // trueAlpha and trueBeta are both true.
                return trueAlpha && trueBeta && this.SequenceGroups[obs.AlphaPeptide.Sequence].Intersect(this.SequenceGroups[obs.BetaPeptide.Sequence]).Any();
            }
        }

        public bool IsAlphaTrue(CrossLinkPeptide obs)
        {
            if (!this.ProteinChecker.IsAlphaTrue(obs))
            {
                return false;
            }

            // A sequence known only as FREE satisfies the alpha check only when the match type is
            // SelfLinked.
            return this.SequenceGroups.ContainsKey(obs.AlphaPeptide.Sequence) || (obs.Type == CrossLinkType.SelfLinked && this.AdditionalFreePeptideSequenceGroups.ContainsKey(obs.AlphaPeptide.Sequence));
        }

        public bool IsBetaTrue(CrossLinkPeptide obs)
        {
            if (!this.ProteinChecker.IsBetaTrue(obs))
            {
                return false;
            }

            // A beta peptide must be linkable: a sequence found only in the free set never passes
            // this check.
            return this.SequenceGroups.ContainsKey(obs.BetaPeptide.Sequence);
        }

        /// <summary>
        /// Delegates to the linked peptide; the overloads for groups, sites and residue pairs below
        /// reduce to the same CrossLinkPeptide check.
        /// </summary>
        public bool IsTrue(RunResult obs)
        {
            return this.IsTrue(obs.LinkedPeptide);
        }

        public bool IsAlphaTrue(RunResult obs)
        {
            return this.IsAlphaTrue(obs.LinkedPeptide);
        }

        public bool IsBetaTrue(RunResult obs)
        {
            return this.IsBetaTrue(obs.LinkedPeptide);
        }

        /// <summary>
        /// Uses only the representative run result; the group's other members are not consulted.
        /// </summary>
        public bool IsTrue(RunResultGroup obs)
        {
            return this.IsTrue(obs.RepresentativeRunResult);
        }

        public bool IsAlphaTrue(RunResultGroup obs)
        {
            return this.IsAlphaTrue(obs.RepresentativeRunResult);
        }

        public bool IsBetaTrue(RunResultGroup obs)
        {
            return this.IsBetaTrue(obs.RepresentativeRunResult);
        }

        public bool IsTrue(CrossLinkSite obs)
        {
            return this.IsTrue(obs.LinkedPeptide);
        }

        public bool IsAlphaTrue(CrossLinkSite obs)
        {
            return this.IsAlphaTrue(obs.LinkedPeptide);
        }

        public bool IsBetaTrue(CrossLinkSite obs)
        {
            return this.IsBetaTrue(obs.LinkedPeptide);
        }

        /// <summary>
        /// Only the first supporting entry decides the result; First throws
        /// InvalidOperationException when Support is empty.
        /// </summary>
        public bool IsTrue(UniqueResiduePair obs)
        {
            return this.IsTrue(obs.Support.First().Site.RunResult.LinkedPeptide);
        }

        public bool IsAlphaTrue(UniqueResiduePair obs)
        {
            return this.IsAlphaTrue(obs.Support.First().Site.RunResult.LinkedPeptide);
        }

        public bool IsBetaTrue(UniqueResiduePair obs)
        {
            return this.IsBetaTrue(obs.Support.First().Site.RunResult.LinkedPeptide);
        }

        /// <summary>
        /// Interaction truth comes from the protein checker alone, with no peptide lookup.
        /// </summary>
        public bool IsTrue(ProteinProteinInteraction obs)
        {
            return this.ProteinChecker.IsTrue(obs);
        }

        public bool IsAlphaTrue(ProteinProteinInteraction obs)
        {
            return this.ProteinChecker.IsAlphaTrue(obs);
        }

        public bool IsBetaTrue(ProteinProteinInteraction obs)
        {
            return this.ProteinChecker.IsBetaTrue(obs);
        }

        /// <summary>
        /// Converted with ToExportWrapper and passed to the overload that matches the converted
        /// type.
        /// </summary>
        public bool IsTrue(PPI obs)
        {
            return this.IsTrue(obs.ToExportWrapper());
        }

        public bool IsAlphaTrue(PPI obs)
        {
            return this.IsAlphaTrue(obs.ToExportWrapper());
        }

        public bool IsBetaTrue(PPI obs)
        {
            return this.IsBetaTrue(obs.ToExportWrapper());
        }

        public bool IsTrue(UniqueProtein obs)
        {
            return this.ProteinChecker.IsTrue(obs);
        }

        /// <summary>
        /// The alpha and beta checks on a unique protein use the same whole-protein test as IsTrue.
        /// </summary>
        public bool IsAlphaTrue(UniqueProtein obs)
        {
            return this.ProteinChecker.IsTrue(obs);
        }

        public bool IsBetaTrue(UniqueProtein obs)
        {
            return this.ProteinChecker.IsTrue(obs);
        }

        /// <summary>
        /// A bare peptide is true if its sequence is a key in either dictionary; the lookup is
        /// exact and case-sensitive, because both dictionaries use the default string comparer.
        /// </summary>
        public bool IsTrue(Peptide obs)
        {
            return this.SequenceGroups.ContainsKey(obs.Sequence) || this.AdditionalFreePeptideSequenceGroups.ContainsKey(obs.Sequence);
        }

        public bool IsAlphaTrue(Peptide obs)
        {
            return this.IsTrue(obs);
        }

        /// <summary>
        /// Leaves out free-only sequences, matching the CrossLinkPeptide beta check but without its
        /// protein step.
        /// </summary>
        public bool IsBetaTrue(Peptide obs)
        {
            return this.SequenceGroups.ContainsKey(obs.Sequence);
        }
    }
}
