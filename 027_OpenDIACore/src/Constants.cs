using SelvaTor.Core.Domain;

namespace OpenDIA.Core
{
    /// <summary>
    /// Values shared by the OpenDIA parts.
    /// </summary>
    public class Constants
    {
        public static readonly Tag DataIndependentAcquisitionTag = new Tag("Data-Independent Acquisition");
    }
}
