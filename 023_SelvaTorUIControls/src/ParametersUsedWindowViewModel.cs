using SelvaTor.Core.Processing;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// What the parameters window shows: the result's name, the program version and time stamp it
    /// was made with, and the processing routine (steps and their parameters) stored with it.
    /// </summary>
    public class ParametersUsedWindowViewModel
    {
        public ParametersUsedWindowViewModel(string name, string studioVersionAndTimeStamp, PersistedProcessingRoutine processingRoutine)
        {
            Name = name;
            StudioVersionAndTimeStamp = studioVersionAndTimeStamp;
            ProcessingRoutine = processingRoutine;
        }

        public string Name { get; }

        public string StudioVersionAndTimeStamp { get; }

        public PersistedProcessingRoutine ProcessingRoutine { get; }
    }
}
