using System.Collections.Generic;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// Abstract class to represents MS-GF+ output.
    /// </summary>
    public abstract class MSGFPlusOutput
    {
        /// <summary>
        /// Only derived parsers create instances.
        /// </summary>
        protected MSGFPlusOutput()
        {
        }

        /// <summary>
        /// Path of the output files.
        /// </summary>
        public virtual string OutputFilePath { get; set; }

        /// <summary>
        /// Peptide spectrum matches (PSM).
        /// </summary>
        public abstract IEnumerable<PeptideSpectrumMatch> PeptideSpectrumMatches { get; }
    }
}
