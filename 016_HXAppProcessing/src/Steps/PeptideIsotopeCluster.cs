using System.Collections.Generic;
using SelvaTor.Core;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// One observed isotope cluster of a peptide (kept in Peptide.IsotopeClusters): where it
    /// eluted, its charge states, the points of its envelope and the isotopes it spans.
    /// </summary>
    public class PeptideIsotopeCluster
    {
        public double RetentionTime { get; set; }

        public int ChargeState { get; set; }

        public int MinimumChargeState { get; set; }

        public int MaximumChargeState { get; set; }

        public double MonoIsotopicMass { get; set; }

        public double MassTolerance { get; set; }

        public double IonMobility { get; set; }

        public double IonMobilityTolerance { get; set; }

        public IList<XYPoint> EnvelopePoints { get; set; } = new List<XYPoint>();

        /// <summary>
        /// Index of the monoisotopic peak among the isotopes, and the isotope offsets (in mass
        /// differences from it) of the monoisotope and of the heaviest isotope of the cluster.
        /// </summary>
        public int MonoIsotopicIndex { get; set; }

        public int MonoIsotopicMassDifference { get; set; }

        public int MaximumMassDifference { get; set; }
    }
}
