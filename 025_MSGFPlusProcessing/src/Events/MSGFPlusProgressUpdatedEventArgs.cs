/*
 * Carries one tool output line; search lines also carry overall percent and step, while
 * intermediate lines leave them unset.
 */
using System;

namespace MSGFPlus.Processing.Events
{
    public class MSGFPlusProgressUpdatedEventArgs : EventArgs
    {
        public bool IsIntermediate { get; set; }
        public double PercentProgress { get; set; }
        public string Message { get; set; }
        public string Step { get; set; }
    }
}
