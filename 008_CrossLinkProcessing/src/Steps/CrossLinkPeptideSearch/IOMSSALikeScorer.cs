/*
 * Turns shared and specific parameters into three score values; a flag selects beta scoring.
 */
using CrossLink.Core.Domain.OMSSA;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public interface IOMSSALikeScorer
    {
        (double A, double B, double C) Score(OMSSALikeSpectrumParameters shared, OMSSALikeSpecificParameters specific, bool scoreBeta);
    }
}
