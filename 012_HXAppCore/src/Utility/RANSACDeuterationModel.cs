/*
 * Immutable pair of a percent-deuteration value and the integer sample array given with it.
 */
using SelvaTor.Core.Domain;

namespace HXApp.Core.Utility
{
    class RANSACDeuterationModel
    {
        public RANSACDeuterationModel(double percentDeuteration, int[] sample)
        {
            PercentDeuteration = percentDeuteration;
            Sample = sample;
        }

        public double PercentDeuteration { get; }
        public int[] Sample { get; }
    }
}
