/*
 * Scores a spectrum match by counting fragment features with distinct first observed peaks and
 * passing that count, the spectrum's peak count, a fixed tolerance and a fixed peak limit to an
 * XLinkAlgorithm scoring routine. One overload calls EabScore with the caller's N and H. The other
 * calls ExScore with top-peak counts and a candidate count. Both turn any scoring exception into
 * an ArgumentException listing the inputs.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Algorithms;
using SelvaTor.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Extensions;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public static class OMSSAScorer
    {
        public static double ScoreUniqueMonoisotopicPeaks(SelvaTor.Processing.MSDataTools tools, IList<MSPeak> spectrum, HashSet<FragmentFeature> features, bool mpf, int N, int H)
        {
            // The tolerance is taken at mass 1000, so one m/z tolerance applies to the whole
            // spectrum.
            double tolerance = tools.MassSelector.GetMZToleranceForMass(1000);
            int highYieldPeakLimit = 1200;
            // Features sharing the same first observed peak count once; each feature needs at
            // least one observed peak.
            int y = features.DistinctBy(p => p.Observed[0]).Count();
            try
            {
                return XLinkAlgorithm.EabScore(mpf, N, y, H, spectrum.Count, tolerance, highYieldPeakLimit);
            }
            catch (Exception e)
            {
                throw new ArgumentException(string.Format("Invalid OMSSA Parameters: mpf={0}, N={1}, y={2}, h={3}, v={4}", mpf, N, y, H, spectrum.Count));
            }
        }
        public static double ScoreUniqueMonoisotopicPeaks(SelvaTor.Processing.MSDataTools tools, IList<MSPeak> spectrum, HashSet<FragmentFeature> features, bool mpf, int topPeaksN, int topPeaksL, int spectrumCandidatesCount, int Hi)
        {
            double tolerance = tools.MassSelector.GetMZToleranceForMass(1000);
            int highYieldPeakLimit = 1200;
            // Unlike the other overload, distinctness here is by m/z value, so separate peaks with
            // equal m/z count once.
            int y = features.DistinctBy(p => p.Observed[0].MZ).Count();
            try
            {
                return XLinkAlgorithm.ExScore(mpf, spectrumCandidatesCount, y, Hi, spectrum.Count, topPeaksN, topPeaksL, tolerance, highYieldPeakLimit);
            }
            catch (Exception e)
            {
                // The message records every scoring input so a failing call can be reproduced.
                throw new ArgumentException(string.Format("Invalid OMSSA Parameters: mpf={0}, N={1}, y={2}, h={3}, v={4}, n={5}, l={6}", mpf, spectrumCandidatesCount, y, Hi, spectrum.Count, topPeaksN, topPeaksL));
            }
        }
    }
}
