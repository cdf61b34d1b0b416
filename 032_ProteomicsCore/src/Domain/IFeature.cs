using System.Collections.Generic;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// An isotopic feature seen in one run: observed and theoretical profiles, its elution window
    /// and the deuterium-expansion data computed for it.
    /// </summary>
    public interface IFeature
    {
        double StartRT { get; }

        double EndRT { get; }

        double MonoIsotopicMass { get; }

        int Charge { get; }

        Run Run { get; }

        IsotopicProfile IsotopicProfile { get; }

        IsotopicProfile TheoreticalIsotopicProfile { get; }

        /// <summary>
        /// NaN when no observed profile is known.
        /// </summary>
        double SummedObservedProfileIntensity { get; }

        double MaxObservedProfileIntensity { get; }

        double SpectralComplexity { get; set; }

        DeuteriumExpansionSweepingFunction DeuteriumExpansionSweepingFunction { get; set; }

        /// <summary>
        /// Keyed by labeling name.
        /// </summary>
        Dictionary<string, IMassSpectrum> ExpandedFullSpectra { get; }

        Dictionary<string, IMassSpectrum> ExpandedTargetSpectra { get; }

        Dictionary<string, List<Range>> ExpandedTargetPeakRanges { get; }
    }
}
