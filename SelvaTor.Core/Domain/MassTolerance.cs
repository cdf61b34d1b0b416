using System;
using System.Runtime.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// A mass tolerance in ppm or Th.
    /// </summary>
    [DataContract]
    public class MassTolerance
    {
        [DataMember(Order = 0)]
        public double Value { get; set; }

        [DataMember(Order = 1)]
        public MassToleranceOption Option { get; set; }

        /// <summary>
        /// Half width of the window around <paramref name="mz"/>.
        /// </summary>
        public double GetDeltaMZ(double mz)
        {
            return Option == MassToleranceOption.PPM ? Math.Abs(mz) * Value / 1e6 : Value;
        }

        public override string ToString()
        {
            return $"{Value} {Option}";
        }
    }

    /// <summary>
    /// A label that routines and experiment types carry, so that routines are offered only for the
    /// experiments they suit. Tags are equal by name.
    /// </summary>
    [DataContract]
    public class Tag : IEquatable<Tag>
    {
        public Tag()
        {
        }

        public Tag(string name)
        {
            Name = name;
        }

        [DataMember]
        public string Name { get; set; }

        public bool Equals(Tag other)
        {
            return other != null && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Tag);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
