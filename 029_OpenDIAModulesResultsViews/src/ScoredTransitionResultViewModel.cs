/*
 * Exposes one scored transition result to the result grid, with each property reading the wrapped
 * result on every access.
 */
using System.Collections.Generic;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using OpenDIA.Core.Domain;
using ObriRia.Core.Domain;

namespace OpenDIA.Modules.Results.Views
{
    public class ScoredTransitionResultViewModel : ViewModelBase
    {
        /// <summary>
        /// The result is not checked, so a null one makes each property throw when first read.
        /// </summary>
        public ScoredTransitionResultViewModel(ScoredTransitionResult transitionResult)
        {
            TransitionResult = transitionResult;
        }

        public ScoredTransitionResult TransitionResult { get; }

        public long GroupID => TransitionResult.GroupID;
        /// <summary>
        /// Reads through Run, so a result without a run throws here.
        /// </summary>
        public string FileName => TransitionResult.Run.FileName;
        /// <summary>
        /// RT and the two peak widths come from the result's minute values.
        /// </summary>
        public double RT => TransitionResult.RTMinutes;
        public double LeftWidth => TransitionResult.LeftWidthMinutes;
        public double RightWidth => TransitionResult.RightWidthMinutes;
        public double iRT => TransitionResult.iRT;
        public string Sequence => TransitionResult.Sequence;
        public int Charge => TransitionResult.Charge;
        public double MZ => TransitionResult.MZ;
        public double Intensity => TransitionResult.Intensity;
        public string ProteinName => TransitionResult.ProteinName;
        public double DeltaRT => TransitionResult.DeltaRT;
        public double MScore => TransitionResult.MScore;
        public double DScore => TransitionResult.DScore;
        /// <summary>
        /// The cached parent chromatogram and the per-fragment map are passed on from the result
        /// unchanged.
        /// </summary>
        public IIonChromatogram CachedParentXIC => TransitionResult.CachedParentXIC;
        public IDictionary<FragmentIon, IIonChromatogram> CachedTransitionXICs => TransitionResult.CachedTransitionXICs;
        public Range SwathWindow => TransitionResult.SwathWindow;
        public IList<AssessmentFlag> Flags => TransitionResult.Flags;
    }
}
