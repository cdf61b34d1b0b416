/*
 * Defines the OpenSWATH processing step as editable, persisted settings: batch size, how data is
 * read, SWATH map sorting, MS1 trace use, the mass correction method and UIS scoring. Two of the
 * choices are plain strings holding display labels picked from small item sources. Each source
 * also maps its label to a command-line token through ToArgument, so a stored label can be turned
 * into its token. Every setter stores the value and then raises a change notification for that
 * property.
 */
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using OpenMS.TOPP.OpenSwathWorkflow;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.ComponentModel.Composition;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace OpenDIA.Processing.Steps
{
    /// <summary>
    /// Exported both as its own type and as IProcessingStep, so it can be imported wherever steps
    /// are collected by that interface. NonShared gives each import a separate instance.
    /// </summary>
    [Export, Export(typeof(IProcessingStep)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class OpenSWATHStep : ProcessingStepBase
    {
        private int _batchSize = 1000;
        [PersistentParameter("BatchSize")]
        [DisplayName("Batch Size")]
        public int BatchSize
        {
            get { return _batchSize; }
            set { _batchSize = value; NotifyPropertyChanged(() => BatchSize); }
        }

        /// <summary>
        /// The default is a display label, as OpenSWATHReadOptions.GetValues lists them for the grid;
        /// ToArgument turns it into the command-line token.
        /// </summary>
        public string _readOption = "Working Memory Cache";
        [PersistentParameter("ReadOption")]
        [DisplayName("Read Option")]
        [ItemsSource(typeof(OpenSWATHReadOptions))]
        public string ReadOption
        {
            get { return _readOption; }
            set { _readOption = value; NotifyPropertyChanged(() => ReadOption); }
        }

        public bool _useMS1Traces = true;
        private bool _sortSwathMaps = true;
        [PersistentParameter("SortSwathMaps")]
        [DisplayName("Sort SWATH Maps")]
        public bool SortSwathMaps
        {
            get { return _sortSwathMaps; }
            set { _sortSwathMaps = value; NotifyPropertyChanged(() => SortSwathMaps); }
        }
        [PersistentParameter("UseMS1Traces")]
        [DisplayName("Use MS1 Traces")]
        public bool UseMS1Traces
        {
            get { return _useMS1Traces; }
            set { _useMS1Traces = value; NotifyPropertyChanged(() => UseMS1Traces); }
        }

        /// <summary>
        /// This default is a key of OpenSWATHMassCorrectors.ValueToCLIMap, so ToArgument turns it
        /// into quadratic_regression_delta_ppm; a default outside that map would make ToArgument
        /// throw.
        /// </summary>
        private string _massCorrectionMethod = "dPPM Quadratic Regression";
        [PersistentParameter("MassCorrectionMethod")]
        [DisplayName("Mass Correction Method")]
        [ItemsSource(typeof(OpenSWATHMassCorrectors))]
        public string MassCorrectionMethod
        {
            get { return _massCorrectionMethod; }
            set { _massCorrectionMethod = value; NotifyPropertyChanged(() => MassCorrectionMethod); }
        }

        private bool _enableUISScoring = false;
        /// <summary>
        /// Only this property carries a Category, so the grid groups it under Scoring, apart from
        /// the uncategorised ones.
        /// </summary>
        [Category("Scoring")]
        [PersistentParameter("EnableUISScoring")]
        [DisplayName("Enable UIS Scoring")]
        public bool EnableUISScoring
        {
            get { return _enableUISScoring; }
            set { _enableUISScoring = value; NotifyPropertyChanged(() => EnableUISScoring); }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this);
        }
    }

    public class OpenSWATHReadOptions : IItemsSource
    {
        /// <summary>
        /// Keys are the display labels and values are the command-line tokens. The keys match what
        /// GetValues offers, since a label missing here has no token.
        /// </summary>
        public static readonly Dictionary<string, string> ValueToCLIMap = new Dictionary<string, string>
        {
            { "Working Memory Cache", "cacheWorkingInMemory" },
        };

        /// <summary>
        /// A plain dictionary lookup: "Working Memory Cache" returns "cacheWorkingInMemory", while
        /// any other string, including a different casing, throws KeyNotFoundException, and null
        /// throws ArgumentNullException.
        /// </summary>
        public static string ToArgument(string key)
        {
            return ValueToCLIMap[key];
        }

        /// <summary>
        /// Builds a new collection on each call, holding the single label the grid may offer.
        /// </summary>
        public ItemCollection GetValues()
        {
            var c = new ItemCollection();
            c.Add("Working Memory Cache");
            return c;
        }
    }

    public class OpenSWATHMassCorrectors : IItemsSource
    {
        public static readonly Dictionary<string, string> ValueToCLIMap = new Dictionary<string, string>
        {
            { "dPPM Quadratic Regression", "quadratic_regression_delta_ppm" }, 
        };

        /// <summary>
        /// Same lookup rule as OpenSWATHReadOptions.ToArgument; only "dPPM Quadratic Regression"
        /// converts.
        /// </summary>
        public static string ToArgument(string key)
        {
            return ValueToCLIMap[key];
        }

        public ItemCollection GetValues()
        {
            var c = new ItemCollection();
            c.Add("dPPM Quadratic Regression");
            return c;
        }
    }

}
