/*
 * Progress snapshot raised for each tool output line; IsIntermediate marks a placeholder estimate.
 */
using System;

namespace Proteowizard.SelvaTor.DataProvider.Tools.MSConvert
{
    public class MSConvertProgressUpdatedEventArgs : EventArgs
    {
        public bool IsIntermediate { get; set; }
        public double PercentProgress { get; set; }
        public string Message { get; set; }
        public string Step { get; set; }
    }
}
