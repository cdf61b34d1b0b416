/*
 * Declares a processing step with a flag for full-spectrum support and a single-call entry that
 * takes a run result, one observed spectrum and its peaks.
 */
using HXApp.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using System.Collections.Generic;

namespace HXApp.Processing.Steps
{
    public interface IDeuteriumDeconvoluter : IProcessingStep
    {
        bool CanPerformFullSpectrumDeconvolution { get; }

        void ExecuteSingle(RunResult runResult, IMassSpectrum observedSpectrum, IList<MSPeak> observedPeaks);
    }
}
