using System.Collections.Generic;
namespace ObriRia.UI.Controls
{
    /// <summary>
    /// Used by SequenceViewerControl UserControl to display fragments
    /// e.g. a list of glycans to view glycan properties
    /// when hovering over a sequence fragment
    /// </summary>
    public class SequenceFragment : ISelectableSequenceFragment, ISequenceFragment
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="start">Start position of this fragment sequence ordinal number</param>
        /// <param name="stop">Stop position of this fragment sequence ordinal number</param>
        public SequenceFragment(int start, int stop)
        {
            // Start and stop are stored exactly as given; nothing checks that start is at most
            // stop or that either lies inside the sequence.
            StartAminoAcid = start;
            StopAminoAcid = stop;
        }
        /// <summary>
        /// The start amino acid sequence ordinal number of this fragment
        /// </summary>
        public int StartAminoAcid { get; set; }
        /// <summary>
        /// The stop amino acid sequence ordinal number of this fragment
        /// </summary>
        public int StopAminoAcid { get; set; }

        /// <summary>
        /// This will be drawn as the height of the sequence fragment bar
        /// such as the number of glycans attached
        /// </summary>
        public IList<double> Values { get; set; }
        /// <summary>
        /// Depth is plain data here; it is not checked against zero or negative values.
        /// </summary>
        public int Depth { get; set; }
        /// <summary>
        /// IsSelected is also plain data; setting it here does not raise any notification.
        /// </summary>
        public bool IsSelected { get; set; }
    }
}
