using SelvaTor.Core.Domain;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Reads the parts of an IonType. The low byte holds two halves: bits 2-3 the forward ion
    /// (A=1, B=2, C=3) with its loss in bits 0-1, bits 6-7 the backward ion (X=1, Y=2, Z=3) with
    /// its loss in bits 4-5 (1 = H2O, 2 = NH3). An internal ion has both halves, e.g. B|Y.
    /// </summary>
    public static class IonTypes
    {
        private const int ForwardMask = 0x0C;
        private const int ForwardLossMask = 0x03;
        private const int BackwardMask = 0xC0;
        private const int BackwardLossMask = 0x30;
        private const int LowByte = 0xFF;

        public static readonly IonType A = IonType.A;
        public static readonly IonType B = IonType.B;
        public static readonly IonType C = IonType.C;
        public static readonly IonType X = IonType.X;
        public static readonly IonType Y = IonType.Y;
        public static readonly IonType Z = IonType.Z;
        public static readonly IonType AWaterLoss = IonType.AMinusH2O;
        public static readonly IonType BWaterLoss = IonType.BMinusH2O;
        public static readonly IonType CWaterLoss = IonType.CMinusH2O;
        public static readonly IonType XWaterLoss = IonType.XMinusH2O;
        public static readonly IonType YWaterLoss = IonType.YMinusH2O;
        public static readonly IonType ZWaterLoss = IonType.ZMinusH2O;
        public static readonly IonType AAmmoniaLoss = IonType.AMinusNH3;
        public static readonly IonType BAmmoniaLoss = IonType.BMinusNH3;
        public static readonly IonType CAmmoniaLoss = IonType.CMinusNH3;
        public static readonly IonType XAmmoniaLoss = IonType.XMinusNH3;
        public static readonly IonType YAmmoniaLoss = IonType.YMinusNH3;
        public static readonly IonType ZAmmoniaLoss = IonType.ZMinusNH3;
        public static readonly IonType Parent = IonType.Parent;

        private static bool IsTerminalIon(IonType type)
        {
            return ((int)type & ~LowByte) == 0;
        }

        public static bool IsForwardIon(IonType type)
        {
            return IsTerminalIon(type) && ((int)type & ForwardMask) != 0 && ((int)type & BackwardMask) == 0;
        }

        public static bool IsBackwardIon(IonType type)
        {
            return IsTerminalIon(type) && ((int)type & BackwardMask) != 0 && ((int)type & ForwardMask) == 0;
        }

        public static bool IsInternalIon(IonType type)
        {
            return IsTerminalIon(type) && ((int)type & ForwardMask) != 0 && ((int)type & BackwardMask) != 0;
        }

        public static bool IsParentIon(IonType type)
        {
            return type == IonType.Parent;
        }

        /// <summary>
        /// The plain forward ion (A, B or C) of a forward or internal type, without its loss.
        /// </summary>
        public static IonType ForwardIonType(IonType type)
        {
            return IsTerminalIon(type) ? (IonType)((int)type & ForwardMask) : IonType.None;
        }

        /// <summary>
        /// The plain backward ion (X, Y or Z) of a backward or internal type, without its loss.
        /// </summary>
        public static IonType BackwardIonType(IonType type)
        {
            return IsTerminalIon(type) ? (IonType)((int)type & BackwardMask) : IonType.None;
        }

        public static IonType ForwardIon(IonType type)
        {
            return ForwardIonType(type);
        }

        public static IonType BackwardIon(IonType type)
        {
            return BackwardIonType(type);
        }

        /// <summary>
        /// Labels of a type: (forward ion, forward loss, backward ion, backward loss), e.g.
        /// ("B", "H2O", "", "") for BMinusH2O; empty where a half is absent.
        /// </summary>
        public static (string ionTypeLabel, string modLabel, string backwardIonLabel, string backwardModLabel) ToStringsTuple(IonType type)
        {
            if (IsParentIon(type))
            {
                return ("Parent", string.Empty, string.Empty, string.Empty);
            }
            if (!IsTerminalIon(type))
            {
                return (type.ToString(), string.Empty, string.Empty, string.Empty);
            }
            var forward = ((int)type & ForwardMask) >> 2;
            var backward = ((int)type & BackwardMask) >> 6;
            return (forward == 0 ? string.Empty : "ABC".Substring(forward - 1, 1),
                    LossLabel((int)type & ForwardLossMask),
                    backward == 0 ? string.Empty : "XYZ".Substring(backward - 1, 1),
                    LossLabel(((int)type & BackwardLossMask) >> 4));
        }

        private static string LossLabel(int loss)
        {
            return loss == 1 ? "H2O" : loss > 1 ? "NH3" : string.Empty;
        }
    }
}
