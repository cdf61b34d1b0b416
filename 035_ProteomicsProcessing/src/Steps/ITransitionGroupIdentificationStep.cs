namespace Proteomics.Processing.Steps
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using SelvaTor.Core.Processing;
    using SelvaTor.Processing;
    using Proteomics.Core.Domain;
    using ObriRia.Core.Domain;
    
    /// <summary>
    /// Defines the identification of transition groups in MS1 space.
    /// </summary>
    public interface ITransitionGroupIdentificationStep : IProcessingStep
    {
        /// <summary>
        /// Execute a complete iteration of a given algorithm.
        /// </summary>
        /// <param name="bw">Handle to the background worker.</param>
        /// <param name="run">The run object to be processed.</param>
        /// <param name="ms1Tools">Tools to get MS1 data.</param>
        /// <param name="ms2Tools">Tools to get MS2 data.</param>
        IList<PeptideIdentification> Execute(
                                        BackgroundWorker bw,
                                        Run run,
                                        RetentionTimeSettings rtSettings,
                                        ISmoothing xicSmoother,
                                        IChromatographicPeakDetection xicPeakPicker,
                                        MSDataTools ms1Tools,
                                        MSDataTools ms2Tools,
                                        IList<PeptideSpectrumMatch> psms);

        /// <summary>
        /// Returns the transitions defined for a given peptide.
        /// </summary>
        void PickTransitions(Run run,
                             MSDataTools ms2Tools,
                             IList<double> ms2RTs,
                             Peptide peptide,
                             IEnumerable<PeptideIdentification> peptideIDs);
        
        /// <summary>
        /// Merges matches of one peptide that lie close in retention time, using MS1 chromatograms
        /// built with the given smoother and peak picker, into peptide identifications.
        /// </summary>
        IEnumerable<PeptideIdentification> CollapseTemporallyProximalMatches(Run run,
            RetentionTimeSettings rtSettings,
            ISmoothing xicSmoother,
            IChromatographicPeakDetection xicPeakPicker,
            MSDataTools ms1Tools,
            Peptide peptide,
            List<PeptideSpectrumMatch> psms);
    }

}
