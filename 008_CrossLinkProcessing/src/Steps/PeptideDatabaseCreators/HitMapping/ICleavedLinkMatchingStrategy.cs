/*
 * Contract for matching cleaved-link fragments. It exposes a linker, proteins keyed by integer, a
 * mass index of entries naming protein, start, end and ion type, and a hit map. It validates and
 * stores six sets of matched indices for each retention time.
 */
namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.HitMapping
{
    using CrossLink.Core.Domain;
    using SelvaTor.Core.Indexing;

    using ObriRia.Core.Domain;
    using System.Collections.Generic;


    public interface ICleavedLinkMatchingStrategy
    {
        FragmentHitMap HitMap { get; }
        CrossLinker Linker { get; }
        Dictionary<int, Protein> Proteins { get;  }
        HashMassIndex<(int protein, int start, int end, ReductionIonType fragment)> FragmentDatabase { get; }
        void ValidateAndStore(double rt, ISet<int> freeMatched, ISet<int> complementMatched, ISet<int> longMatched, ISet<int> shortMatched,
                              ISet<int> heteroLongMatched, ISet<int> heteroShortMatched);
    }
}
