/*
 * Collects a Result's export settings for five formatters (SpectrumMatchExport, UPPExport,
 * URPExport, UniqueProteinExport and ProteinProteinInteractionExport) and writes each export whose
 * path is set. Each formatter has its own persisted path, remove-decoys flag and q threshold,
 * edited as a group in a property grid. WriteExports turns the non-blank paths into a list of
 * handler tuples and then runs them one after another. A failing handler is logged through the
 * event aggregator and does not stop the ones after it.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.IO;

using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;

using CrossLink.Core;
using CrossLink.Core.Export;
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;

using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// MEF exports this class both as itself and as IOptionalFastTrackExportStep, and NonShared
    /// gives each import its own instance. The CategoryOrder attributes fix the order of the
    /// property-grid groups.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IOptionalFastTrackExportStep))]
    [CategoryOrder("Result Saving", 1)]
    [CategoryOrder("CSM Export", 2)]
    [CategoryOrder("UPP Export", 3)]
    [CategoryOrder("URP Export", 4)]
    [CategoryOrder("PPI Export", 5)]
    [CategoryOrder("Protein Export", 6)]
    public class CSVResultsExporter : ProcessingStepBase, IOptionalFastTrackExportStep
    {
        /// <summary>
        /// All decoy flags start false, so decoys are kept unless a user turns this on; raw result
        /// saving is also not skipped by default.
        /// </summary>
        bool _csmRemoveDecoys = false;
        bool _uppRemoveDecoys = false;
        bool _urpRemoveDecoys = false;
        bool _proteinRemoveDecoys = false;
        bool _ppiRemoveDecoys = false;
        bool _skipRawResultSave = false;

        /// <summary>
        /// An empty path is the "off" state: WriteExports adds no handler for it. The q threshold
        /// defaults to 1 and is passed to the formatter unchanged.
        /// </summary>
        string _csmExport = "";
        double _csmQThreshold = 1;

        string _uppExport = "";
        double _uppQThreshold = 1;

        string _urpExport = "";
        double _urpQThreshold = 1;

        string _proteinExport = "";
        double _proteinQThreshold = 1;

        string _ppiExport = "";
        double _ppiQThreshold = 1;

        [ImportingConstructor]
        public CSVResultsExporter()
        {
            Name = "Fast-Track Exporter";
        }

        /// <summary>
        /// Every setting below uses the same pattern: store the field, then raise change
        /// notification through the expression-based helper. PersistentParameter marks it for
        /// saving with the step.
        /// </summary>
        [PersistentParameter]
        [DisplayName("Export Path")]
        [Category("CSM Export")]
        public string CSMExportPath { get { return _csmExport; } set { _csmExport = value; NotifyPropertyChanged(() => CSMExportPath); } }

        [PersistentParameter]
        [DisplayName("Remove Decoys")]
        [Category("CSM Export")]
        public bool RemoveCSMDecoys { get { return _csmRemoveDecoys; } set { _csmRemoveDecoys = value; NotifyPropertyChanged(() => RemoveCSMDecoys); } }

        [PersistentParameter]
        [DisplayName("Q Threshold")]
        [Category("CSM Export")]
        public double CSMQThreshold { get { return _csmQThreshold; } set { _csmQThreshold = value; NotifyPropertyChanged(() => CSMQThreshold); } }

        [PersistentParameter]
        [DisplayName("Export Path")]
        [Category("UPP Export")]
        public string UPPExportPath { get { return _uppExport; } set { _uppExport = value; NotifyPropertyChanged(() => UPPExportPath); } }

        [PersistentParameter]
        [DisplayName("Remove Decoys")]
        [Category("UPP Export")]
        public bool RemoveUPPDecoys { get { return _uppRemoveDecoys; } set { _uppRemoveDecoys = value; NotifyPropertyChanged(() => RemoveUPPDecoys); } }

        [PersistentParameter]
        [DisplayName("Q Threshold")]
        [Category("UPP Export")]
        public double UPPQThreshold { get { return _uppQThreshold; } set { _uppQThreshold = value; NotifyPropertyChanged(() => UPPQThreshold); } }


        [PersistentParameter]
        [DisplayName("Export Path")]
        [Category("URP Export")]
        public string URPExportPath { get { return _urpExport; } set { _urpExport = value; NotifyPropertyChanged(() => URPExportPath); } }

        [PersistentParameter]
        [DisplayName("Remove Decoys")]
        [Category("URP Export")]
        public bool RemoveURPDecoys { get { return _urpRemoveDecoys; } set { _urpRemoveDecoys = value; NotifyPropertyChanged(() => RemoveURPDecoys); } }

        [PersistentParameter]
        [DisplayName("Q Threshold")]
        [Category("URP Export")]
        public double URPQThreshold { get { return _urpQThreshold; } set { _urpQThreshold = value; NotifyPropertyChanged(() => URPQThreshold); } }

        [PersistentParameter]
        [DisplayName("Export Path")]
        [Category("Protein Export")]
        public string ProteinsExportPath { get { return _proteinExport; } set { _proteinExport = value; NotifyPropertyChanged(() => ProteinsExportPath); } }

        [PersistentParameter]
        [DisplayName("Remove Decoys")]
        [Category("Protein Export")]
        public bool RemoveProteinDecoys { get { return _proteinRemoveDecoys; } set { _proteinRemoveDecoys = value; NotifyPropertyChanged(() => RemoveProteinDecoys); } }

        [PersistentParameter]
        [DisplayName("Q Threshold")]
        [Category("Protein Export")]
        public double ProteinQThreshold { get { return _proteinQThreshold; } set { _proteinQThreshold = value; NotifyPropertyChanged(() => ProteinQThreshold); } }

        [PersistentParameter]
        [DisplayName("Export Path")]
        [Category("PPI Export")]
        public string PPIExportPath { get { return _ppiExport; } set { _ppiExport = value; NotifyPropertyChanged(() => PPIExportPath); } }

        [PersistentParameter]
        [DisplayName("Remove Decoys")]
        [Category("PPI Export")]
        public bool RemovePPIDecoys { get { return _ppiRemoveDecoys; } set { _ppiRemoveDecoys = value; NotifyPropertyChanged(() => RemovePPIDecoys); } }

        [PersistentParameter]
        [DisplayName("Q Threshold")]
        [Category("PPI Export")]
        public double PPIQThreshold { get { return _ppiQThreshold; } set { _ppiQThreshold = value; NotifyPropertyChanged(() => PPIQThreshold); } }
        /// <summary>
        /// Persisted and shown under its own category like the export settings, but it is not
        /// passed to any formatter in WriteExports.
        /// </summary>
        [PersistentParameter]
        [DisplayName("Skip Writing UI Result")]
        [Category("Large Project Optimization")]
        public bool SkipRawResultSave { get { return _skipRawResultSave; } set { _skipRawResultSave = value; NotifyPropertyChanged(() => SkipRawResultSave); } }

        /// <summary>
        /// Builds the handler list from the current property values at call time, so settings
        /// changed before the call are the ones used; the list is in a fixed order of CSM, UPP,
        /// URP, protein, then PPI.
        /// </summary>
        public void WriteExports(IEventAggregator ea, Result res)
        {
            List<(IExportFormatter handler, string path, bool removeDecoys, double qThreshold)> handlers = new List<(IExportFormatter handler, string path, bool removeDecoys, double qThreshold)>();

            // A path of null, "" or "   " leaves this export out; "out.csv" adds a fresh formatter
            // with Enabled set, paired with this group's flag and threshold.
            if (!string.IsNullOrEmpty(CSMExportPath) && !string.IsNullOrWhiteSpace(CSMExportPath))
                handlers.Add((new SpectrumMatchExport() { Enabled = true }, CSMExportPath, RemoveCSMDecoys, CSMQThreshold));

            if (!string.IsNullOrEmpty(UPPExportPath) && !string.IsNullOrWhiteSpace(UPPExportPath))
                handlers.Add((new UPPExport() { Enabled = true }, UPPExportPath, RemoveUPPDecoys, UPPQThreshold));

            if (!string.IsNullOrEmpty(URPExportPath) && !string.IsNullOrWhiteSpace(URPExportPath))
                handlers.Add((new URPExport() { Enabled = true }, URPExportPath, RemoveURPDecoys, URPQThreshold));



            if (!string.IsNullOrEmpty(ProteinsExportPath) && !string.IsNullOrWhiteSpace(ProteinsExportPath))
                handlers.Add((new UniqueProteinExport() { Enabled = true }, ProteinsExportPath, RemoveProteinDecoys, ProteinQThreshold));
            if (!string.IsNullOrEmpty(PPIExportPath) && !string.IsNullOrWhiteSpace(PPIExportPath))
                handlers.Add((new ProteinProteinInteractionExport() { Enabled = true }, PPIExportPath, RemovePPIDecoys, PPIQThreshold));


            // Runs handlers one at a time; with three paths set and the second throwing, the first
            // and third files are still written.
            foreach ((IExportFormatter handler, string path, bool removeDecoys, double qThreshold) in handlers)
            {
                try
                {
                    // The fourth argument is always false for every formatter here.
                    handler.Export(res, path, removeDecoys, false, qThreshold);
                } catch (Exception ex)
                {
                    // The failing path is published first, then the exception's message and stack
                    // trace, each as a separate OutputEvent.
                    ea.GetEvent<OutputEvent>().Publish($"Failed to save export to {path}");
                    ea.GetEvent<OutputEvent>().Publish($"{ex.Message}");
                    ea.GetEvent<OutputEvent>().Publish($"{ex.StackTrace}");
                    // Only one level of inner exception is reported; deeper nested exceptions are
                    // not published.
                    if(ex.InnerException != null)
                    {
                        ea.GetEvent<OutputEvent>().Publish($"{ex.InnerException.Message}");
                        ea.GetEvent<OutputEvent>().Publish($"{ex.InnerException.StackTrace}");
                    }
                }
            }
        }

        /// <summary>
        /// Persisted form of this step, built from this instance and its PersistentParameter
        /// properties.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList() => new PersistedProcessingStep(this, false);

    }
}
