using SelvaTor.Core.Processing;

namespace HXApp.Processing
{
    /// <summary>
    /// A registered step that turns on the cross-experiment recalibration checks of the HX-DIA
    /// routine while it is enabled.
    /// </summary>
    public interface ICPLRecalibrationStep : IProcessingStep
    {
        bool IsEnabled { get; }
    }
}
