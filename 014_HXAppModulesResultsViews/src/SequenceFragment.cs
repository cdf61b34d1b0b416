/*
 * Wraps a peptide as a selectable fragment, reading sequence and range from it while holding its
 * own values, depth and selection state.
 */
using ObriRia.UI.Controls;
using System.Collections.Generic;

namespace HXApp.Modules.Results.Views
{
    public class SequenceFragment : ISelectableSequenceFragment
    {
        public SequenceFragment(ObriRia.Core.Domain.Peptide peptide)
        {
            this.Peptide = peptide;
        }
        public ObriRia.Core.Domain.Peptide Peptide { get; }
        /// <summary>
        /// Read through Peptide on each access, so a null peptide throws here rather than in the
        /// constructor.
        /// </summary>
        public string Sequence => this.Peptide.Sequence;
        public int StartAminoAcid => this.Peptide.AminoAcidStart;
        public int StopAminoAcid => this.Peptide.AminoAcidStop;
        public IList<double> Values { get; set; }
        public int Depth { get; set; } = 0;
        public bool IsSelected { get; set; } = false;

        public SequenceFragment Clone()
        {
            // The clone shares the same Values list with this fragment, so edits to that list show
            // in both.
            return new SequenceFragment(Peptide)
            {
                Values = Values,
                Depth = Depth,
                IsSelected = IsSelected
            };
        }
    }
}
