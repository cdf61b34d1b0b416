/*
 * Subscribes to OpenMolecularViewerEvent when initialized and handles each request by finding
 * PyMOL, closing any viewer it started before, and starting a new one with the requested PDB
 * paths. When the start succeeds, the running handle is published on MolecularViewerLoadedEvent.
 * If PyMOL is not found or the start throws, the problem is reported on OutputEvent and no loaded
 * event is published.
 */
namespace ObriRia.Modules.MolecularViewer
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.Practices.Prism.MefExtensions.Modularity;
    using Microsoft.Practices.Prism.PubSubEvents;
    using ObriRia.Modules.MolecularViewer.Viewers;
    using SelvaTor.Core.Events;

    /// <summary>
    /// Starts PyMOL when a module asks for a molecular viewer and hands the viewer's handle back
    /// through MolecularViewerLoadedEvent.
    /// </summary>
    [ModuleExport(typeof(MolecularViewerModule))]
    [ExportMetadata("Title", "Molecular Viewer")]
    [ExportMetadata("Type", "Module")]
    [ExportMetadata("Author", "Lorvalix Lab")]
    [ExportMetadata("Description", "This module shows protein structures in PyMOL.")]
    public class MolecularViewerModule : SelvaTor.Core.Module
    {
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// This is the last viewer the module created. It stays set even when its start threw, so
        /// the next request closes that viewer too.
        /// </summary>
        private PymolModulecularViewerHandle _viewer;

        [ImportingConstructor]
        public MolecularViewerModule(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public override void Initialize()
        {
            _eventAggregator.GetEvent<OpenMolecularViewerEvent>().Subscribe(OnOpenMolecularViewer);
        }

        /// <summary>
        /// One viewer at a time: a running one is closed before the new one starts.
        /// </summary>
        private void OnOpenMolecularViewer(string pdbPaths)
        {
            var path = PymolModulecularViewerHandle.FindPymolPath();
            if (path == null)
            {
                _eventAggregator.GetEvent<OutputEvent>().Publish("ERROR: PyMOL was not found; set PyMOLPath in the molecular viewer settings.");
                return;
            }

            // The previous viewer is closed before a new one replaces it in the field. On the
            // first request the field is null and nothing is closed.
            _viewer?.Close();
            _viewer = new PymolModulecularViewerHandle(_eventAggregator, false, path, pdbPaths, null);
            try
            {
                _viewer.Start();
            }
            catch (Exception e)
            {
                _eventAggregator.GetEvent<OutputEvent>().Publish("ERROR: " + e.Message);
                return;
            }

            _eventAggregator.GetEvent<MolecularViewerLoadedEvent>().Publish(_viewer);
        }
    }
}
