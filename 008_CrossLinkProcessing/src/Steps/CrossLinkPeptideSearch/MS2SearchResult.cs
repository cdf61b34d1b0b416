using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using System.Collections.Generic;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{

    /// <summary>
    /// Stores candidate hits
    /// </summary>
    public class MS2SearchResult : IMS2ResultMaps
    {
        #region Properties

        /// <summary>
        /// Maps retention time to fragments within precursor window
        /// </summary>
        public Dictionary<double, List<CrossLinkFragment>> RTFragmentMap { get; set; }
        /// <summary>
        /// Maps retention time to reporter intensities
        /// </summary>
        public Dictionary<double, List<double>> RTReporterIonMap { get; set; }
        /// <summary>
        /// Maps retention time to number of observed peaks
        /// </summary>
        public Dictionary<double, int> RTPeakCountMap { get; set; }
        /// <summary>
        /// Maps retention time to percent of peaks explained
        /// </summary>
        public Dictionary<double, double> RTPearlMap { get; set; }
        #endregion
        /// <summary>
        /// C'tor
        /// </summary>
        public MS2SearchResult()
        {
            RTFragmentMap = new Dictionary<double, List<CrossLinkFragment>>();
            RTReporterIonMap = new Dictionary<double, List<double>>();
            // RTPearlMap is not created here and stays null until it is set.
            RTPeakCountMap = new Dictionary<double, int>();
        }
    }
}
