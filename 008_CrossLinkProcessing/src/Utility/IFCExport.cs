/*
 * Formats isotopic feature components as comma-separated text: a fixed header row, and for each
 * Record call one row per observed isotope. Each call takes a new id from a static counter shared
 * by all instances, so every row from one call carries the same id, and ids grow in call order
 * across the process.
 */
using System.Collections.Generic;
namespace CrossLink.Processing.Utility
{
    public class IFCExport
    {
        /// <summary>
        /// The column order must match the twenty values joined in Record; adding or moving a field
        /// in one place means changing the other too.
        /// </summary>
        public string Header => string.Join(",",
            new[]
            {
                "Peptide ID",
                "Group ID",
                "ID",
                "MS Level",
                "RT",
                "OE Ratio",
                "Cosine",
                "I-SAD",
                "m/z observed",
                "m/z expected",
                "I observed",
                "I expected",
                "z",
                "isotope",
                "m/z velocity",
                "m/z accel",
                "m/z jerk",
                "I velocity",
                "I accel",
                "I jerk"
            });

        /// <summary>
        /// Starts at 0, so the first record gets id 1.
        /// </summary>
        static int _id = 0;
        static readonly object idLock = new object();

        public string Record(ObriRia.Processing.Utility.IsotopicFeatureComponents x)
        {
            int id = 0;
            // Increment and copy happen together under the lock, so two threads can never receive
            // the same id.
            lock (idLock)
            {
                _id++;
                id = _id;
            }

            var vals = new List<string>();

            // MZobs sets the row count, so MZexp, Iobs and Iexp must be at least as long. The
            // derivative arrays may be shorter, and their missing positions are written as NaN.
            for (int isotope = 0; isotope < x.MZobs.Length; isotope++)
            {
                // write every record AD-NAUSEUM, redundant, not quick.
                var reterror = string.Join(",", x.ParentID,
                                                x.GroupID,
                                                id,
                                                x.MSLevel,
                                                x.RT,
                                                x.OERatio,
                                                x.IntensityCosine,
                                                x.SAD,
                                                x.MZobs[isotope],
                                                x.MZexp[isotope],
                                                x.Iobs[isotope],
                                                x.Iexp[isotope],
                                                x.Charge,
                                                isotope,
                                                isotope < x.MZVelocity.Length ? x.MZVelocity[isotope] : double.NaN,
                                                isotope < x.MZAcceleration.Length ? x.MZAcceleration[isotope] : double.NaN,
                                                isotope < x.MZJerk.Length ? x.MZJerk[isotope] : double.NaN,
                                                isotope < x.IVelocity.Length ? x.IVelocity[isotope] : double.NaN,
                                                isotope < x.IAcceleration.Length ? x.IAcceleration[isotope] : double.NaN,
                                                isotope < x.IJerk.Length ? x.IJerk[isotope] : double.NaN);
                vals.Add(reterror);
            }
            // An empty MZobs yields an empty string, and the rows are not followed by a trailing
            // newline.
            return string.Join("\n", vals);
        }
    }
}
