/*
 * Describes a labeling condition by a time and a percent, and shows it by name as the time
 * followed by the percent in parentheses.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;
using SelvaTor.Core.Validators;

namespace HXApp.Core.Domain
{
    [DataContract(IsReference = true)]
    public class Labeling : DerivableDataContractReferenceBase
    {
        public Labeling()
            : base()
        {
        }

        public Labeling(double time, double percent)
            : this()
        {
            this.LabelingTime = time;
            this.LabelingPercent = percent;
        }

        /// <summary>
        /// Both validator bounds are inclusive: time runs from 0 to 100000 and percent from 0 to
        /// 100.
        /// </summary>
        [DataMember(Order = 1)]
        [RangeValidator(0, "inclusive", 100000, "inclusive")]
        public double LabelingTime { get; set; }

        [DataMember(Order = 2)]
        [RangeValidator(0, "inclusive", 100, "inclusive")]
        public double LabelingPercent { get; set; }

        /// <summary>
        /// Time 30 and percent 90 give "30(90)". Parameterless double ToString follows the current
        /// culture, so decimal separators can vary. ReadOnly(true) marks the property as not
        /// editable in property grids.
        /// </summary>
        [ReadOnly(true)]
        public string Name
        {
            get
            {
                return this.LabelingTime.ToString() + "(" + this.LabelingPercent.ToString() + ")";
            }
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
