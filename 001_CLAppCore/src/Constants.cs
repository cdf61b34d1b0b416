/*
 * Holds shared static read-only values: one Tag instance and three numeric defaults, readable
 * anywhere without creating a Constants instance.
 */
using SelvaTor.Core.Domain;

namespace CLApp.Core
{
    public class Constants
    {
        public static readonly Tag CovalentLabelingTag = new Tag("Covalent Labeling");
        public static readonly double DefaultQValueCutoff = 0.05;
        public static readonly double DefaultConditionedFragmentSignalToNoiseThreshold = 10.0;
        public static readonly double DefaultPercentInterpolcationThreshold = 5.0;
    }
}
