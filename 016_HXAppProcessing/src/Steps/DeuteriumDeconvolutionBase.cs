/*
 * Gives deuterium deconvolution steps a shared frame in which derived classes supply the spectrum
 * computation, a capability flag, and optionally their own start and end messages. ExecuteSingle
 * stores the computed spectrum on the run result. ValidateRunResult is available for derived
 * classes to check inputs before computing.
 */
using SelvaTor.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Events;
using System.ComponentModel;
using HXApp.Core.Domain;
namespace HXApp.Processing.Steps
{
    public abstract class DeuteriumDeconvolutionBase : ProcessingStepBase, IDeuteriumDeconvoluter
    {
        [Browsable(false)]
        protected OutputEvent Output { get; set; }

        [Browsable(false)]
        public abstract bool CanPerformFullSpectrumDeconvolution { get; }

        [Browsable(false)]
        protected virtual string BeginExecuteAllMessage
        {
            get { return "- Deconvoluting Spectra"; }
        }

        [Browsable(false)]
        protected virtual string EndExecuteAllMessage
        {
            get { return "- Done Deconvoluting Spectra"; }
        }

        /// <summary>
        /// Any exception from the derived computation is caught, which leaves the run result's
        /// DeconvolutionSpectrum as it was.
        /// </summary>
        public virtual void ExecuteSingle(RunResult runResult, IMassSpectrum observedSpectrum, IList<MSPeak> observedPeaks)
        {
            try
            {
                runResult.DeconvolutionSpectrum = GetDeconvolutedSpectrum(runResult, observedSpectrum, observedPeaks);
            }
            catch(Exception)
            {
            }
        }

        protected abstract IMassSpectrum GetDeconvolutedSpectrum(RunResult runResult, IMassSpectrum observedSpectrum, IList<MSPeak> observedPeaks);

        /// <summary>
        /// Checks, in order, the theoretical profile, the observed spectrum and the observed
        /// profile, and throws ArgumentException naming runResult on the first one that is null or
        /// empty. It reads runResult.Peptide, so only the peptide's theoretical profile is checked.
        /// </summary>
        protected virtual void ValidateRunResult(RunResult runResult)
        {
            if (runResult.Peptide.TheoreticalIsotopicProfile == null || !runResult.Peptide.TheoreticalIsotopicProfile.Peaks.Any())
            {
                throw new ArgumentException("Theoretical profile contains no peaks", "runResult");
            }
            if (runResult.Spectrum == null || !runResult.Spectrum.XValues.Any())
            {
                throw new ArgumentException("Obseved spectrum contains no data", "runResult");
            }
            if (runResult.ObservedIsotopicProfile == null || !runResult.ObservedIsotopicProfile.Peaks.Any())
            {
                throw new ArgumentException("Obseved profile contains no peaks", "runResult");
            }
        }
    }
}
