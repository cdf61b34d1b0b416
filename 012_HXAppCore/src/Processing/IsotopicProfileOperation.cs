/*
 * Records one isotopic-profile edit: an operation type, a peak index and a new peak.
 */
using SelvaTor.Core.Domain;
using System;

namespace HXApp.Core.Processing
{
    public class IsotopicProfileOperation
    {
        public IsotopicProfileOperationType Type { get; set; }
        public int PeakIndex { get; set; }
        public MSPeak NewPeak { get; set; }
    }
}
