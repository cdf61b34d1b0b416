using System.Windows.Media;

namespace ObriRia.UI.Controls.SequenceViewerControls {
    /// <summary>
    /// This is a settings bag for SequenceRenderer; it does no checking or defaulting of its own.
    /// </summary>
    class SequenceControlProperties {
        /// <summary>
        /// Font of the sequence being rendered
        /// </summary>
        public FontFamily SequenceFont {
            get; set;
        }
        /// <summary>
        /// Font size (e.g. points) of the sequence being rendered
        /// </summary>
        public double SequenceFontSize {
            get; set;
        }
        /// <summary>
        /// Font of the sequence positions being rendered
        /// </summary>
        public FontFamily NumberingSequenceFont {
            get; set;
        }
        /// <summary>
        /// Font size (e.g. points) of the sequence positions being rendered
        /// </summary>
        public double NumberingSequenceFontSize {
            get; set;
        }
        /// <summary>
        /// Used to calculate the interval between sequence numbering (number of amino acids to be
        /// separated for display). e.g.
        /// 1         10        20        30        40
        /// MAAVERPAALR YYTNNQSDRG VTPNPNQMNA FRSRSRLAQF
        /// vs
        /// 1         5         10        15        20        25        30        35        40
        /// MAAVE RPAAL RYYTN NQSDR GVTPN PNQMN AFRSR SRLAQ F
        /// </summary>
        public int NumberingSequenceSubsetSize {
            // This is the number of residues between position labels. For example, 10 gives labels
            // at 1, 10, 20 and so on, while 5 gives 1, 5, 10 and so on.
            get; set;
        }
        /// <summary>
        /// If true, this will evenly space out the sequences in the sequence viewer
        /// </summary>
        public bool EqualSpacingBetweenSequences {
            get; set;
        }
        /// <summary>
        /// Default sequence fragment bar color
        /// </summary>
        public Brush FragmentDefaultBrush {
            get; set;
        }
        /// <summary>
        /// Border color brush (around the fragment bar)
        /// </summary>
        public Brush FragmentBorderBrush {
            get; set;
        }
        /// <summary>
        /// Border color brush of the fragment when selected
        /// </summary>
        public Brush FragmentSelectedBorderBrush {
            get; set;
        }
        /// <summary>
        /// Fragment gradient color start
        /// </summary>
        public Color FragmentGradientColorStart {
            get; set;
        }
        /// <summary>
        /// Fragment gradient color mid
        /// </summary>
        public Color FragmentGradientColorMid {
            get; set;
        }
        /// <summary>
        /// Fragment gradient color stop (the highest value, e.g. most amount of glycans, or
        /// the amount of people who have mutations at this sequence position etc)
        /// </summary>
        public Color FragmentGradientColorStop {
            get; set;
        }
        /// <summary>
        /// Height of the fragment bar displayed (how high does it go when
        /// it has the highest / lowest value)
        /// </summary>
        public double FragmentBarHeight {
            // This is the bar height used for the most extreme value. Lower values are drawn as a
            // share of it.
            get; set;
        }
        /// <summary>
        /// This determines the height in pixels of how much space to put between
        /// the different depths of the fragments, note that depth parameter
        /// can be any value > 0. E.g:
        ///    for y=0..y=9 can be different by SpaceBetweenFragmentBars pixels
        ///    for y=0..y=9.1 can be different by SpaceBetweenFragmentBars * 10 + FragBarHeight / 9.1
        ///    for y=0..y=9.8 can be different by SpaceBetweenFragmentBars * 10 + FragBarHeight /9.8)
        /// </summary>
        public double SpaceBetweenFragmentBars {
            // This is the vertical gap, in pixels, between fragment bars at different depths.
            get; set;
        }
        /// <summary>
        /// Used in conjunction with the <see cref="ISequenceFragment.Values"/> to determine
        /// the colour of the fragment bar
        /// </summary>
        public double FragmentGradientValueStart {
            // The Start, Mid and Stop values are paired with the gradient colours of the same name
            // to colour bars by value.
            get; set;
        }
        /// <summary>
        /// Used in conjunction with the <see cref="ISequenceFragment.Values"/> to determine
        /// the colour of the fragment bar
        /// </summary>
        public double FragmentGradientValueMid {
            get; set;
        }
        /// <summary>
        /// Used in conjunction with the <see cref="ISequenceFragment.Values"/> to determine
        /// the colour of the fragment bar
        /// </summary>
        public double FragmentGradientValueStop {
            get; set;
        }
        /// <summary>
        /// Color the fragment bars based on its <see cref="ISequenceFragment.Values"/>
        /// using the gradient values and gradient colors
        /// </summary>
        public bool ColorFragmentsBasedOnValue {
            // When this is false, bars use FragmentDefaultBrush and not the value gradient.
            get; set;
        }
        /// <summary>
        /// Highlight a false/true of IsValid boolean, such as a
        /// empty glycosylation site N-something-(T|S)
        /// where 'something' cannot be a proline.
        /// This would be false in that case.
        /// </summary>
        public bool HighlightEmptySequence {
            get; set;
        }
    }
}
