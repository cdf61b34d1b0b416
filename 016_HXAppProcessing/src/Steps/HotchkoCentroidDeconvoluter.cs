/*
 * Turns an observed isotopic envelope into a normalized deuterium-distribution spectrum using only
 * its centroided peaks. GetDeconvolutedSpectrum resamples the observed profile onto a regular m/z
 * grid, predicts a theoretical profile on the same grid, and pairs each observed peak with its
 * nearest grid index and a theoretical isotope intensity. The two peak-intensity vectors are
 * Fourier transformed, divided element by element and inverse transformed. The magnitudes are
 * scaled so the largest is 1 and written back at the peak grid positions, with every other grid
 * point set to zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Numerics;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

using HXApp.Core.Domain;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// Hotchko's Centroid Deconvolution method.
    /// </summary>
    [Export]
    [Export(typeof(IDeuteriumDeconvoluter))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class HotchkoCentroidDeconvoluter : DeuteriumDeconvolutionBase
    {
        #region Constructor

        [ImportingConstructor]
        public HotchkoCentroidDeconvoluter(IEventAggregator eventAggregator)
        {
            Output = eventAggregator.GetEvent<OutputEvent>();

            Name = "Centroid Deconvoluter";
        }

        #endregion

        /// <summary>
        /// False because the result carries values only at centroided peak positions; all other
        /// grid points are zero.
        /// </summary>
        public override bool CanPerformFullSpectrumDeconvolution => false;

        protected override IMassSpectrum GetDeconvolutedSpectrum(RunResult runResult, IMassSpectrum observedSpectrum,
            IList<MSPeak> observedPeaks)
        {
            ValidateRunResult(runResult);
            // s(mz) = convolute(centroid(d(mz)), g(mz,D))
            double maxPeakIntensity = observedPeaks.Max(peak => peak.Intensity);
            // Only peaks above 30% of the tallest count toward the width used for the theoretical
            // profile; Max throws on an empty peak list, so at least one peak is required.
            double averagePeakWidth = observedPeaks.Where(peak => peak.Intensity > 0.3 * maxPeakIntensity).Average(peak => peak.Width);
            // calculate parameters.
            double deuteriumSpacing = 0.0;
            double maxObservedIntensity = observedSpectrum.YValues.Max();
            // The grid spacing is the mean distance from the first most intense point to its
            // neighbours: points at 500.00, 500.01 and 500.03 with the maximum in the middle give
            // (0.01 + 0.02) / 2 = 0.015, and an end point uses its single neighbour.
            for (int i = 0; i < observedSpectrum.Count; i++)
            {
                if (Math.Abs(observedSpectrum.YValues[i] - maxObservedIntensity) < 1e-08)
                {
                    double totalSpacing = 0.0;
                    int spanCount = 0;
                    if (i != 0)
                    {
                        totalSpacing += Math.Abs(observedSpectrum.XValues[i] - observedSpectrum.XValues[i - 1]);
                        spanCount++;
                    }
                    if (i != observedSpectrum.Count - 1)
                    {
                        totalSpacing += Math.Abs(observedSpectrum.XValues[i + 1] - observedSpectrum.XValues[i]);
                        spanCount++;
                    }
                    if (spanCount == 0)
                        throw new Exception("Failure in getting average data spacing: whole spectrum is 1 point only.");
                    deuteriumSpacing = totalSpacing / spanCount;
                    break;
                }
            }
            // regular spacing.
            IXYData regularSpacedObservedSpectrum = DataHelper.ConvertIrregularSpacedDataToRegular(observedSpectrum,
                deuteriumSpacing);
            // The theoretical profile spans the first and last regular grid values with the same
            // spacing and averaged width, so the two arrays should match point for point, which
            // the count check enforces.
            IXYData regularSpacedTheoreticalSpectrum = DataHelper.PredictProfileData(
                runResult.Peptide.TheoreticalIsotopicProfile, regularSpacedObservedSpectrum.XValues.First(),
                regularSpacedObservedSpectrum.XValues.Last(), deuteriumSpacing, averagePeakWidth, false);
            if (regularSpacedObservedSpectrum.Count != regularSpacedTheoreticalSpectrum.Count)
                throw new Exception(
                    "Failure in regular spacing: observed and theoretical spectrum have different data counts.");
            // smash data by window size and centroid analysis.(incremental window in mz domain).
            List<int> peakWindowIndices = new List<int>();
            List<double> peakIntensities = new List<double>();
            List<double> theoreticalPeakIntensities = new List<double>();
            foreach (MSPeak peak in observedPeaks)
            {
                // SelectNearest snaps each peak m/z to the closest grid point. If two peaks land
                // on the same index, the refill loop uses only the first of them.
                int centerIndex = SearchUtility.BinarySearch(regularSpacedObservedSpectrum.XValues, peak.MZ, NotFoundSearchOption.SelectNearest);
                if(centerIndex < 0)
                    throw new Exception("Error occured when getting m/z window around peak.");
                peakWindowIndices.Add(centerIndex);
                peakIntensities.Add(peak.Intensity);

                // Isotope index is the m/z offset times charge, rounded: an offset of 1.003 at
                // charge 2 gives round(2.006) = 2, the third theoretical peak; a negative index
                // pairs the peak with zero intensity.
                int peakChargeIndex =
                    (int)Math.Round((peak.MZ - runResult.Peptide.MonoIsotopicMass) * runResult.Peptide.Charge);
                theoreticalPeakIntensities.Add(peakChargeIndex < 0
                    ? 0.0
                    : runResult.Peptide.TheoreticalIsotopicProfile[peakChargeIndex].Intensity);
            }
            int dataPointCount = regularSpacedTheoreticalSpectrum.Count;
            double sumObservedIntensity = peakIntensities.Sum();
            double sumTheoreticalIntensity = theoreticalPeakIntensities.Sum();
            // FFT transform.
            Complex[] peakComplexVector = peakIntensities.Select(intensity => new Complex(intensity / sumObservedIntensity, 0.0)).ToArray();
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(peakComplexVector);
            Complex[] theoreticalPeakComplexVector = theoreticalPeakIntensities.Select(intensity => new Complex(intensity / sumTheoreticalIntensity, 0.0)).ToArray();
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(theoreticalPeakComplexVector, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            // F = F(D).
            Complex[] resultComplexVector = new Complex[peakWindowIndices.Count];
            for (int i = 0; i < peakWindowIndices.Count; i++)
            {
                // Dividing the transforms undoes the convolution with the theoretical pattern,
                // leaving the deuterium distribution in frequency space.
                resultComplexVector[i] = peakComplexVector[i] / theoreticalPeakComplexVector[i];
            }
            // inverse FFT and get final result. 
            MathNet.Numerics.IntegralTransforms.Fourier.Inverse(resultComplexVector, MathNet.Numerics.IntegralTransforms.FourierOptions.AsymmetricScaling);
            // refill data to regular spacing.
            List<XYPoint> deuteriumSpectrumPoints = new List<XYPoint>();
            // Dividing by the largest magnitude makes the strongest recovered peak 1.0; only
            // magnitudes are kept, so phase is dropped.
            double maxIntensity =
                resultComplexVector.Max(val => val.Magnitude);

            for (int i = 0; i < dataPointCount; i++)
            {
                XYPoint point;
                // Entry k of the result belongs to the grid index of the k-th observed peak; grid
                // points with no peak get 0.
                int windowIndex = peakWindowIndices.IndexOf(i);
                if (windowIndex > -1)
                {
                    point = new XYPoint(regularSpacedObservedSpectrum.XValues[i], 
                        resultComplexVector[windowIndex].Magnitude / maxIntensity);
                }
                else
                {
                    point = new XYPoint(regularSpacedObservedSpectrum.XValues[i], 0d);
                }

                // keep points within the original m/z range.
                if (point.X >= runResult.Spectrum.XValues[0] &&
                    point.X <= runResult.Spectrum.XValues[runResult.Spectrum.Count - 1])
                {
                    deuteriumSpectrumPoints.Add(point);
                }
            }

            return new MassSpectrum(deuteriumSpectrumPoints, runResult.Spectrum);
        }
    }
}
