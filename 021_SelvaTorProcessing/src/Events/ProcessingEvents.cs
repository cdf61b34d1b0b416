using System;
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SelvaTor.Processing.Events
{
    /// <summary>
    /// Hands the processing module to the action published, so other modules can call it (for
    /// example to register their post-processing data types).
    /// </summary>
    public class AccessProcessingModuleEvent : PubSubEvent<Action<ProcessingModule>>
    {
    }

    /// <summary>
    /// Opens the post-processing dialog for data of type T; the processing module listens once
    /// SubscribePostProcessingEvent&lt;T&gt; was called.
    /// </summary>
    public class PostProcessingDialogStartedEvent<T> : PubSubEvent<OpenPostProcessingDialogEventArgs<T>>
    {
    }

    /// <summary>
    /// The experiment and the data a post-processing routine works on.
    /// </summary>
    public class OpenPostProcessingDialogEventArgs<T>
    {
        public ExperimentBase Experiment { get; set; }
        public T Data { get; set; }
    }
}
