/*
 * Chooses whether GetMassIntensityValues returns line or profile spectrum data.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace EDAL
{
    [Guid("930a2f8b-e82b-4c19-a9be-02333b01a572")]
    public enum SpectrumTypes
    {
        SpectrumType_Line,
        SpectrumType_Profile
    }
}
