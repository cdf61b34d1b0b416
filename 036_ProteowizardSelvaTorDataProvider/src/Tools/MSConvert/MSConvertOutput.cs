/*
 * Result of one conversion run, with the input paths split into converted and failed.
 */
using System.Collections.Generic;

namespace Proteowizard.SelvaTor.DataProvider.Tools.MSConvert
{
    public class MSConvertOutput
    {
        public IEnumerable<string> SuccessFiles { get; set; }
        public IEnumerable<string> FailedFiles { get; set; }
    }
}
