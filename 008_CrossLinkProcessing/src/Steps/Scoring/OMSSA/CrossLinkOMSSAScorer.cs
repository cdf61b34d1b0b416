/*
 * Computes three OMSSA-style scores for a cross-linked spectrum match from shared spectrum
 * parameters and match-specific parameters via XLinkAlgorithm. ExScore gives the first value and
 * EabScore the second. The third is another EabScore call on the beta counts when scoreBeta is
 * set, and otherwise repeats the second. An exception from any scoring call is replaced by an
 * ArgumentException whose message lists the inputs, without the original attached as inner
 * exception.
 */
namespace CrossLink.Processing.Steps.Scoring.OMSSA
{
    using System;

    using CrossLink.Core.Domain.OMSSA;
    using CrossLink.Processing.Algorithms;
    using CrossLink.Processing.Steps.CrossLinkPeptideSearch;

    public class CrossLinkOMSSAScorer: IOMSSALikeScorer
    {
        /// <summary>
        /// Callers receive the tuple as A, B and C in that order; A comes from the full parameter
        /// set, B and C from the per-chain ion counts.
        /// </summary>
        public (double A, double B, double C) Score(OMSSALikeSpectrumParameters shared, OMSSALikeSpecificParameters specific, bool scoreBeta)
        {
            double a = 100;
            double b = 100;
            double bestIonsB = 100;
            try
            {
                a = XLinkAlgorithm.ExScore(specific.MajorPeakFilter, shared.N, specific.Y, specific.H, shared.V,
                    specific.n, specific.l, shared.MZToleranceConstant, shared.MZRange);
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format(
                    "Invalid OMSSA Parameters: mpf={0}, N={1}, y={2}, h={3}, v={4}, n={5}, l={6}",
                    specific.MajorPeakFilter, shared.N, specific.Y, specific.H, shared.V, specific.n, specific.l));
            }

            try
            {
                b = XLinkAlgorithm.EabScore(specific.MajorPeakFilter, shared.Na, specific.Ya, specific.Ha, shared.V, shared.MZToleranceConstant, shared.MZRange);
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format(
                    "Invalid OMSSA Parameters: mpf={0}, N={1}, ya={2}, ha={3}, v={4}",
                    specific.MajorPeakFilter, shared.N, specific.Ya, specific.Ha, shared.V));
            }

            // B is copied first so that C falls back to it when the beta side is not scored.
            bestIonsB = b;
            if (scoreBeta)
            {
                try
                {
                    bestIonsB = XLinkAlgorithm.EabScore(
                        specific.MajorPeakFilter,
                        shared.Nb,
                        specific.Yb,
                        specific.Hb,
                        shared.V,
                        shared.MZToleranceConstant,
                        shared.MZRange);
                }
                catch (Exception)
                {
                    throw new ArgumentException(string.Format(
                        "Invalid OMSSA Parameters: mpf={0}, N={1}, yb={2}, hb={3}, v={4}",
                        specific.MajorPeakFilter, shared.N, specific.Yb, specific.Hb, shared.V));
                }
            }

            return (a, b, bestIonsB);
        }
    }
}
