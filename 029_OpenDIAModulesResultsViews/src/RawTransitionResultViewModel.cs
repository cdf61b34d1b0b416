/*
 * Wraps one raw transition result for binding, reading each field from the wrapped result on every
 * access, so nothing is cached here.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using OpenDIA.Core.Domain;
using ObriRia.Core.Domain;

namespace OpenDIA.Modules.Results.Views
{
    public class RawTransitionResultViewModel : ViewModelBase
    {
        /// <summary>
        /// The result is not checked, so a null one makes every property below throw on its first
        /// read.
        /// </summary>
        public RawTransitionResultViewModel(RawTransitionResult transitionResult)
        {
            TransitionResult = transitionResult;
        }

        public RawTransitionResult TransitionResult { get; }
        
        public string GroupID => TransitionResult.GroupID;
        public string PeptideGroupLabel => TransitionResult.PeptideGroupLabel;
        public double RT => TransitionResult.RT;
        public double? NormRT => TransitionResult.NormRT;
        public string Sequence => TransitionResult.Sequence;
        public int Charge => TransitionResult.Charge;
        public double MZ => TransitionResult.MZ;
        public double Intensity => TransitionResult.Intensity;
        public string ProteinName => TransitionResult.ProteinName;
        public double DeltaRT => TransitionResult.DeltaRT;
        
        /// <summary>
        /// Unlike the fields above, these scores can be null, so bindings must allow an empty
        /// value.
        /// </summary>
        public int? NrPeaks => TransitionResult.NrPeaks;
        public double? PeakApicesSum => TransitionResult.PeakApicesSum;
        public double? InitialPeakQuality => TransitionResult.InitialPeakQuality;
        public double? RTScore => TransitionResult.RTScore;
        public double? TotalXIC => TransitionResult.TotalXIC;
    }
}
