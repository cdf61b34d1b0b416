/*
 * Declares the dual COM interface for reading a spectrum's mass and intensity values, MS/MS stage
 * and retention time.
 */
using System.Runtime.InteropServices;

namespace EDAL
{
    [Guid("AC28C948-F617-4E6D-A31E-C1A7A4748C23"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMSSpectrum
    {
        /// <summary>
        /// Both arrays arrive as VARIANT-marshalled objects, so callers cast them; spectrumType
        /// chooses line or profile data.
        /// </summary>
        [DispId(1)]
        int GetMassIntensityValues(
            [In()]SpectrumTypes spectrumType,
            [MarshalAs(UnmanagedType.Struct)]out object pMasses,
            [MarshalAs(UnmanagedType.Struct)]out object pIntensities);

        int MSMSStage { [DispId(2)] get; }

        double RetentionTime { [DispId(4)] get; }
    }
}
