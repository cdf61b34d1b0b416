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
    /// Fragment ion types. Forward (N-terminal) ions come first, then backward (C-terminal) ions,
    /// so sorting a list of types orders them that way.
    /// </summary>
    [DataContract]
    public enum IonType
    {
        [EnumMember] None,
        [EnumMember] AIon,
        [EnumMember] AIonMinusH2O,
        [EnumMember] AIonMinusNH3,
        [EnumMember] BIon,
        [EnumMember] BIonMinusH2O,
        [EnumMember] BIonMinusNH3,
        [EnumMember] CIon,
        [EnumMember] CIonMinusH2O,
        [EnumMember] CIonMinusNH3,
        [EnumMember] CIonMinusOne,
        [EnumMember] D,
        [EnumMember] AxB,
        [EnumMember] AxC,
        [EnumMember] AxD,
        [EnumMember] XIon,
        [EnumMember] XIonMinusH2O,
        [EnumMember] XIonMinusNH3,
        [EnumMember] YIon,
        [EnumMember] YIonMinusH2O,
        [EnumMember] YIonMinusNH3,
        [EnumMember] ZIon,
        [EnumMember] ZIonMinusH2O,
        [EnumMember] ZIonMinusNH3,
        [EnumMember] ZIonMinusOne,
        [EnumMember] ZDotIon,
        [EnumMember] ZDotIonMinusOne,
        [EnumMember] V,
        [EnumMember] W,
        [EnumMember] CInternal,
        [EnumMember] ByAll,
        [EnumMember] ParentIon,
        [EnumMember] NonStandardFragment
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
    /// Which side of the matched residue a protease or reagent cleaves.
    /// </summary>
    [DataContract]
    public enum CleaveSiteType
    {
        [EnumMember] CTerminalCleaveSite,
        [EnumMember] NTerminalCleaveSite,
        [EnumMember] Both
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
