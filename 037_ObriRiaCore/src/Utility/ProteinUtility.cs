/*
 * Reads and writes FASTA text, builds reversed decoy proteins, digests proteins into peptides
 * carrying every allowed combination of fixed and variable modifications, generates fragment ion
 * masses around cleavage sites, and computes sequence coverage. Digestion runs from
 * DigestProteinsAndAssignModifications, or its parallel counterpart, through
 * DigestProteinAndAssignModifications into GetPeptideVariantsWithModifications. That method takes
 * its modification sets from GetAllAminoAcidModificationCombinations, as does fragment generation.
 * Most sequence methods are lazy iterators, so IDs and peptide fields are set only as results are
 * enumerated. Modification site positions are 1-based residue positions within the peptide or
 * fragment sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using ObriRia.Core.Domain;
using SelvaTor.Core.Utility;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ObriRia.Core.Utility
{
    public static class ProteinUtility
    {
        /// <summary>
        /// Residues per sequence line when writing FASTA; reading accepts any line width.
        /// </summary>
        public const int NumCharsPerFASTALine = 80;

        /// <summary>
        /// Ranges are treated as 1-based inclusive residue positions. The loop sums residues lying
        /// in gaps between the merged ranges, so the variable named covered actually holds the
        /// uncovered count. Example: length 10 with ranges [2,4] and [6,10] gives gaps 1 (before
        /// 2), 1 (position 5) and 0 (after 10), so 2 uncovered and a result of 0.8.
        /// </summary>
        public static double CalculateProteinSequenceCoverage(int proteinLength, IEnumerable<Range> aminoAcidRanges)
        {
            // Remove any peptides that were assigned to regions outside of the protein
            var proteinRanges = SelvaTor.Core.Range.MergeRanges(aminoAcidRanges.Where(item => item.Minimum <= proteinLength).ToList(), 1);

            // If any peptide ranges go past the end of the protein, then just truncate it to the protein end
            var outsideProteinRanges = proteinRanges.Where(item => item.Maximum > proteinLength).ToList();
            // The loop walks a separate list, so removing from and adding to proteinRanges while
            // iterating does not disturb enumeration.
            foreach (var peptideRange in outsideProteinRanges)
            {
                proteinRanges.Remove(peptideRange);
                var newPeptideRange = new Range(peptideRange.Minimum, proteinLength);
                proteinRanges.Add(newPeptideRange);
            }

            var covered = 0.0;

            // Ranges must be visited in ascending start order so each gap is measured against the
            // preceding range's end.
            Range previous = null;
            foreach (var range in proteinRanges.OrderBy(item => item.Minimum))
            {
                if (previous != null)
                {
                    // Residues strictly between two ranges: for [2,4] then [6,10], 6 - 4 - 1 = 1.
                    covered += (range.Minimum - previous.Maximum - 1);
                }
                else
                {
                    // Residues before the first range; a range starting at 1 contributes 0.
                    covered += (range.Minimum - 1);
                }
                previous = range;
            }

            if (previous != null)
            {
                // Residues after the last range; truncation above guarantees this is not negative.
                covered += (proteinLength - previous.Maximum);
            }
            else
            {
                // With no ranges at all, every residue counts as uncovered, so the result is 0.
                covered = proteinLength;
            }

            return ((proteinLength - covered) / proteinLength);
        }

        public static double CalculateProteinSequenceCoverage(Protein protein, IEnumerable<Peptide> peptides)
        {
            // Uses each peptide's start and stop positions as a range, so coverage depends on
            // those positions being set against this protein's sequence.
            return CalculateProteinSequenceCoverage(protein.Sequence.Length, peptides.Select(peptide => new Range(peptide.AminoAcidStart, peptide.AminoAcidStop)));
        }

        /// <summary>
        /// The "lcl|" prefix marks the name as a local identifier in the header. Records are
        /// separated by one blank line, which GetProteinsFromFASTA treats as a record boundary when
        /// reading the text back.
        /// </summary>
        public static string GetFASTAFromProteinsList(IEnumerable<Protein> proteins, bool includeLocalPrefix)
        {
            var fasta = new StringBuilder();
            // Stops a blank line from being written before the first record.
            var needsNewLine = false;
            foreach (var protein in proteins)
            {
                if (needsNewLine)
                {
                    fasta.AppendLine();
                }
                else
                {
                    needsNewLine = true;
                }
                fasta.AppendLine(includeLocalPrefix ? ">lcl|" + protein.Name : ">" + protein.Name);

                // Integer division gives the count of full 80-residue lines. The extra index takes
                // the remainder, so a 170-residue sequence yields lines of 80, 80 and 10. A length
                // that is an exact multiple, such as 160, ends with an empty remainder line.
                var numLines = protein.Sequence.Length / NumCharsPerFASTALine;
                foreach (var line in Enumerable.Range(0, numLines + 1).Select(i => i < numLines ? protein.Sequence.Substring(i * NumCharsPerFASTALine, NumCharsPerFASTALine) : protein.Sequence.Substring(i * NumCharsPerFASTALine)))
                {
                    fasta.AppendLine(line);
                }
            }

            return fasta.ToString();
        }

        /// <summary>
        /// Writes headers with the local prefix.
        /// </summary>
        public static string GetFASTAFromProteinsList(IEnumerable<Protein> proteins)
        {
            return GetFASTAFromProteinsList(proteins, true);
        }

        /// <summary>
        /// A protein whose name already carries the prefix is marked as a decoy in place and
        /// returned as the same object, not a clone. Otherwise the sequence is reversed, optionally
        /// passed through SwapPrecedingResidues, and placed on a deep clone under the prefixed
        /// name.
        /// </summary>
        public static Protein CreateDecoy(Protein p, string decoyPrefix = "DECOY_", string residuesToSwap = "")
        {
            if(p.Name.StartsWith(decoyPrefix))
            {
                p.IsDecoy = true;
                return p;
            }

            var sequence = p.Sequence;
            var reversedSequence = String.Empty;
            
            // Builds the reversed sequence one character at a time by string concatenation, which
            // allocates a new string for every residue.
            for (int i = sequence.Length - 1; i >= 0; i--)
            {
                reversedSequence += sequence[i];
            }

            if (!String.IsNullOrEmpty(residuesToSwap))
            {
                reversedSequence = SwapPrecedingResidues(reversedSequence, residuesToSwap);
            }

            // Cloning keeps the input protein unchanged; only the copy gets the new name, flag and
            // sequence.
            var decoy = p.DeepClone();
            decoy.Name = decoyPrefix + p.Name;
            decoy.IsDecoy = true;
            // When the reversed sequence equals the original (for example a palindrome such as
            // "ABA"), the Shuffle extension is applied so the decoy has a different arrangement of
            // residues.
            if(sequence != reversedSequence)
            {
                decoy.Sequence = reversedSequence;
            }
            else
            {
                decoy.Sequence = new String(reversedSequence.Shuffle().ToArray());
            }

            return decoy;
        }

        /// <summary>
        /// Targets always pass through. A decoy peptide passes only if its sequence differs from
        /// its reverse and its first and last residues differ, so a decoy like "KAK" is dropped.
        /// Evaluation is lazy and calls First() on decoy sequences, which throws for an empty decoy
        /// sequence.
        /// </summary>
        public static IEnumerable<Peptide> FilterDecoys(this IEnumerable<Peptide> peptides)
        {
            foreach (var peptide in peptides)
            {
                if (!peptide.IsDecoy || 
                    (peptide.Sequence != peptide.Sequence.ReverseString() &&
                    peptide.Sequence.First() != peptide.Sequence.Last()))
                {
                    yield return peptide;
                }
            }
        }

        /// <summary>
        /// Each matching residue trades places with the character before it, scanning left to
        /// right. A residue swapped leftward is not revisited, but the displaced character is.
        /// Example with "KR": "AKRB" becomes "KARB" at index 1, then "KRAB" at index 2. Index 0 is
        /// never moved by its own match.
        /// </summary>
        public static string SwapPrecedingResidues(string sequence, string residuesToRotate)
        {
            var chars = sequence.ToCharArray();
            for(int i = 1; i < chars.Length; i++)
            {
                var c = chars[i];
                if (residuesToRotate.Contains(c))
                {
                    var prevChar = chars[i - 1];
                    chars[i - 1] = c;
                    chars[i] = prevChar;
                }
            }
            return new String(chars);
        }

        /// <summary>
        /// The source is enumerated twice, once to collect target sequences and the highest ID and
        /// again to build decoys, so it must yield the same proteins each time. Decoy IDs continue
        /// upward from the highest target ID in output order.
        /// </summary>
        public static IEnumerable<Protein> CreateDecoys(this IEnumerable<Protein> proteins, string decoyPrefix = "DECOY_", Digestion digestion = null)
        {
            var maxId = 0;
            // Target sequences; any decoy whose sequence matches a target, including a protein
            // that was already a decoy and was returned unchanged, is left out.
            var plist = new HashSet<string>();
            foreach (var p in proteins)
            {
                plist.Add(p.Sequence);
                if (p.Id > maxId)
                {
                    maxId = p.Id;
                }
            }

            var residuesToSwap = String.Empty;
            // Only these three trypsin digestions enable swapping K and R in the reversed
            // sequence; any other digestion, or null, leaves the reversed sequence as is.
            if (digestion is TrypsinDigestion || digestion is NaiveTrypsinDigestion || digestion is SemiSpecificTrypsinDigestion)
            {
                residuesToSwap = "KR";
            }

            // Materialised before IDs are assigned, so all CreateDecoy calls finish before the
            // first decoy is yielded.
            List<Protein> decoys = proteins.Select(p => CreateDecoy(p, decoyPrefix, residuesToSwap)).Where(p => p != null && !plist.Contains(p.Sequence)).ToList();
            foreach (var decoy in decoys)
            {
                // Pre-increment means the first decoy gets maxId + 1; with targets numbered up to
                // 50, decoys become 51, 52 and so on.
                decoy.Id = ++maxId;
                yield return decoy;
            }
        }

        /// <summary>
        /// Header lines and empty lines both end the current record; each record that has sequence
        /// text is emitted with an ID counting up from 1. A sequence with no header is named
        /// "Protein_" plus the number of proteins already emitted, so a headerless first record is
        /// "Protein_0" with ID 1.
        /// </summary>
        public static IEnumerable<Protein> GetProteinsFromFASTA(string fastaString)
        {
            // Removing carriage returns first lets Windows and Unix line endings split the same
            // way on "\n".
            var lines = fastaString.Replace("\r", string.Empty).Split(new string[] { "\n" }, StringSplitOptions.None);

            var currentProteinSequence = new StringBuilder();
            var currentProteinName = "Protein_0";
            var currentProteinDesc = String.Empty;
            var id = 0;

            foreach (var line in lines)
            {
                // A header or blank line flushes whatever sequence has been gathered so far before
                // the next record starts.
                if ((line.StartsWith(">") || String.IsNullOrEmpty(line)))
                {
                    if (!String.IsNullOrEmpty(currentProteinSequence.ToString()))
                    {
                        var protein = new Protein(currentProteinName, currentProteinSequence.ToString(), currentProteinDesc);
                        protein.Id = ++id;
                        yield return protein;
                    }

                    if (line.StartsWith(">"))
                    {
                        // Every '>' in the line is removed, not just the leading one, and the
                        // whole remainder serves as both name and description.
                        var header = Regex.Replace(line, ">", String.Empty);
                        currentProteinName = header;
                        currentProteinDesc = header;
                    }
                    else if (String.IsNullOrEmpty(line))
                    {
                        // A blank line resets the name, so a header followed by a blank line and
                        // then sequence lines loses that header's name; the sequence is named from
                        // the current count instead.
                        currentProteinName = "Protein_" + id;
                        currentProteinDesc = String.Empty;
                    }

                    // Clearing here means a header that directly follows another header, with no
                    // sequence between, produces no protein.
                    currentProteinSequence.Clear();
                }
                else
                {
                    // Lines starting with ';' are skipped as comment lines.
                    if (!line.StartsWith(";"))
                    {
                        // Whitespace and '*' are dropped from sequence lines, so "ACD E*" appends
                        // "ACDE".
                        currentProteinSequence.Append(String.Concat(line.Where(c => !Char.IsWhiteSpace(c) && c != '*')));
                    }
                }
            }

            // Flushes the last record, which has no following header or blank line to trigger the
            // flush above.
            if (!String.IsNullOrEmpty(currentProteinSequence.ToString()))
            {
                var protein = new Protein(currentProteinName, currentProteinSequence.ToString(), currentProteinDesc);
                protein.Id = ++id;
                yield return protein;
            }
        }

        public static IEnumerable<Peptide> DigestProteinAndAssignModifications(this Protein protein,
                                                                                IEnumerable<AminoAcidModificationRule> aminoAcidModifications, 
                                                                                Digestion digestion,
                                                                                int maxNumTotalVarmods = Int32.MaxValue,
                                                                                int maxNumPerVarmod = Int32.MaxValue)
        {
            // Materialises the rules once so later per-peptide enumeration does not re-run a lazy
            // source.
            var aminoAcidModificationRules = aminoAcidModifications as IList<AminoAcidModificationRule>
                                             ?? aminoAcidModifications.ToList();

            var digestedPeptides = digestion.Digest(protein.Sequence);

            foreach (var peptide1 in digestedPeptides)
            {
                // The parent protein must be set before building variants, because
                // GetPeptideVariantsWithModifications reads it to decide on isotope labelling and
                // to copy it into each variant.
                peptide1.Protein = protein;

                var peptides = GetPeptideVariantsWithModifications(peptide1,
                                                                aminoAcidModificationRules,
                                                                false,               // build the unmodified version as part of the process
                                                                maxNumTotalVarmods,
                                                                maxNumPerVarmod
                                                                );

                foreach (var peptide in peptides)
                {
                    yield return peptide;
                }
            }
        }

        /// <summary>
        /// The template may carry only fixed modifications. Each variant is a new Peptide with ID
        /// -1 and a site list formed from the template's sites plus one modification combination.
        /// Callers that need IDs assign them afterwards.
        /// </summary>
        public static IEnumerable<Peptide> GetPeptideVariantsWithModifications(this Peptide peptide, 
            IEnumerable<AminoAcidModificationRule> mods, 
            bool skipOriginal = false,
            int maxNumTotalVarmods = Int32.MaxValue,
            int maxNumPerVarmod = Int32.MaxValue)
        {
            if (peptide.ElementalModificationSites.Any(kvp => kvp.Item2.Type == AminoAcidModificationRuleType.Variable))
            {
                throw new ArgumentException("Template peptide must have no variable modifications.", "peptide");
            }

            foreach (var variabelMods in GetAllAminoAcidModificationCombinations(peptide.Sequence, mods, maxNumTotalVarmods, maxNumPerVarmod))
            {
                // First check to see what collection of modifications you want
                if (skipOriginal && variabelMods.Count == 0)
                {
                    continue;
                }

                var protein = peptide.Protein;
                var peptideVariant = new Peptide()
                {
                    Id = -1,
                    AminoAcidStart = peptide.AminoAcidStart,
                    AminoAcidStop = peptide.AminoAcidStop,
                    Protein = protein,
                    Sequence = peptide.Sequence,
                    Charge = peptide.Charge,
                    ModificationName = peptide.ModificationName,
                    ElementalModification = peptide.ElementalModification,
                    ElementalModificationSites = peptide.ElementalModificationSites.Union(variabelMods).ToList(),
                    FlankNAminoAcid = peptide.FlankNAminoAcid,
                    FlankCAminoAcid = peptide.FlankCAminoAcid,
                };

                var labelled = protein != null && protein.IsLabelled;
                // If we're dealing with a labelled protein, we may have a fixed modification from 
                // amino acid with a labelled atom in it.  This modified variant has custom modification 
                // which has no relationship to other amino acid in the peptide besides counts.
                if (labelled)
                {
                    // Existing fixed sites are keyed by 1-based position so they can be folded
                    // into the label rule for the same residue; ToDictionary throws if two fixed
                    // sites share a position.
                    var existingFixedMods =
                        peptideVariant.ElementalModificationSites.Where(t => t.Item2.Type == AminoAcidModificationRuleType.Fixed).ToDictionary(
                            t => t.Item1, t => t.Item2);
                    // Variable sites are kept as they are; original fixed sites are not copied,
                    // because the label rules built below replace them.
                    var allMods = peptideVariant.ElementalModificationSites.Where(t => t.Item2.Type == AminoAcidModificationRuleType.Variable).ToList();

                    for (var i = 0; i < peptideVariant.Sequence.Length; i++)
                    {
                        // Every residue gets a label rule built from its N15 and C13 formula, and
                        // that rule also absorbs any fixed modification at the same position.
                        var labelModificationRule = PeptideUtility.BuildLabelledResidueModification(
                            peptideVariant.Sequence[i],
                            PeptideUtility.GetLabelModificationFormula(peptideVariant.Sequence[i], protein.N15, protein.C13),
                            protein.N15,
                            protein.C13,
                            existingFixedMods.ContainsKey(i + 1) ? existingFixedMods[i + 1] : null);

                        allMods.Add(new Tuple<int, AminoAcidModificationRule>(i + 1, labelModificationRule));
                    }

                    // Sorting by position keeps the site list in residue order after label rules
                    // were appended behind the variable ones.
                    allMods.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                    peptideVariant.ElementalModificationSites = allMods;
                }

                // Mass is recomputed only when labelling or variable sites change it; otherwise
                // the template's mass is copied, including for the fixed-only variant.
                peptideVariant.MonoIsotopicMass = labelled || variabelMods.Count > 0 ? PeptideUtility.GetMonoIsotopicMass(peptideVariant) : peptide.MonoIsotopicMass;

                yield return peptideVariant;
            }
        }

        /// <summary>
        /// Peptide IDs run 1, 2, 3 and so on across all proteins in input order and are set only as
        /// the result is enumerated, so enumerating it twice creates and numbers a new set of
        /// peptides.
        /// </summary>
        public static IEnumerable<Peptide> DigestProteinsAndAssignModifications(this IEnumerable<Protein> proteins, 
                                                                                IEnumerable<AminoAcidModificationRule> aminoAcidModifications, 
                                                                                Digestion digestion,
                                                                                int maxNumTotalVarmods = Int32.MaxValue,
                                                                                int maxNumPerVarmod = Int32.MaxValue)
        {

            var aminoAcidModificationRules = aminoAcidModifications as IList<AminoAcidModificationRule>
                                             ?? aminoAcidModifications.ToList();

            var idStart = 0;

            // Digest the proteins one by one. Assign peptide IDs, and modifications vairant too.
            foreach (var protein in proteins)
            {
                // Digest protein and return the list of peptides generated. 
                // Follow each peptide by a list of them generated based on modification rules.
                var peptides = DigestProteinAndAssignModifications(protein,
                                                                   aminoAcidModificationRules,
                                                                   digestion,
                                                                   maxNumTotalVarmods,
                                                                   maxNumPerVarmod
                                                                   );
                // Assign IDs to peptides and return them.
                foreach (var peptide in peptides)
                {
                    peptide.Id = ++idStart;
                    yield return peptide;
                }
            }
        }

        /// <summary>
        /// Gives each peptide a unique ID, but which peptide gets which number, and the order of
        /// peptides within a block, depend on thread scheduling. Proteins are processed in blocks
        /// of 1000. A block's peptides are yielded only after all its proteins are digested.
        /// Progress goes to the BackgroundWorker, which must allow progress reports.
        /// </summary>
        public static IEnumerable<Peptide> DigestProteinsAndAssignModificationsWithoutDeterministicIDs(
                                                                                BackgroundWorker bw,
                                                                                ParallelOptions po,
                                                                                IEnumerable<Protein> proteins,
                                                                                IEnumerable<AminoAcidModificationRule> aminoAcidModifications,
                                                                                Digestion digestion,
                                                                                int maxNumTotalVarmods = Int32.MaxValue,
                                                                                int maxNumPerVarmod = Int32.MaxValue)
        {
            var aminoAcidModificationRules = aminoAcidModifications as IList<AminoAcidModificationRule>
                                             ?? aminoAcidModifications.ToList();


            // Groups by index / 1000, so indexes 0-999 form the first block and 1000-1999 the
            // second; the whole source is enumerated here, before any digestion.
            var proteinLists = proteins
                .Select((p, i) => new {Value = p, Index = i})
                .GroupBy(t => t.Index/1000)
                .Select(g => g.Select(t => t.Value).ToList())
                .ToList();

            // Total protein count, used as the denominator for progress percentages.
            var proteinCount = proteinLists.Sum(c => c.Count);
            var proteinIndex = 0;
            var idStart = 0;

            // Digest the proteins one by one. Assign peptide IDs, and modifications vairant too.
            foreach (var proteinSubList in proteinLists)
            {
                var peptides = new List<Peptide>();

                Parallel.ForEach(proteinSubList, po, protein =>
                {
                    // Digest protein and return the list of peptides generated. 
                    // Follow each peptide by a list of them generated based on modification rules.
                    var proteinPeptides = DigestProteinAndAssignModifications(protein,
                                                                              aminoAcidModificationRules,
                                                                              digestion,
                                                                              maxNumTotalVarmods,
                                                                              maxNumPerVarmod
                                                                              );

                    foreach (var peptide in proteinPeptides)
                    {
                        // Interlocked.Increment keeps IDs unique across threads; the counter spans
                        // every block, so IDs keep rising from one block to the next.
                        peptide.Id = Interlocked.Increment(ref idStart);
                        // List<T> is not thread-safe, so each add is serialised through a lock on
                        // the list.
                        lock(peptides)
                        {
                            peptides.Add(peptide);
                        }
                    }

                    var done = Interlocked.Increment(ref proteinIndex);
                    // Percentage from completed proteins: 250 done of 1000 reports 25.
                    bw.ReportProgress((int)((done * 100.0) / proteinCount), "Performing digest... (" + done + "/" + proteinCount + ")");
                });

                // Return the peptides of this block.
                foreach (var peptide in peptides)
                {
                    yield return peptide;
                }
            }
        }

        /// <summary>
        /// Yields the fixed-modification sites first, even when empty, then one list for each
        /// non-empty variable combination with the same fixed sites appended. Throws if two fixed
        /// rules have identical Sites strings.
        /// </summary>
        public static IEnumerable<List<Tuple<int, AminoAcidModificationRule>>> GetAllAminoAcidModificationCombinations(
            string sequence, 
            IEnumerable<AminoAcidModificationRule> mods,
            int maxNumTotalVarmods = Int32.MaxValue,
            int maxNumPerVarmod = Int32.MaxValue)
        {
            var aminoAcidModificationRules = mods as IList<AminoAcidModificationRule> ?? mods.ToList();

            // Rules are grouped by their whole Sites string, so "C" and "C" conflict, but "C" and
            // "CM" are not compared here.
            var duplicateRuleSites = aminoAcidModificationRules.Where(item => item.Type == AminoAcidModificationRuleType.Fixed)
                .GroupBy(mod => mod.Sites).Where(site => site.Count() > 1).SelectMany(mod => mod).ToList();

            if (duplicateRuleSites.Any())
            {
                throw new ArgumentException("More then 1 fixed modifications contain the same site. Conflicts: " + 
                    string.Join(" | ", duplicateRuleSites.Select(mod => "'" + mod.Title + "' on '" + mod.Sites + "'")));
            }

            var fixedModificationSitesOrOriginal = new List<Tuple<int, AminoAcidModificationRule>>();

            foreach (var fixedMod in aminoAcidModificationRules.Where(item => item.Type == AminoAcidModificationRuleType.Fixed))
            {
                var sites = fixedMod.Sites;
                // Each character of the rule's Sites string is matched at every position where it
                // occurs in the sequence.
                for (var i = 0; i < sites.Length; i++)
                {
                    var site = sites[i];
                    var residueIndexes = sequence.GetCharIndexes(site);
                    foreach (var residueIndex in residueIndexes)
                    {
                        // Indexes are shifted by one to 1-based positions, matching the positions
                        // used for variable sites.
                        var fixedModIndex = residueIndex + 1;
                        fixedModificationSitesOrOriginal.Add(new Tuple<int, AminoAcidModificationRule>(fixedModIndex, fixedMod));
                    }
                }

                // loop through all N-term sites not already covered by inside searching and apply final fixed modification 
                // calculation if matching
                var allTermSites = fixedMod.NTerminalSites.Except(fixedMod.Sites);
                foreach (var NSite in allTermSites)
                {
                    // An N-terminal site applies only when it matches the first residue, at
                    // position 1.
                    if (sequence.First() == NSite)
                    {
                        var residueIndex = 1;
                        fixedModificationSitesOrOriginal.Add(new Tuple<int, AminoAcidModificationRule>(residueIndex, fixedMod));
                    }
                }

                // Now loop through all C-term sites not already covered by inside searching or N-term and apply final fixed modification 
                // calculation if matching
                allTermSites = fixedMod.CTerminalSites.Except(fixedMod.Sites);
                foreach (var CSite in allTermSites)
                {
                    // A C-terminal site applies only when it matches the last residue, at position
                    // sequence.Length.
                    if (sequence.Last() == CSite)
                    {
                        var residueIndex = sequence.Length;
                        fixedModificationSitesOrOriginal.Add(new Tuple<int, AminoAcidModificationRule>(residueIndex, fixedMod));
                    }
                }
            }

            // Before any combination search, return the fixed modifications themselves
            yield return fixedModificationSitesOrOriginal;

            if (aminoAcidModificationRules.Any(item => item.Type == AminoAcidModificationRuleType.Variable))
            {
                // Empty combinations are excluded because the fixed-only list above already stands
                // for the case with no variable sites.
                foreach (var combination in GetAllVariableAminoAcidModificationCombinations(sequence, aminoAcidModificationRules.Where(item => item.Type == AminoAcidModificationRuleType.Variable), maxNumTotalVarmods, maxNumPerVarmod).Where(combination => combination.Count > 0))
                {
                    // Variable sites are listed first, then the fixed sites, so positions in the
                    // list are not in order.
                    var list = new List<Tuple<int, AminoAcidModificationRule>>(combination.Select(kvp => new Tuple<int, AminoAcidModificationRule>(kvp.Key, kvp.Value)));
                    foreach (var fixedModSiteList in fixedModificationSitesOrOriginal)
                    {
                        list.Add(fixedModSiteList);
                    }
                    yield return list;
                }
            }
        }

        
        #region Fragment Ion Generation Methods
        /// <summary>
        /// Generates the fragment ions of the protein around its cleavage sites, for every modification combination.
        /// </summary>
        public static IEnumerable<FragmentIon> GenerateFragmentIonsFromProtein(Protein protein,
                                                                               IEnumerable<AminoAcidModificationRule> modifications,
                                                                               Digestion digestion, 
                                                                               FragmentationMethod method,
                                                                               bool neutralLossWater = false,
                                                                               bool neutralLossAmonia = false,
                                                                               double maxFragLength = 30,
                                                                               double maxFragCharge = 1,
                                                                               int maxNumTotalVarmods = Int32.MaxValue,
                                                                               int maxNumPerVarmod = Int32.MaxValue)
        {
            // Cleave indexes are taken as forward-ion start points; 0 and the sequence length are
            // added so the protein's own ends act as boundaries too.
            var ntermCleaveSites = digestion.GetCleaveSiteIndexes(protein.Sequence);
            ntermCleaveSites.Insert(0, 0);
            ntermCleaveSites.Add(protein.Sequence.Length);

            // A set keyed on (start, stop, forward) keeps fragments reachable from more than one
            // boundary from being generated twice.
            var toGenerateIons = new HashSet<(int, int, bool)>();
            for (var n = 0; n < ntermCleaveSites.Count; ++n)
            {
                var ntp = ntermCleaveSites[n];
                // Forward fragments run from the boundary toward the C-terminus, capped at
                // maxFragLength residues and ending before the last residue. Example: length 10
                // and boundary 3 gives stops 4 through 9.
                for (var i = ntp + 1; i <= Math.Min(protein.Sequence.Length - 1, ntp + maxFragLength); ++i)
                {
                    toGenerateIons.Add((ntp, i, true));
                }

                // Reverse fragments end at the boundary and reach back at most maxFragLength
                // residues, never starting at index 0. Example: boundary 3 gives starts 2 and 1.
                for (var i = ntp - 1; i >= Math.Max(1, ntp - maxFragLength); --i)
                {
                    toGenerateIons.Add((i, ntp, false));
                }
            }

            foreach (var ion in toGenerateIons)
            {
                var start = ion.Item1;
                var stop = ion.Item2;
                var isForward = ion.Item3;
                // Start is 0-based and stop is exclusive, so (3, 6) covers residues 4-6 in 1-based
                // terms, which is what AminoAcidStart and AminoAcidStop record.
                var sequence = protein.Sequence.Substring(start, stop - start);

                // Neutral residue mass sum, with each residue's isotope label formula added when
                // the protein is labelled.
                var baseMass = 0.0;
                foreach (var c in sequence)
                {
                    var elements = AminoAcid.GetAminoAcid(c).Elements;
                    if (protein.IsLabelled)
                    {
                        var extraElements = PeptideUtility.GetLabelModificationFormula(c, protein.N15, protein.C13);
                        elements = elements + extraElements;
                    }
                    var aaMass = elements.MonoIsotopicMass;
                    baseMass += aaMass;
                }

                var modSitesEnumerable = GetAllAminoAcidModificationCombinations(sequence, modifications, maxNumTotalVarmods, maxNumPerVarmod);
                foreach (var modSites in modSitesEnumerable)
                {
                    // Modification compositions are concatenated into one formula string and
                    // parsed as a single formula, so their masses add together.
                    var modFormula = new MolecularFormula(string.Join(string.Empty, modSites.Select(item => item.Item2.Composition)));

                    var fragmentIonTypes = PeptideUtility.GetIonTypesFromMethod(method, neutralLossWater, neutralLossAmonia);

                    // Only ion types whose direction matches the fragment are emitted, so forward
                    // fragments give only forward ion types.
                    var validTypes = fragmentIonTypes.Where(type => IonTypes.IsForwardIon(type) == isForward);
                    foreach (var type in validTypes)
                    {
                        var typeModMass = PeptideUtility.GetFragmentTypeMolecularModification(type).MonoIsotopicMass;
                        for (var charge = 1; charge <= maxFragCharge; charge++)
                        {
                            // A fragment cannot carry more charges than it has residues, so a
                            // 2-residue fragment stops at charge 2.
                            if (charge > sequence.Length)
                            {
                                continue;
                            }

                            var number = stop - start;
                            // Single-residue B-type ions, including their neutral-loss forms, are
                            // not produced.
                            if (number == 1 && IsBIonType(type))
                            {
                                continue;
                            }

                            if (number < charge)
                            {
                                continue;
                            }

                            // With CID, a 2-residue B ion is also emitted as an A ion at the same
                            // position and charge, using the A-ion mass offset.
                            if (method.Equals(FragmentationMethod.Cid) && number == 2 && type == IonType.B)
                            {
                                var aIonMod = PeptideUtility.GetFragmentTypeMolecularModification(IonType.A).MonoIsotopicMass;
                                yield return new FragmentIon(protein)
                                {
                                    Number = number,
                                    Type = IonType.A,
                                    AminoAcidStart = start + 1,
                                    AminoAcidStop = stop,
                                    Sequence = sequence,
                                    MonoIsotopicMass = (baseMass + modFormula.MonoIsotopicMass + aIonMod + (charge * Element.ProtonMass)) / charge,
                                    Charge = charge,
                                    ElementalModificationSites = modSites,
                                };
                            }

                            yield return new FragmentIon(protein)
                            {
                                Number = number,
                                Type = type,
                                AminoAcidStart = start + 1,
                                AminoAcidStop = stop,
                                Sequence = sequence,
                                MonoIsotopicMass = (baseMass + modFormula.MonoIsotopicMass + typeModMass + (charge * Element.ProtonMass)) / charge,
                                Charge = charge,
                                ElementalModificationSites = modSites,
                            };
                        }
                    }
                }
            }
        }

        private static bool IsBIonType(IonType type)
        {
            return type == IonType.B || type == IonType.BMinusH2O || type == IonType.BMinusNH3;
        }

        /// <summary>
        /// Maps each 1-based position to every variable rule that can apply there by residue, plus
        /// terminal-only rules at the first and last positions. It then filters the combinations
        /// from the Permute extension by the total and per-rule limits.
        /// </summary>
        private static IEnumerable<IDictionary<int, AminoAcidModificationRule>> GetAllVariableAminoAcidModificationCombinations(string sequence, IEnumerable<AminoAcidModificationRule> variableMods,
            int maxNumTotalVarmods = Int32.MaxValue,
            int maxNumPerVarmod = Int32.MaxValue)
        {
            var list = new Dictionary<int, IList<AminoAcidModificationRule>>();
            var allVarMods = variableMods as IList<AminoAcidModificationRule> ?? variableMods.ToList();

            for (var i = 0; i < sequence.Length; ++i)
            {
                var modIdx = i + 1;
                var c = sequence[i];

                // Selects those mods that are for current letter
                var mods = allVarMods.Where(mod => mod.Sites.Contains(c));
                var modRulesAtThisIndex = new List<AminoAcidModificationRule>();
                modRulesAtThisIndex.AddRange(mods); 

                // If we're at the first index, select all N-term-AA mods
                if (i == 0)
                {
                    // Terminal rules whose Sites already contain the residue are left out, because
                    // the site match above has already added them.
                    var nTerm = allVarMods.Where(mod => mod.NTerminalSites.Contains(c) && !mod.Sites.Contains(c));

                    modRulesAtThisIndex.AddRange(nTerm);
                }

                // If we're at the end, select all C-term-AA mods
                if (i == sequence.Length - 1)
                {
                    var cTerm = allVarMods.Where(mod => mod.CTerminalSites.Contains(c) && !mod.Sites.Contains(c));
                    modRulesAtThisIndex.AddRange(cTerm);
                }

                // Positions with no candidate rule are omitted, so only modifiable positions enter
                // the combinations.
                if (modRulesAtThisIndex.Count > 0)
                {
                    list.Add(modIdx, modRulesAtThisIndex);
                }
            }

            foreach (var permutation in list.Permute())
            {
                // remove fixed mods as they don't need to be permuted and so i still pass thru the range even if that
                // condition isn't met
                var variableMods2 = permutation.Values.Where(mod => mod.Type == AminoAcidModificationRuleType.Variable).ToList();

                // Skips combinations with more variable sites than maxNumTotalVarmods allows.
                if (variableMods2.Count > maxNumTotalVarmods) continue;

                // Rules are grouped by Id and Title together. With maxNumPerVarmod 2, a
                // combination with three sites of the same rule is skipped.
                var grouped = variableMods2.GroupBy(mod => new { mod.Id, mod.Title }, mod => mod);

                // A combination is yielded only when no single rule occurs more often than
                // maxNumPerVarmod allows.
                if (!grouped.Any(grp => grp.Count() > maxNumPerVarmod))
                {
                    yield return permutation;
                }
            }
        }
        #endregion
    }
}
