/*
 * Holds one residue's deuteration difference, z-score, and two means with matching standard
 * deviations for DataContract serialization. The setters are private, so after construction only a
 * serializer working on the [DataMember] properties changes the values.
 */
using System.Runtime.Serialization;

namespace HXApp.Core.Domain
{
    [DataContract]
    public class ResidueSamplingScore
    {
        /// <summary>
        /// Each argument is copied into its property unchanged, and mean1/std1 and mean2/std2 keep
        /// their numeric suffixes.
        /// </summary>
        public ResidueSamplingScore(int residueNumber, double deltaDeuteration, double zScore, double mean1, double mean2, double std1, double std2)
        {
            Number = residueNumber;
            DeltaDeuteration = deltaDeuteration;
            ZScore = zScore;
            Mean1 = mean1;
            Mean2 = mean2;
            StandardDeviation1 = std1;
            StandardDeviation2 = std2;
        }

        [DataMember]
        public int Number { get; private set; }
        [DataMember]
        public double DeltaDeuteration { get; private set; }
        [DataMember]
        public double ZScore { get; private set; }
        [DataMember]
        public double Mean1 { get; private set; }
        [DataMember]
        public double Mean2 { get; private set; }
        [DataMember]
        public double StandardDeviation1 { get; private set; }
        [DataMember]
        public double StandardDeviation2 { get; private set; }

    }
}
