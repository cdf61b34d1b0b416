/*
 * Contract that turns an item, a retention time and a mass-indexed spectrum into shared spectrum
 * parameters and item-specific parameters for OMSSA-like scoring.
 */
namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    using SelvaTor.Core.Domain;
    using CrossLink.Core.Domain;
    using CrossLink.Core.Domain.OMSSA;
    using SelvaTor.Core.Indexing;

    public interface IOMSSALikeParameterizer<TItem>
    {
        bool IsReady { get; }
        OMSSALikeSpectrumParameters GetSpectrumParameters(TItem item, double RT, HashMassIndex<MSPeak> spectrum);
        OMSSALikeSpecificParameters GetSpecificParameters(TItem item, double RT, HashMassIndex<MSPeak> spectrum);
    }
}
