/*
 * Holds the shell's bound state and reacts to module events. Output and status messages are
 * marshalled to the UI thread, while undoable-command, selection and project-closed events run on
 * the publisher's thread. Undo and redo move commands between two stacks, and every change
 * re-raises CanExecute on both buttons. Project commands go through the document manager, and
 * OnProjectChanged then refreshes the name and the project-dependent commands, because a
 * DelegateCommand re-checks its condition only when RaiseCanExecuteChanged is called.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;

namespace SelvaTor
{
    /// <summary>
    /// The shell's state: the output text and status line the modules publish, the undo and redo
    /// stacks of their undoable commands, and the project commands.
    /// </summary>
    [Export]
    public class ShellViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDocumentManager _documentManager;
        /// <summary>
        /// Applied commands, newest on top; Undo pops from here and pushes onto _redo.
        /// </summary>
        private readonly Stack<UndoableCommand> _undo = new Stack<UndoableCommand>();
        /// <summary>
        /// Undone commands, most recently undone on top; any newly executed command empties it.
        /// </summary>
        private readonly Stack<UndoableCommand> _redo = new Stack<UndoableCommand>();
        private readonly StringBuilder _output = new StringBuilder();
        private string _status = "Ready";
        /// <summary>
        /// Null until an experiment is selected or after a project change; SelectedExperiment then
        /// falls back to the project's first experiment.
        /// </summary>
        private ExperimentBase _selectedExperiment;

        [ImportingConstructor]
        public ShellViewModel(IEventAggregator eventAggregator, IDocumentManager documentManager)
        {
            _eventAggregator = eventAggregator;
            _documentManager = documentManager;

            // Routines publish from their worker threads, so the text reaches the window on its
            // own thread.
            eventAggregator.GetEvent<OutputEvent>().Subscribe(OnOutput, ThreadOption.UIThread);
            eventAggregator.GetEvent<OutputDetailedEvent>().Subscribe(OnOutput, ThreadOption.UIThread);
            eventAggregator.GetEvent<ClearOutputEvent>().Subscribe(OnClearOutput, ThreadOption.UIThread);
            eventAggregator.GetEvent<StatusUpdateEvent>().Subscribe(OnStatusUpdate, ThreadOption.UIThread);
            // A change is applied as it is published, since the publisher reads its result at once.
            eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Subscribe(OnExecuteUndoableCommand);
            eventAggregator.GetEvent<ClearAllUndoRedoCommandsEvent>().Subscribe(OnClearAllUndoRedoCommands);
            eventAggregator.GetEvent<ObjectSelectionEvent>().Subscribe(OnObjectSelection);
            eventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnProjectClosed);

            // Each condition is re-checked only when RaiseCanExecuteChanged is called on its
            // command, which RaiseUndoRedoChanged, OnProjectChanged and OnObjectSelection do.
            UndoCommand = new DelegateCommand(Undo, () => _undo.Count > 0);
            RedoCommand = new DelegateCommand(Redo, () => _redo.Count > 0);
            SaveProjectCommand = new DelegateCommand(SaveProject, () => _documentManager.Project != null);
            CloseProjectCommand = new DelegateCommand(CloseProject, () => _documentManager.Project != null);
            ProcessCommand = new DelegateCommand(Process, () => SelectedExperiment != null);
        }

        public DelegateCommand UndoCommand { get; }

        public DelegateCommand RedoCommand { get; }

        public DelegateCommand SaveProjectCommand { get; }

        public DelegateCommand CloseProjectCommand { get; }

        public DelegateCommand ProcessCommand { get; }

        public string Output
        {
            get { return _output.ToString(); }
        }

        public string Status
        {
            get { return _status; }
            private set { SetProperty(ref _status, value); }
        }

        public string ProjectName
        {
            get { return _documentManager.Project?.Name; }
        }

        /// <summary>
        /// The experiment last selected in the project, else the project's first.
        /// </summary>
        public ExperimentBase SelectedExperiment
        {
            get { return _selectedExperiment ?? _documentManager.Project?.Experiments.FirstOrDefault(); }
        }

        public void NewProject(string path)
        {
            _documentManager.New(path);
            OnProjectChanged();
        }

        public void OpenProject(string path)
        {
            _documentManager.Open(path);
            OnProjectChanged();
        }

        private void SaveProject()
        {
            _documentManager.Save();
            Status = "Project saved";
        }

        private void CloseProject()
        {
            _documentManager.Close();
        }

        private void Process()
        {
            // Publishes the selected experiment or, with none selected, the project's first; the
            // command is disabled when both are null.
            _eventAggregator.GetEvent<ProcessingDialogStartedEvent>().Publish(SelectedExperiment);
        }

        private void OnProjectChanged()
        {
            // Forgets the experiment chosen in the previous project, so SelectedExperiment falls
            // back to the new project's first one.
            _selectedExperiment = null;
            OnPropertyChanged(nameof(ProjectName));
            SaveProjectCommand.RaiseCanExecuteChanged();
            CloseProjectCommand.RaiseCanExecuteChanged();
            ProcessCommand.RaiseCanExecuteChanged();
        }

        private void OnProjectClosed(object value)
        {
            // The closed project's history is dropped with it, and then the project-dependent
            // commands are refreshed.
            OnClearAllUndoRedoCommands(null);
            OnProjectChanged();
        }

        private void OnOutput(string text)
        {
            // Each message becomes its own line; the Output notification updates the bound text
            // box, and the shell scrolls it to the end.
            _output.AppendLine(text);
            OnPropertyChanged(nameof(Output));
        }

        private void OnClearOutput(object value)
        {
            _output.Clear();
            OnPropertyChanged(nameof(Output));
        }

        private void OnStatusUpdate(string status)
        {
            Status = status;
        }

        private void OnObjectSelection(object value)
        {
            // Only a selected experiment changes which one is processed.
            var experiment = value as ExperimentBase;
            if (experiment != null)
            {
                _selectedExperiment = experiment;
                ProcessCommand.RaiseCanExecuteChanged();
            }
        }

        private void OnExecuteUndoableCommand(UndoableCommand command)
        {
            // Execute runs first, so a command that throws is never pushed and the redo stack
            // stays as it was.
            command.Execute();
            _undo.Push(command);
            // A new change invalidates the undone ones. After A and B, undoing B leaves redo [B];
            // executing C then leaves undo [A, C] and redo empty.
            _redo.Clear();
            RaiseUndoRedoChanged();
        }

        private void OnClearAllUndoRedoCommands(object value)
        {
            _undo.Clear();
            _redo.Clear();
            RaiseUndoRedoChanged();
        }

        private void Undo()
        {
            // UndoCommand is enabled only while _undo holds a command, so Pop has one to take; the
            // undone command moves to _redo for Redo.
            var command = _undo.Pop();
            command.Undo();
            _redo.Push(command);
            RaiseUndoRedoChanged();
        }

        private void Redo()
        {
            var command = _redo.Pop();
            command.Execute();
            _undo.Push(command);
            RaiseUndoRedoChanged();
        }

        private void RaiseUndoRedoChanged()
        {
            // Both are raised because every change moves commands on or off both stacks.
            UndoCommand.RaiseCanExecuteChanged();
            RedoCommand.RaiseCanExecuteChanged();
        }
    }
}
