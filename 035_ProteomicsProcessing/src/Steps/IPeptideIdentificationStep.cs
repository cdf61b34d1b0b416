namespace Proteomics.Processing.Steps
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Processing;
    using SelvaTor.Processing;
    using SelvaTor.Processing.Steps;
    using Proteomics.Core.Domain;
    using ObriRia.Core.Domain;


    /// <summary>
    /// Defines a contract to implement.
    /// </summary>
    public interface IPeptideIdentificationStep : IProcessingStep
    {
        /// <summary>
        /// Execute a complete iteration of a given algorithm.
        /// </summary>
        /// <param name="bw">Handle to the background worker.</param>
        /// <param name="run">The run object to be processed.</param>
        /// <param name="msMassSelector">ms mass selector (be it profile or centroid).</param>
        /// <param name="ms2MassSelector">The ms2 mass selector (be it profile or centroid).</param>
        /// <param name="specSmoother">Spectrum smoother.</param>
        /// <param name="peakDetector">Spectrum peak detector.</param>
        /// <param name="proteins">The digested proteins.</param>
        /// <returns>A list of PeptideSpectrumMatch objects that represent all the identified MS/MS spectra in the run.</returns>
        IList<PeptideSpectrumMatch> Execute(BackgroundWorker bw, Run run, AccurateMassSelector msMassSelector, AccurateMassSelector ms2MassSelector, ISmoothing specSmoother, ISpectralPeakDetection peakDetector, ICollection<Protein> proteins);
    }
}
