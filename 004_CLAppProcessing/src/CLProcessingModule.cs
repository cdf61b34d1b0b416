/*
 * Exports a Prism MEF module for the CL processing tools, with title, type and description
 * metadata. Initialize has an empty body, so loading the module adds no setup of its own.
 */
using System;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.MefExtensions.Modularity;

namespace CLApp.Processing
{
    [ModuleExport(typeof(CLProcessingModule))]
    [ExportMetadata("Title", "Processing Module")]
    [ExportMetadata("Type", "Module")]
    [ExportMetadata("Author", "Lorvalix Lab")]
    [ExportMetadata("Description", "This module provides processing tools for CL applications.")]
    public class CLProcessingModule : SelvaTor.Core.Module
    {
        public override void Initialize()
        {

        }
    }
}
