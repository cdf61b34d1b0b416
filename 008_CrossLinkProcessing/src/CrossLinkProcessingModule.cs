/*
 * Declares a Prism module that MEF discovers through its export attributes, and an abstract base
 * for cross-link processing routines that adds two re-execution entry points on top of
 * ProcessingRoutineBase.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using CrossLink.Core.Domain;
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism.MefExtensions.Modularity;

namespace CrossLink.Processing
{
    /// <summary>
    /// Prism discovers this module through MEF; routines and steps are exported by their own
    /// attributes.
    /// </summary>
    [ModuleExport(typeof(CrossLinkProcessingModule))]
    [ExportMetadata("Title", "Cross-Link Processing Module")]
    [ExportMetadata("Type", "Module")]
    [ExportMetadata("Author", "Lorvalix Lab")]
    [ExportMetadata("Description", "This module provides processing tools for cross-linking applications.")]
    public class CrossLinkProcessingModule : SelvaTor.Core.Module
    {
        public CrossLinkProcessingModule()
        {
        }

        /// <summary>
        /// Initialize does no work, so loading the module registers nothing by itself.
        /// </summary>
        public override void Initialize()
        {
        }
    }

    /// <summary>
    /// Subclasses must implement both re-run paths: one takes an existing RunResult and returns a
    /// new one, the other works over a whole Result and returns nothing.
    /// </summary>
    public abstract class CrossLinkRoutineBase : ProcessingRoutineBase
    {
        public abstract RunResult ReExecute(BackgroundWorker worker, Result result, RunResult runResult);
        public abstract void ReExecuteAll(BackgroundWorker worker, Result result);

        protected CrossLinkRoutineBase() { }
    }
}
