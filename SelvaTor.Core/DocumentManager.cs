/*
 * Keeps the one open project. New and Open both close the current project first, so
 * ProjectClosedEvent subscribers get the old project before the new one is set. Save does nothing
 * when no project is open.
 */
using System.Collections.Generic;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;

namespace SelvaTor.Core
{
    /// <summary>
    /// The open project.
    /// </summary>
    public interface IDocumentManager
    {
        ProjectBase Project { get; }
        void New(string path);
        void Open(string path);
        void Save();
        void Close();
    }

    /// <summary>
    /// Holds the open project; closing it publishes <see cref="ProjectClosedEvent"/>.
    /// </summary>
    public class DocumentManager : IDocumentManager
    {
        private readonly IEventAggregator _eventAggregator;

        public DocumentManager(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// The experiment types a project's experiments can be opened with.
        /// </summary>
        public IList<IExperimentType> ExperimentTypes { get; } = new List<IExperimentType>();

        public ProjectBase Project { get; private set; }

        public void New(string path)
        {
            Close();
            Project = new ProjectBase(path);
            // The project's folder has to exist before the new project can save itself into it.
            System.IO.Directory.CreateDirectory(Project.Directory);
            Project.Save();
        }

        public void Open(string path)
        {
            Close();
            Project = ProjectBase.Open(path, ExperimentTypes);
        }

        public void Save()
        {
            Project?.Save();
        }

        public void Close()
        {
            if (Project == null) return;
            var project = Project;
            // Project is cleared before the event is published, so handlers see no open project
            // while they receive the closed one. A second Close then returns at once.
            Project = null;
            _eventAggregator?.GetEvent<ProjectClosedEvent>().Publish(project);
        }
    }
}
