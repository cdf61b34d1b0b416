using System.Collections.Generic;
using CLApp.Core.Domain;
using ObriRia.UI.Controls;

namespace CLApp.Modules.Results.Views
{
    /// <summary>
    /// A model class representing a ISequenceFragment object
    /// </summary>
    public class SequenceFragment : ISequenceFragment
    {
        /// <summary>
        /// Gets or sets the start amino acid.
        /// </summary>
        public int StartAminoAcid { get; set; }
        /// <summary>
        /// Gets or sets the stop amino acid.
        /// </summary>
        public int StopAminoAcid { get; set; }
        /// <summary>
        /// Gets or sets the values.
        /// </summary>
        public IList<double> Values { get; set; }
        /// <summary>
        /// Gets or sets the depth.
        /// </summary>
        public int Depth { get; set; }
        /// <summary>
        /// Gets or sets the parent peptide.
        /// </summary>
        public CLPeptide Peptide { get; set; }
        /// <summary>
        /// Gets or sets the sequence.
        /// </summary>
        public string Sequence { get; set; }
    }
}
