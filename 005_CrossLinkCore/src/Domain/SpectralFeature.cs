/*
 * Defines spectral feature records. SpectralFeature is a plain settable record with an empty
 * DecoyFeature subtype. FragmentFeature wraps one CrossLinkFragment with its expected and observed
 * peaks, and derives its charge, mass, score, simplicity, origin complexity and a sequence key
 * from that fragment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;

namespace CrossLink.Core.Domain
{
    public class SpectralFeature : ISpectralFeature
    {
        public double MonoIsotopicMass { get; set; }
        public int Charge { get; set; }
        public int IsotopeOffset { get; set; }
        public double Score { get; set; }
        public double FitScore { get; set; }
        public double ScaledIntensity { get; set; }
        public double OERatio { get; set; }
        public double Intensity { get; set; }
        public List<MSPeak> Expected { get; set; }
        public List<MSPeak> Observed { get; set; }
        public int OriginComplexity { get; set; } = 1;
    }

    public class DecoyFeature : SpectralFeature { }

    /// <summary>
    /// IsReference = true makes DataContract serialization keep object identity, so a fragment or
    /// peak list shared between features is written only once. Only members marked DataMember are
    /// serialized, so Score and the computed members are not written.
    /// </summary>
    [DataContract(IsReference = true)]
    public class FragmentFeature : ISpectralFeature
    {
        /// <summary>
        /// Null peak lists become empty lists. OERatio is the observed count over the expected
        /// count as a double; for example, 3 of 4 gives 0.75. With no expected peaks it is
        /// Infinity, or NaN when both lists are empty. A call with exactly three arguments binds
        /// here rather than to the next overload, because C# prefers the candidate that needs no
        /// defaulted parameters.
        /// </summary>
        public FragmentFeature(CrossLinkFragment frag, List<MSPeak> exp, List<MSPeak> obs)
        {
            Fragment = frag;
            Expected = exp ?? new List<MSPeak>();
            Observed = obs ?? new List<MSPeak>();
            Intensity = Observed.Sum(p => p.Intensity);
            OERatio = (double)Observed.Count / Expected.Count;
            Score = frag.Weight;
        }
        public FragmentFeature(
            CrossLinkFragment fragment,
            List<MSPeak> expProf,
            List<MSPeak> obsProf,
            double cos = 1,
            double scaledIntensity = 1,
            double oer = 1)
        {
            // Takes the fit, scaled intensity and ratio as given, and leaves Intensity at 0.
            Fragment = fragment;
            Score = fragment.Weight;
            Expected = expProf ?? new List<MSPeak>();
            Observed = obsProf ?? new List<MSPeak>();
            FitScore = cos;
            ScaledIntensity = scaledIntensity;
            OERatio = oer;
        }
        public double Score { get; set; }
        public int Charge => Fragment.Charge;
        public double MonoIsotopicMass => Fragment.MonoIsotopicMass;
        [DataMember]
        public double RT { get; set; }
        [DataMember]
        public CrossLinkFragment Fragment { get; set; }
        [DataMember]
        public double FitScore { get; set; }
        [DataMember(Name = "Hamming")]
        public double ScaledIntensity { get; set; }
        [DataMember]
        public double OERatio { get; set; }
        [DataMember(Name = "SumIntensity")]
        public double Intensity { get; set; }
        [DataMember]
        public List<MSPeak> Expected { get; set; }
        [DataMember]
        public List<MSPeak> Observed { get; set; }
        public int OriginComplexity => CalculateOriginComplexity();
        /// <summary>
        /// A fragment that is neither inner nor internal is simple when, with only one side
        /// present, that side is not the parent ion. When both sides are present, the parent-ion
        /// checks do not apply.
        /// </summary>
        public bool IsSimple =>
            !Fragment.IsInner &&
            !Fragment.IsInternal &&
            (Fragment.AlphaFragment != null ||
            !Fragment.BetaFragment.IsParentIon) &&
            (Fragment.BetaFragment != null ||
            !Fragment.AlphaFragment.IsParentIon);

        /// <summary>
        /// Starts at 1 and adds 1 for each side that is not the parent ion and 1 for each side that
        /// is an internal ion. It adds another 1 for a cleaved link whose cross-linker has site-1
        /// masses in exactly one of its long and short lists. For example, a non-parent alpha with
        /// a parent beta gives 2. The value is recomputed on every read of OriginComplexity.
        /// </summary>
        public int CalculateOriginComplexity()
        {
            var val = 1;
            if (Fragment.AlphaFragment != null &&
                !Fragment.AlphaFragment.IsParentIon) val++;
            if (Fragment.AlphaFragment != null &&
                Fragment.AlphaFragment.IsInternalIon) val++;
            if (Fragment.BetaFragment != null &&
                Fragment.BetaFragment.IsInternalIon) val++;
            if (Fragment.BetaFragment != null &&
                !Fragment.BetaFragment.IsParentIon) val++;
            if (Fragment.IsCleavedLink &&
                Fragment.Precursor.CrossLinker != null &&
                Fragment.Precursor.CrossLinker.CleavedLongSite1Masses.Any() !=
                Fragment.Precursor.CrossLinker.CleavedShortSite1Masses.Any()) val++;
            return val;
        }

        /// <summary>
        /// Joins the alpha sequence, beta sequence and modification name with underscores,
        /// substituting "-", "." and "[]" for missing parts. For example, an alpha "PEPK" with no
        /// beta and no modification gives "PEPK_._[]".
        /// </summary>
        public string UniqueSequenceKey => (Fragment?.AlphaFragment?.Sequence ?? "-") + "_" +
                                           (Fragment?.BetaFragment?.Sequence ?? ".") + "_" +
                                           (Fragment?.MassModification?.Name ?? "[]");
    }
}
