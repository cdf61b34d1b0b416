using System.Collections.Generic;

namespace CrossLink.Core.Domain.OMSSA
{
    /// <summary>
    /// The parameters of an OMSSA-like expectation score that depend on the spectrum alone.
    /// </summary>
    public class OMSSALikeSpectrumParameters
    {
        /// <summary>Candidates searched against the spectrum (all, alpha, beta).</summary>
        public int N { get; set; }
        public int Na { get; set; }
        public int Nb { get; set; }

        /// <summary>Number of peaks in the spectrum.</summary>
        public int V { get; set; }

        /// <summary>m/z tolerance of a fragment match.</summary>
        public double MZToleranceConstant { get; set; }

        /// <summary>Width of the spectrum's m/z range.</summary>
        public double MZRange { get; set; }
    }

    /// <summary>
    /// The parameters of an OMSSA-like expectation score that depend on one candidate.
    /// </summary>
    public class OMSSALikeSpecificParameters
    {
        /// <summary>Whether only the major peaks are counted.</summary>
        public bool MajorPeakFilter { get; set; }

        /// <summary>Matched fragments (all, alpha, beta).</summary>
        public int Y { get; set; }
        public int Ya { get; set; }
        public int Yb { get; set; }

        /// <summary>Expected fragments (all, alpha, beta).</summary>
        public int H { get; set; }
        public int Ha { get; set; }
        public int Hb { get; set; }

        /// <summary>Peaks per window taken as major, and the number of top ions counted.</summary>
        public int n { get; set; }
        public int l { get; set; }
    }
}
