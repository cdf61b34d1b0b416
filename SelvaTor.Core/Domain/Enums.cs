using System.Runtime.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// How a mass tolerance is given: parts per million of the m/z, or an absolute m/z width
    /// (Thomson).
    /// </summary>
    [DataContract]
    public enum MassToleranceOption
    {
        [EnumMember] PPM,
        [EnumMember] Th
    }

    /// <summary>
    /// Fragment ion types. The low byte of a terminal or internal ion holds two halves: bits 2-3
    /// the forward ion (A = 1, B = 2, C = 3) with its neutral loss in bits 0-1, and bits 6-7 the
    /// backward ion (X = 1, Y = 2, Z = 3) with its loss in bits 4-5 (1 = H2O, 2 = NH3); an internal
    /// ion has both halves (B | Y). Every other kind lies above the low byte. Sorting puts forward
    /// ions before backward ions and the parent last.
    /// </summary>
    [DataContract]
    public enum IonType
    {
        [EnumMember] None = 0,
        [EnumMember] A = 0x04,
        [EnumMember] AMinusH2O = 0x05,
        [EnumMember] AMinusNH3 = 0x06,
        [EnumMember] B = 0x08,
        [EnumMember] BMinusH2O = 0x09,
        [EnumMember] BMinusNH3 = 0x0A,
        [EnumMember] C = 0x0C,
        [EnumMember] CMinusH2O = 0x0D,
        [EnumMember] CMinusNH3 = 0x0E,
        [EnumMember] X = 0x40,
        [EnumMember] XMinusH2O = 0x50,
        [EnumMember] XMinusNH3 = 0x60,
        [EnumMember] Y = 0x80,
        [EnumMember] YMinusH2O = 0x90,
        [EnumMember] YMinusNH3 = 0xA0,
        [EnumMember] Z = 0xC0,
        [EnumMember] ZMinusH2O = 0xD0,
        [EnumMember] ZMinusNH3 = 0xE0,
        /// <summary>Internal b/y fragments (both cuts).</summary>
        [EnumMember] ByAll = B | Y,
        [EnumMember] Parent = 0x100,
        [EnumMember] NonStandardFragment = 0x200,
        /// <summary>c ion less a hydrogen (c - 1).</summary>
        [EnumMember] CIonMinusOne = 0x300,
        /// <summary>z ion less a hydrogen (z - 1).</summary>
        [EnumMember] ZIonMinusOne = 0x400,
        /// <summary>z radical (z•).</summary>
        [EnumMember] ZDotIon = 0x500,
        [EnumMember] ZDotIonMinusOne = 0x600,
        [EnumMember] D = 0x700,
        [EnumMember] V = 0x800,
        [EnumMember] W = 0x900,
        [EnumMember] AxB = 0xA00,
        [EnumMember] AxC = 0xB00,
        [EnumMember] AxD = 0xC00,
        [EnumMember] CInternal = 0xD00
    }

    [DataContract]
    public enum FragmentationMethod
    {
        [EnumMember] Unknown,
        [EnumMember] Cid,
        [EnumMember] Hcd,
        [EnumMember] Etd,
        [EnumMember] Ecd,
        [EnumMember] Ethcd,
        [EnumMember] ThermoEcd
    }

    /// <summary>
    /// How spectra over a retention time window are combined.
    /// </summary>
    [DataContract]
    public enum DataAggregationType
    {
        [EnumMember] Default,
        [EnumMember] Sum,
        [EnumMember] Average
    }
}
