/*
 * Turns a peptide or fragment sequence into markup in which every modified residue is wrapped in a
 * Span with a light gray background. Both public overloads return null for null input and delegate
 * to the private worker. The worker returns the plain sequence when there are no modification
 * sites.
 */
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CrossLink.Core.Helpers
{
    public static class SequenceModificationsHelper
    {
        public static string HighlightAminoAcidModifications(Peptide peptide)
        {
            if (peptide != null)
            {
                return HighlightAminoAcidModifications(peptide.Sequence, peptide.ElementalModificationSites);
            }
            return null;
        }

        /// <summary>Implementation for FragmentIon type.</summary>
        public static string HighlightAminoAcidModifications(FragmentIon fragment)
        {
            if (fragment != null)
            {
                return HighlightAminoAcidModifications(fragment.Sequence, fragment.ElementalModificationSites);
            }
            return null;
        }

        /// <summary>
        /// Site numbers are 1-based, so index i is checked against i + 1. For "PEPK" with a site at
        /// 2, the output is "P", then "E" inside a Span, then "PK". Sites outside 1..length are
        /// ignored, and several sites at one position wrap that residue only once. Each residue
        /// scans the whole list.
        /// </summary>
        private static string HighlightAminoAcidModifications(string sequence, IEnumerable<Tuple<int, AminoAcidModificationRule>> mods)
        {
            if (mods == null)
            {
                return sequence;
            } else {
                // An existing IList is reused, so the sequence of sites is enumerated only once
                // before the per-residue lookups.
                IList<Tuple<int, AminoAcidModificationRule>> modsList = (mods as IList<Tuple<int, AminoAcidModificationRule>>) ?? mods.ToList();
                if (modsList.Count == 0)
                {
                    return sequence;
                }
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < sequence.Length; i++)
                {
                    int siteNumber = i + 1;
                    bool isModified = modsList.Any(item => item.Item1 == siteNumber);
                    if (isModified)
                    {
                        sb.Append("<Span Background=\"LightGray\">" + sequence[i].ToString() + "</Span>");
                    }
                    else
                    {
                        sb.Append(sequence[i]);
                    }
                }
                return sb.ToString();
            }
        }
    }
}
