/*
 * Drives ShellViewModel through events published on a real EventAggregator. The tests cover undo
 * and redo of published commands, output and status text, and which experiment the process command
 * opens the dialog for. Each test builds its own aggregator with NewAggregator and hands it to
 * both the view model and a DocumentManager, so the view model sees every event the test
 * publishes.
 */
namespace SelvaTor.Tests.Shell
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Microsoft.Practices.Prism.PubSubEvents;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Events;
    using Xunit;

    public class ShellViewModelTests
    {
        /// <summary>
        /// An aggregator made outside any synchronization context, so that UI-thread subscribers
        /// run as the event is published.
        /// </summary>
        internal static EventAggregator NewAggregator()
        {
            // The caller's context is saved and restored in finally, so the thread gets it back
            // even if construction throws.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return new EventAggregator();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void UndoableCommandsRunWhenPublishedAndUndoAndRedoInTurn()
        {
            var aggregator = NewAggregator();
            var viewModel = new ShellViewModel(aggregator, new DocumentManager(aggregator));
            var value = new List<string>();
            // Each command adds its text when run and removes that same text when undone.
            UndoableCommand Change(string text) => new UndoableCommand(() => value.Add(text), () => value.Remove(text));

            // Publishing runs the command at once and records it for undo.
            aggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(Change("a"));
            aggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(Change("b"));
            Assert.Equal(new[] { "a", "b" }, value);

            // Undo goes newest first: b is removed, then a.
            viewModel.UndoCommand.Execute();
            viewModel.UndoCommand.Execute();
            Assert.Empty(value);
            Assert.False(viewModel.UndoCommand.CanExecute());

            viewModel.RedoCommand.Execute();
            Assert.Equal(new[] { "a" }, value);

            // A new change drops what was left to redo.
            aggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(Change("c"));
            Assert.False(viewModel.RedoCommand.CanExecute());

            // Clearing only forgets the history: nothing is undone, so value keeps a and c while
            // undo is no longer possible.
            aggregator.GetEvent<ClearAllUndoRedoCommandsEvent>().Publish(null);
            Assert.False(viewModel.UndoCommand.CanExecute());
            Assert.Equal(new[] { "a", "c" }, value);
        }

        [Fact]
        public void OutputAndStatusShowWhatModulesPublish()
        {
            var aggregator = NewAggregator();
            var viewModel = new ShellViewModel(aggregator, new DocumentManager(aggregator));

            aggregator.GetEvent<OutputEvent>().Publish("first");
            aggregator.GetEvent<OutputEvent>().Publish("second");
            aggregator.GetEvent<StatusUpdateEvent>().Publish("Processing...");
            // Each output message is appended with a line break, while status holds only the
            // latest text.
            Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine, viewModel.Output);
            Assert.Equal("Processing...", viewModel.Status);

            // The payload is null; the event alone clears the output.
            aggregator.GetEvent<ClearOutputEvent>().Publish(null);
            Assert.Equal(string.Empty, viewModel.Output);
        }

        private sealed class Experiment : ExperimentBase
        {
            /// <summary>
            /// A minimal experiment with null as the third base argument and a Save that writes
            /// nothing, enough to sit in a project's experiment list.
            /// </summary>
            public Experiment(string name, ProjectBase project)
                : base(name, project, null)
            {
            }

            public override void Save()
            {
            }
        }

        [Fact]
        public void ProcessOpensTheDialogForTheSelectedExperimentElseTheProjectsFirst()
        {
            var aggregator = NewAggregator();
            var documentManager = new DocumentManager(aggregator);
            var viewModel = new ShellViewModel(aggregator, documentManager);
            var started = new List<ExperimentBase>();
            aggregator.GetEvent<ProcessingDialogStartedEvent>().Subscribe(started.Add);
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                viewModel.NewProject(Path.Combine(folder, "p" + ProjectBase.FileExtension));
                // A new project has no experiments, so processing is disabled.
                Assert.False(viewModel.ProcessCommand.CanExecute());
                var first = new Experiment("first", documentManager.Project);
                var second = new Experiment("second", documentManager.Project);
                documentManager.Project.Experiments.Add(first);
                documentManager.Project.Experiments.Add(second);

                // With nothing selected, the dialog starts for the project's first experiment.
                viewModel.ProcessCommand.Execute();
                aggregator.GetEvent<ObjectSelectionEvent>().Publish(second);
                // A selection that is not an experiment is ignored, so second stays selected for
                // the next run.
                aggregator.GetEvent<ObjectSelectionEvent>().Publish("not an experiment");
                viewModel.ProcessCommand.Execute();
                Assert.Equal(new[] { first, second }, started);

                viewModel.CloseProjectCommand.Execute();
                // Closing drops the project and disables processing again.
                Assert.Null(documentManager.Project);
                Assert.False(viewModel.ProcessCommand.CanExecute());
            }
            finally
            {
                // Removes the temp tree under which the project file was placed.
                Directory.Delete(folder, true);
            }
        }
    }
}
