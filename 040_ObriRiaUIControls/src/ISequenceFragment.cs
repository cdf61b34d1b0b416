/*
 * A fragment with start and stop positions, a list of values and a settable depth.
 */
using System.Collections.Generic;
namespace ObriRia.UI.Controls
{
    public interface ISequenceFragment
    {
        int StartAminoAcid { get; }

        int StopAminoAcid { get; }

        IList<double> Values { get; }

        int Depth { get; set; }
    }
}
