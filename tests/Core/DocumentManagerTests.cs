/*
 * Tests that DocumentManager saves a project with an experiment and opens it again. The test's
 * Study experiment saves itself as XML at its Location, and StudyType reads it back when the
 * manager opens the project. The manager is given an aggregator from ShellAggregator, so the
 * ProjectClosedEvent subscriber runs during Open and the list can be checked straight after.
 */
namespace SelvaTor.Tests.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using Microsoft.Practices.Prism.PubSubEvents;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Events;
    using SelvaTor.Core.Serialization;
    using Xunit;

    public class DocumentManagerTests
    {
        /// <summary>
        /// IsReference keeps shared references as single objects when the study and its project are
        /// serialized.
        /// </summary>
        [DataContract(IsReference = true)]
        public class Study : ExperimentBase
        {
            public Study()
            {
            }

            public Study(string name, ProjectBase project, IExperimentType type) : base(name, project, type)
            {
            }

            [DataMember] public string Note { get; set; }

            /// <summary>
            /// FileMode.Create overwrites an earlier save at the same Location.
            /// </summary>
            public override void Save()
            {
                using (var stream = new FileStream(Location, FileMode.Create))
                    new XmlSerializer().Serialize(stream, this);
            }
        }

        public class StudyType : IExperimentType
        {
            public string Name => "Study";
            public IList<Tag> Tags => new List<Tag>();

            /// <summary>
            /// Reads the file Study.Save wrote; the project argument is not used here.
            /// </summary>
            public ExperimentBase Open(string path, ProjectBase project)
            {
                using (var stream = File.OpenRead(path))
                    return new XmlSerializer().Deserialize<Study>(stream);
            }
        }

        [Fact]
        public void ASavedProjectOpensWithItsExperimentsAndClosingIsAnnounced()
        {
            var folder = Path.Combine(Path.GetTempPath(), "selvator-project-" + Guid.NewGuid().ToString("N"));
            try
            {
                var aggregator = ShellAggregator.New();
                var closed = new List<object>();
                aggregator.GetEvent<ProjectClosedEvent>().Subscribe(closed.Add);
                var manager = new DocumentManager(aggregator) { ExperimentTypes = { new StudyType() } };

                // The project name comes from the file name without its extension, giving "Trial".
                manager.New(Path.Combine(folder, "Trial" + ProjectBase.FileExtension));
                manager.Project.Experiments.Add(new Study("First", manager.Project, manager.ExperimentTypes[0]) { Note = "kept" });
                manager.Save();
                var saved = manager.Project;
                // Opening a project while one is open closes the current one and publishes
                // ProjectClosedEvent with it, the only entry the test expects.
                manager.Open(saved.Location);

                Assert.Equal(new object[] { saved }, closed);
                Assert.Equal("Trial", manager.Project.Name);
                var study = Assert.IsType<Study>(Assert.Single(manager.Project.Experiments));
                Assert.Equal("kept", study.Note);
                Assert.Same(manager.Project, study.Project);
                // An experiment's directory is the project folder plus the experiment name.
                Assert.Equal(Path.Combine(folder, "First"), study.Directory);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }

    internal static class ShellAggregator
    {
        /// <summary>
        /// An aggregator made outside any synchronization context, so that subscribers run as the
        /// event is published.
        /// </summary>
        public static EventAggregator New()
        {
            // The current context is cleared only while the aggregator is built and is restored in
            // finally, so the calling thread keeps its own context.
            var previous = System.Threading.SynchronizationContext.Current;
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return new EventAggregator();
            }
            finally
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
