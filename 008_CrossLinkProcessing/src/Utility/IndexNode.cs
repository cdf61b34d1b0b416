/*
 * Value type pairing a string Key with an integer Charge.
 */
using Accord.Statistics.Analysis;
using SelvaTor.Core.Indexing;
using ObriRia.Core.Utility;

namespace CrossLink.Processing.Utility
{
    public struct IndexNode
    {
        public string Key { get; set; }

        public int Charge { get; set; }
    }
}
