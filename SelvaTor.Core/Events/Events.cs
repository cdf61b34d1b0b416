using System;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace SelvaTor.Core.Events
{
    /// <summary>The open project was closed (payload: the project).</summary>
    public class ProjectClosedEvent : PubSubEvent<object> { }

    /// <summary>A line for the output window.</summary>
    public class OutputEvent : PubSubEvent<string> { }

    /// <summary>A line for the output window that is shown only in detailed output.</summary>
    public class OutputDetailedEvent : PubSubEvent<string> { }

    /// <summary>A line for the output window that runs an action when clicked.</summary>
    public class ClickableOutputEvent : PubSubEvent<ClickableOutput> { }

    /// <summary>Empties the output window.</summary>
    public class ClearOutputEvent : PubSubEvent<object> { }

    /// <summary>Text for the status bar.</summary>
    public class StatusUpdateEvent : PubSubEvent<string> { }

    /// <summary>An object was selected (its properties are shown).</summary>
    public class ObjectSelectionEvent : PubSubEvent<object> { }

    /// <summary>The selected object changed and should be shown again.</summary>
    public class ObjectRefreshedEvent : PubSubEvent<object> { }

    /// <summary>A change to run now and keep on the undo stack.</summary>
    public class ExecuteUndoableCommandEvent : PubSubEvent<UndoableCommand> { }

    /// <summary>Forgets every change on the undo and redo stacks.</summary>
    public class ClearAllUndoRedoCommandsEvent : PubSubEvent<object> { }

    /// <summary>Opens the processing dialog for an experiment.</summary>
    public class ProcessingDialogStartedEvent : PubSubEvent<ExperimentBase> { }

    /// <summary>The processing dialog was confirmed: the routine and experiment to run.</summary>
    public class ProcessingDialogFinishedEvent : PubSubEvent<ProcessingPayload> { }

    /// <summary>
    /// Text and the action that clicking it runs.
    /// </summary>
    public class ClickableOutput
    {
        public ClickableOutput(string text, Action onClick)
        {
            Text = text;
            OnClick = onClick;
        }

        public string Text { get; }
        public Action OnClick { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// The routine chosen in the processing dialog and the experiment it runs on.
    /// </summary>
    public class ProcessingPayload
    {
        public ProcessingPayload(IProcessingRoutine routine, ExperimentBase experiment)
        {
            Routine = routine;
            Experiment = experiment;
        }

        public IProcessingRoutine Routine { get; }
        public ExperimentBase Experiment { get; }
    }

    /// <summary>
    /// As <see cref="ProcessingPayload"/> for a post-processing routine, with the data it works on.
    /// </summary>
    public class PostProcessingPayload<T> : ProcessingPayload
    {
        public PostProcessingPayload(IProcessingRoutine routine, ExperimentBase experiment, T data) : base(routine, experiment)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
