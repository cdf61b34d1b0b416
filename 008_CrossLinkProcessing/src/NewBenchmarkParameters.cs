/*
 * Holds the benchmark configuration as a processing step: which database propagation levels and
 * integrated exports to run, several comma-separated threshold lists, and an export folder. Each
 * editable property writes its backing field and raises a change notification, and the persistent,
 * categorized attributes let it be saved and shown in a property grid. Hidden companion properties
 * turn each csv string into a numeric sequence through ParseCSV every time they are read.
 * BuildSerializableParameterList wraps the whole step for persistence.
 */
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Processing {

    /// <summary>
    /// Exported both as its own type and as IProcessingStep, so it can be imported directly or
    /// found among the processing steps. The NonShared policy gives every import a fresh instance
    /// with its own settings.
    /// </summary>
    [Export]
    [Export(typeof(IProcessingStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class NewBenchmarkParameters : ProcessingStepBase {
        /// <summary>
        /// These propagation and export-group flags start false. _noProp, _exportDataset and
        /// _exportRun, declared further down, start true.
        /// </summary>
        private bool _propagateRunStateProp;
        private bool _propgateRunGroupProp;
        private bool _stateProp;
        private bool _dbProp;
        private bool _exportStateGroup;
        private bool _exportRunGroup;
        private bool _exportStateRunGroup;
        /// <summary>
        /// Each threshold default holds a single value, so every parsed list begins with exactly
        /// one element.
        /// </summary>
        private string _evthresholds = "100";
        private string _aevthresholds = "25";
        private string _topNPeptides = "50";
        private string _processorFragEvents = "2";
        private string _fdrs = "0.05";
        private string _reductionFTs="2";
        private string _processorFTs = "2";
        /// <summary>
        /// The default path is the benchmark results folder of the settings when the step is
        /// created. A value the user saves replaces it.
        /// </summary>
        private string _outDir = CrossLinkProcessingSettings.BenchmarkResultsFolder;
        /// <summary>
        /// The initializer and the constructor both assign the same display name.
        /// </summary>
        [Browsable(false)]
        public override string Name { get; set; } = "Benchmark Configuration";
        private bool _noProp = true;
        private bool _exportDataset = true;
        private bool _exportRun = true;
        [ImportingConstructor]
        public NewBenchmarkParameters() : base() {
            Name = "Benchmark Configuration";
        }

        [PersistentParameter, Category("States to include")]
        [DisplayName("Processor Fragmentation Events (csv)")]
        
        public string ProcessorFragmentationEventsAllowedString {
            get { return _processorFragEvents; }
            set {
                _processorFragEvents = value;
                NotifyPropertyChanged(() => this.ProcessorFragmentationEventsAllowedString);
            }
        }

        /// <summary>
        /// Parsed again on every read, so edits to the string show up at once. A bad entry is
        /// accepted by the setter and only throws a FormatException here, when the list is read.
        /// For example, "2, 3" becomes [2, 3], while "2,,3" fails on the empty middle entry.
        /// </summary>
        [Browsable(false)]
        public IEnumerable<int> ProcessorFragEvents => ParseCSV(ProcessorFragmentationEventsAllowedString, int.Parse);

        [PersistentParameter, Category("States to include")]
        [DisplayName("Reduction Fragment Count Thresholds (csv)")]
        public string ReductionFTString {
            get { return _reductionFTs; }
            set {
                _reductionFTs = value;
                NotifyPropertyChanged(() => this.ReductionFTString);
            }
        }

        /// <summary>
        /// Same parsing as ProcessorFragEvents. The default "2" yields [2].
        /// </summary>
        [Browsable(false)]
        public IEnumerable<int> ReductionFragCountThresholds => ParseCSV(ReductionFTString, int.Parse);

        /// <summary>
        /// Each propagation flag is independent: a setter changes only its own field. Several
        /// levels, or none, can be selected together, and turning this one on does not clear the
        /// others.
        /// </summary>
        [PersistentParameter, Category("DB Propagation Levels")]
        [DisplayName("No Propagation")]
        public bool NoPropagation {
            get { return _noProp; }
            set {
                _noProp = value;
                NotifyPropertyChanged(() => this.NoPropagation);
            }
        }



        [PersistentParameter, Category("DB Propagation Levels")]
        [DisplayName("Run-Group + State-Group Propagation")]
        public bool PropagateRunStateGroup {
            get { return _propagateRunStateProp; }
            set {
                _propagateRunStateProp = value;
                NotifyPropertyChanged(() => this.PropagateRunStateGroup);
            }
        }

        [PersistentParameter, Category("DB Propagation Levels")]
        [DisplayName("Run-Group Propagation")]
        public bool PropgateRunGroup {
            get { return _propgateRunGroupProp; }
            set {
                _propgateRunGroupProp = value;
                NotifyPropertyChanged(() => this.PropgateRunGroup);
            }
        }

        [PersistentParameter, Category("DB Propagation Levels")]
        [DisplayName("State-Group Propagation")]
        public bool PropagateStateGroup {
            get { return _stateProp; }
            set {
                _stateProp = value;
                NotifyPropertyChanged(() => this.PropagateStateGroup);
            }
        }

        [PersistentParameter, Category("DB Propagation Levels")]
        [DisplayName("Dataset Propagation")]
        public bool PropagateDatabase {
            get { return _dbProp; }
            set {
                _dbProp = value;
                NotifyPropertyChanged(() => this.PropagateDatabase);
            }
        }

        /// <summary>
        /// The export toggles sit under "States to include" beside the threshold lists rather than
        /// under the "Export" category.
        /// </summary>
        [PersistentParameter, Category("States to include")]
        [DisplayName("Export Integrated Dataset")]
        public bool ExportDataSet {
            get { return _exportDataset; }
            set {
                _exportDataset = value;
                NotifyPropertyChanged(() => this.ExportDataSet);
            }
        }

        [PersistentParameter, Category("States to include")]
        [DisplayName("Export Runs")]
        public bool ExportRun {
            get { return _exportRun; }
            set {
                _exportRun = value;
                NotifyPropertyChanged(() => this.ExportRun);
            }
        }

        [PersistentParameter, Category("States to include")]
        [DisplayName("Export Integrated Run-Groups")]
        public bool ExportRunGroup {
            get { return _exportRunGroup; }
            set {
                _exportRunGroup = value;
                NotifyPropertyChanged(() => this.ExportRunGroup);
            }
        }

        [PersistentParameter, Category("States to include")]
        [DisplayName("Export Integrated State+Run-Groups")]
        public bool ExportStateRunGroup {
            get { return _exportStateRunGroup; }
            set {
                _exportStateRunGroup = value;
                NotifyPropertyChanged(() => this.ExportStateRunGroup);
            }
        }        

        [PersistentParameter, Category("States to include")]
        [DisplayName("Export Integrated State-Groups")]
        public bool ExportStateGroup {
            get { return _exportStateGroup; }
            set {
                _exportStateGroup = value;
                NotifyPropertyChanged(() => this.ExportStateGroup);
            }
        }
        /// <summary>
        /// Kept separate from ReductionFTString, though both default to "2" and are parsed the same
        /// way.
        /// </summary>
        [PersistentParameter, Category("States to include")]
        [DisplayName("XL-Search Fragment Count Thresholds (csv)")]
        public string ProcessorFTString {
            get { return _processorFTs; }
            set {
                _processorFTs = value;
                NotifyPropertyChanged(() => this.ProcessorFTString);
            }
        }

        /// <summary>
        /// Uses int.Parse, so decimals such as "2.5" or empty entries throw when this is read.
        /// </summary>
        [Browsable(false)]
        public IEnumerable<int> ProcessorFragCountThresholds => ParseCSV(ProcessorFTString, int.Parse);

        [PersistentParameter, Category("States to include")]
        [DisplayName("Top N Peptides (csv)")]
        public string TopNPeptidesString {
            get { return _topNPeptides; }
            set {
                _topNPeptides = value;
                NotifyPropertyChanged(() => this.TopNPeptidesString);
            }
        }

        /// <summary>
        /// The default "50" yields a one-element list [50].
        /// </summary>
        [Browsable(false)]
        public IEnumerable<int> TopNThresholds => ParseCSV(TopNPeptidesString, int.Parse);

        [PersistentParameter, Category("States to include")]
        [DisplayName("Eβ-Thresholds (csv)")]
        public string EBetaValuesString {
            get { return _evthresholds; }
            set {
                _evthresholds = value;
                NotifyPropertyChanged(() => this.EBetaValuesString);
            }
        }

        /// <summary>
        /// Double.Parse uses the current culture. Because the string is split on commas first, a
        /// comma can never serve as a decimal separator: "0,5" becomes the two values 0 and 5.
        /// </summary>
        [Browsable(false)]
        public IEnumerable<Double> BetaThresholds => ParseCSV(EBetaValuesString, Double.Parse);

        [PersistentParameter, Category("States to include")]
        [DisplayName("Eα-Thresholds (csv)")]
        public string EAlphaValuesString {
            get { return _aevthresholds; }
            set {
                _aevthresholds = value;
                NotifyPropertyChanged(() => this.EAlphaValuesString);
            }
        }

        /// <summary>
        /// The default "25" yields [25.0].
        /// </summary>
        [Browsable(false)]
        public IEnumerable<Double> AlphaThresholds => ParseCSV(EAlphaValuesString, Double.Parse);


        [PersistentParameter, Category("States to include")]
        [DisplayName("q-Thresholds (csv)")]
        public string FDRLevelsString {
            get { return _fdrs; }
            set {
                _fdrs = value;
                NotifyPropertyChanged(() => this.FDRLevelsString);
            }
        }

        /// <summary>
        /// The default "0.05" yields [0.05], provided the current culture uses a period as its
        /// decimal separator.
        /// </summary>
        [Browsable(false)]
        public IEnumerable<Double> FDRThresholds => ParseCSV(FDRLevelsString, Double.Parse);


        [PersistentParameter, Category("Export")]
        [DisplayName("Export Directory")]
        public string ExportDirectory {
            // Any string is accepted. The setter does not check that the folder exists.
            get { return _outDir; }
            set {
                _outDir = value;
                NotifyPropertyChanged(() => this.ExportDirectory);
            }
        }


        /// <summary>
        /// The whole step, rather than a hand-built list, goes into the persisted form. The
        /// properties marked PersistentParameter are what get saved.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
            => new PersistedProcessingStep(this, false);

        /// <summary>
        /// Splits on commas, trims each piece, parses it, and materializes the result with ToList,
        /// so a parse failure surfaces while the property is read and not later during enumeration.
        /// An empty string splits into one empty piece, which both int.Parse and Double.Parse
        /// reject.
        /// </summary>
        private IEnumerable<T> ParseCSV<T>(String line, Func<String,T> parse) 
            => line.Split(',').Select(x => parse(x.Trim())).ToList();
    }
}
