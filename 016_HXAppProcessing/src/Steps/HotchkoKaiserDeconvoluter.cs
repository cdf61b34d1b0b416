/*
 * Deconvolutes the whole resampled isotopic profile into a deuterium-distribution spectrum,
 * damping the frequency-domain quotient with a Kaiser window. GetDeconvolutedSpectrum resamples
 * the observed spectrum at the run's resampling distance, predicts a theoretical profile on the
 * same grid, Fourier transforms both intensity arrays and divides them. The half-shifted quotient
 * is multiplied by a window built by CreateKaiserWindow from the run's beta, with Bessel supplying
 * its values, then shifted back and inverted. The result is realigned using the number of grid
 * points before the first theoretical peak and scaled so its largest magnitude is 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Numerics;
using System.Reflection;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

using HXApp.Core.Domain;
using HXApp.Processing.Utility;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// Hotchko's Kaiser Window Deconvolution method.
    /// </summary>
    [Export]
    [Export(typeof(IDeuteriumDeconvoluter))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class HotchkoKaiserDeconvoluter : DeuteriumDeconvolutionBase
    {
        #region Constants

        protected const double DefaultDataSpacing = 0.0077;
        protected const double DefaultPeakWidth = 0.023;
        /// <summary>
        /// Fraction of the tallest observed peak that a peak must exceed to count toward the
        /// average peak width.
        /// </summary>
        protected const double SignificantPeakThreshold = 0.3;

        #endregion

        #region Constructor

        [ImportingConstructor]
        public HotchkoKaiserDeconvoluter(IEventAggregator eventAggregator)
        {
            Output = eventAggregator.GetEvent<OutputEvent>();
            Name = "Full (Kaiser Window) Deconvoluter";
        }

        #endregion

        /// <summary>
        /// True because every point of the resampled profile enters the transform, not just the
        /// centroided peaks.
        /// </summary>
        public override bool CanPerformFullSpectrumDeconvolution => true;

        protected override IMassSpectrum GetDeconvolutedSpectrum(RunResult runResult, IMassSpectrum observedSpectrum, IList<MSPeak> observedPeaks)
        {
            ValidateRunResult(runResult);
            double maxPeakIntensity = runResult.ObservedIsotopicProfile.Max(peak => peak.Intensity);
            // The width comes from the run's observed isotopic profile, not from the observedPeaks
            // argument.
            double averagePeakWidth = runResult.ObservedIsotopicProfile.Peaks.Where(peak => peak.Intensity > SignificantPeakThreshold * maxPeakIntensity).Average(peak => peak.Width);
            // calculate parameters.
            double deuteriumSpacing = runResult.DeconvolutionResamplingDistance;
            // regular spacing.
            IXYData regularSpacedObservedSpectrum = DataHelper.ConvertIrregularSpacedDataToRegular(observedSpectrum, deuteriumSpacing);
            // Bounds come from the original observed spectrum, not the regular grid, so the count
            // check below fails if the two grids differ in length.
            IXYData regularSpacedTheoreticalSpectrum = DataHelper.PredictProfileData(
                runResult.Peptide.TheoreticalIsotopicProfile, observedSpectrum.XValues.First(),
                observedSpectrum.XValues.Last(), deuteriumSpacing, averagePeakWidth, false);
            if (regularSpacedObservedSpectrum.Count != regularSpacedTheoreticalSpectrum.Count)
                throw new Exception(
                    "Failure in regular spacing: observed and theoretical spectrum have different data counts.");
            // do deconvolution.
            int dataPointCount = regularSpacedTheoreticalSpectrum.Count;
            // Normalization sums come from the isotopic profiles' peak intensities, not from the
            // resampled grid values, so the transformed vectors need not sum to 1.
            double sumObservedIntensity = runResult.ObservedIsotopicProfile.Sum(peak => peak.Intensity);
            double sumTheoreticalIntensity = runResult.Peptide.TheoreticalIsotopicProfile.Sum(peak => peak.Intensity);
            // Counts grid points below the first theoretical peak m/z; this count sets the shift
            // that aligns the inverse transform with the theoretical start.
            int dataPointBeforePeak =
                regularSpacedObservedSpectrum.XValues.Count(item =>
                    item < runResult.Peptide.TheoreticalIsotopicProfile.FirstPeak.MZ);
            // FFT transformation.
            Complex[] spectrumVector = regularSpacedObservedSpectrum.YValues.Select(intensity => new Complex(intensity / sumObservedIntensity, 0.0)).ToArray();
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(spectrumVector);
            Complex[] profileVector = regularSpacedTheoreticalSpectrum.YValues.Select(intensity => new Complex(intensity / sumTheoreticalIntensity, 0.0)).ToArray();
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(profileVector, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            // F = F(D).
            Complex[] resultVector = new Complex[dataPointCount];
            for (int i = 0; i < dataPointCount; i++)
                resultVector[i] = spectrumVector[i] / profileVector[i];
            // use Kaiser window to filter high frequency noise.
            Complex[] SShiftedResultVector = FFTUtility.HalfShiftFFT(resultVector);
            // The window is real-valued and as long as the quotient: weight 1 at the centre of the
            // vector, falling toward both ends.
            Complex[] windowVector = CreateKaiserWindow(SShiftedResultVector.Length, runResult.DeconvolutionKaiserBeta).Select(val => new Complex(val, 0.0)).ToArray();
            // Each frequency bin is scaled by its weight; the second HalfShiftFFT call is the
            // unshift step before the inverse transform.
            for (int i = 0; i < SShiftedResultVector.Length; i++)
            {
                SShiftedResultVector[i] = SShiftedResultVector[i] * windowVector[i];
            }
            // unshift.
            Complex[] UnShiftedInverseFFTResult = FFTUtility.HalfShiftFFT(SShiftedResultVector);
            // inverse FFT and get final result. 
            MathNet.Numerics.IntegralTransforms.Fourier.Inverse(UnShiftedInverseFFTResult, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            // m/z alignment issues need to shift to theoretical start.
            IList<Complex> filledResult = FFTUtility.Transpose(UnShiftedInverseFFTResult, UnShiftedInverseFFTResult.Length - 1 - dataPointBeforePeak);

            List<XYPoint> deuteriumSpectrumPoints = new List<XYPoint>();
            // The shift passed to Transpose is length − 1 − dataPointBeforePeak, so 100 points
            // with 20 before the first peak give 79. The largest magnitude is the divisor, so the
            // top output point is 1.0.
            double maxIntensity =
                filledResult.Max(val => val.Magnitude);

            // X values come from the regular grid, and only points inside the run's original
            // spectrum range are kept, so the output can be shorter than the grid.
            for (int i = 0; i < dataPointCount; i++)
            {
                XYPoint point = new XYPoint(regularSpacedObservedSpectrum.XValues[i], filledResult[i].Magnitude / maxIntensity);
                // keep points within the original m/z range.
                if (point.X >= runResult.Spectrum.XValues[0] &&
                    point.X <= runResult.Spectrum.XValues[runResult.Spectrum.Count - 1])
                {
                    deuteriumSpectrumPoints.Add(point);
                }
            }

            return new MassSpectrum(deuteriumSpectrumPoints, runResult.Spectrum);
        }

        #region Helper

        /// <summary>
        /// Set value equal to zero if point not in desired region.
        /// </summary>
        private static void ZeroFilterSpectrum(IXYData spectrum, IEnumerable<Range> massRanges)
        {
            IList<Range> filterList = massRanges as IList<Range> ?? massRanges.ToList();
            for (int i = 0; i < spectrum.Count; i++)
            {
                if (filterList.FirstOrDefault(deutMass => deutMass.ContainsValue(spectrum.XValues[i])) == null)
                    spectrum.YValues[i] = 0.0;
            }
        }

        /// <summary>
        /// http://en.wikipedia.org/wiki/Kaiser_window.
        /// </summary>
        /// <param name="L">Double length of window.</param>
        /// <param name="beta">Kaiser Alpha value in delphi version.</param>
        /// <returns>Window Vector.</returns>
        private static double[] CreateKaiserWindow(int L, double beta)
        {
            double[] window = new double[L];
            // precompute.
            for (int i = 0; i < L; i++)
            {
                // Weight is I0(beta·sqrt(1 − t²)) / I0(beta), with t from −1 at index 0 to +1 at
                // index L − 1. The centre gets 1 and the ends get 1 / I0(beta); beta 0 gives all
                // ones (no filtering), and a larger beta tapers the ends more.
                window[i] = Bessel(beta * Math.Sqrt(1.0 - Math.Pow((i - ((L - 1) / 2.0)) / ((L - 1) / 2.0), 2))) / Bessel(beta);
            }
            return window;
        }

        /// <summary>
        /// Polynomial approximation of the zeroth-order modified Bessel function I0, with one form
        /// for |x| below 3.75 and an exponentially scaled form above it; Bessel(0) returns exactly
        /// 1.
        /// </summary>
        private static double Bessel(double x)
        {
            double ax, ans, y;
            if ((ax = Math.Abs(x)) < 3.75)
            {
                y = x / 3.75;
                y = y * y;
                ans = 1.0 + y * (3.5156229 + y * (3.0899424 + y * (1.2067492
                    + y * (0.2659732 + y * (0.0360768 + y * 0.0045813)))));
            }
            else
            {
                y = 3.75 / ax;
                ans = Math.Exp(ax) / Math.Sqrt(ax) * (0.39894228 + y * (0.01328592
                    + y * (0.00225319 + y * (-0.00157565 + y * (0.00916281
                    + y * (-0.02057706 + y * (0.02635537 + y * (-0.01647633
                    + y * 0.00392377))))))));
            }
            return ans;
        }
        #endregion
    }
}
