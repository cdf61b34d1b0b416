/*
 * Describes a concentration group for runs, as a time and a number with a display name, and
 * serializes under the contract name "Concentration".
 */
using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;

namespace CrossLink.Core.Domain
{
    [DataContract(IsReference = true, Name="Concentration")]
    public class RunGroup : DerivableDataContractReferenceBase
    {
        private string _name;
        public RunGroup()
        {
            _name = "";
        }
        public RunGroup(double time, double number) : this()
        {
            ConcentrationTime = time;
            ConcentrationNumber = number;
            // The default name joins time and number, so time 30 and number 2 give "30(2)".
            Name = $"{time}({number})";
        }
        /// <summary>
        /// This overload leaves ConcentrationTime at its default of 0 and takes the name as given.
        /// </summary>
        public RunGroup(string name, double number)
        {
            Name = name;
            ConcentrationNumber = number;
        }

        [DataMember(Order = 1, Name="ConcentrationTime")]
        public virtual double ConcentrationTime { get; set; }

        [DataMember(Order = 2, Name="ConcentrationNumber")]
        public virtual double ConcentrationNumber { get; set; }

        [DataMember(IsRequired=false)]
        public virtual string Name { 
            get { return _name; } 
            set { _name = value;}
        }

        public override string ToString()
        {
            return Name;
        }

    }
}
