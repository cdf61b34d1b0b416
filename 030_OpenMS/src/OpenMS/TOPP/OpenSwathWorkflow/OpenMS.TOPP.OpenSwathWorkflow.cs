/*
 * Describes the OpenSwathWorkflow processing step as a set of bindable settings, each mapped to a
 * named OpenMS tool parameter with its declared type. Every property pairs a private backing
 * field, which holds the default, with a setter that stores the value and then raises a change
 * notification through the base class. Attributes tie each property to its OpenMS key, its
 * persistence key, its display text and whether the property grid shows it. Nested sections
 * (Debugging, Calibration, Library, RTNormalization, Scoring) are separate objects exposed as
 * expandable nodes. The class is exported to MEF both as itself and as IProcessingStep, and its
 * non-shared creation policy gives each import its own instance.
 */
using SelvaTor.Core.Processing;
using OpenMS.Parameters.Attributes;
using OpenMS.Parameters.SelvaTor.Attributes;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Linq.Expressions;
using System;
using OpenMS.Parameters;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
    #region Classes/Singletons

    ///Module to perform an OpenSWATH analysis of a SWATH-MS (DIA) experiment.
    [OpenMSTool("OpenSwathWorkflow","2.6.0")]
    [Export]
	[Export(typeof(IProcessingStep))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class OpenSwathWorkflow : ProcessingStepBase, ITOPPToolParameters, IOpenMSParameters
    {
       
		#region Constructors/Destructors

        /// <summary>
        /// The body is empty because every default comes from the field initializers, which run
        /// before it. Since the MEF creation policy is non-shared, each import is a fresh object
        /// carrying exactly those defaults, with no state shared between steps.
        /// </summary>
        public OpenSwathWorkflow() { }

        #endregion

		#region Properties
        /// <summary>
        /// Starts as an empty list so that In is non-null until a caller assigns it. Adding to or
        /// removing from this list changes it in place and does not pass through the setter, so no
        /// change notification is raised for such edits.
        /// </summary>
        private System.Collections.Generic.List<string> _In = new System.Collections.Generic.List<string>();

        /// <summary>
        /// This is the only property in the class that uses the list form of the parameter
        /// attribute. Every other scalar setting uses the item form, and the nested sections use
        /// the node form.
        /// </summary>
        [OpenMSListParameterMSS("in","input-file")]
        [PersistentParameter("In")]
        [Browsable(false)]
        public System.Collections.Generic.List<string> In
        {
            get { return _In; }
            set
            {
                // The field is stored before the notification is raised, so any handler that reads
                // In back sees the new list and not the old one. Assigning null is accepted, and
                // In then stays null until it is set again.
                _In = value;
                NotifyPropertyChanged(() => In);
            }
        }
        
        /// <summary>
        /// Has no initializer, so it stays null until a value is assigned. It is declared with the
        /// "input-file" type, like the other input paths in this class.
        /// </summary>
        private string _Tr;

        [OpenMSItemParameterMSS("tr","input-file")]
        [PersistentParameter("Tr")]
        [Category("")]
        [DisplayName("Tr file")]
        [Description(@"transition file (&#39;TraML&#39;,&#39;tsv&#39;,&#39;pqp&#39;)")]
        [Browsable(false)]
        public string Tr
        {
            get { return _Tr; }
            set
            {
                _Tr = value;
                NotifyPropertyChanged(() => Tr);
            }
        }
        
        private string _TrType;

        /// <summary>
        /// Unlike most settings here, this one has no Browsable(false), so it shows in the property
        /// grid. It defaults to null, which leaves the type to be chosen from the file's extension
        /// or content, as the description says.
        /// </summary>
        [OpenMSItemParameterMSS("tr_type","string")]
        [PersistentParameter("TrType")]
        [Category("")]
        [DisplayName("Tr Type")]
        [Description("input file type -- default: determined from file extension or content#br#")]
        public string TrType
        {
            get { return _TrType; }
            set
            {
                _TrType = value;
                NotifyPropertyChanged(() => TrType);
            }
        }
        
        /// <summary>
        /// Path held as a plain string. The setter does no existence or format check, so any text,
        /// including null, is stored unchanged.
        /// </summary>
        private string _TrIrt;

        [OpenMSItemParameterMSS("tr_irt","input-file")]
        [PersistentParameter("TrIrt")]
        [Category("")]
        [DisplayName("Tr Irt file")]
        [Description(@"transition file (&#39;TraML&#39;)")]
        [Browsable(false)]
        public string TrIrt
        {
            get { return _TrIrt; }
            set
            {
                _TrIrt = value;
                NotifyPropertyChanged(() => TrIrt);
            }
        }
        
        /// <summary>
        /// Works the same way as TrIrt. It is a separate optional path that also defaults to null.
        /// </summary>
        private string _TrIrtNonlinear;

        [OpenMSItemParameterMSS("tr_irt_nonlinear","input-file")]
        [PersistentParameter("TrIrtNonlinear")]
        [Category("")]
        [DisplayName("Tr Irt Nonlinear file")]
        [Description(@"additional nonlinear transition file (&#39;TraML&#39;)")]
        [Browsable(false)]
        public string TrIrtNonlinear
        {
            get { return _TrIrtNonlinear; }
            set
            {
                _TrIrtNonlinear = value;
                NotifyPropertyChanged(() => TrIrtNonlinear);
            }
        }
        
        private string _RtNorm;

        /// <summary>
        /// This is marked both advanced and hidden from the grid. Its description says that setting
        /// it allows TrIrt to be left empty, so the two values are meant to be read together.
        /// </summary>
        [OpenMSItemParameterMSS("rt_norm","input-file")]
        [PersistentParameter("RtNorm")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("RT Norm file")]
        [Description("RT normalization file (how to map the RTs of this run to the ones stored in the library). If set, tr_irt may be omitted.")]
        [Browsable(false)]
        public string RtNorm
        {
            get { return _RtNorm; }
            set
            {
                _RtNorm = value;
                NotifyPropertyChanged(() => RtNorm);
            }
        }
        
        /// <summary>
        /// Defaults to null. The description says the first line of this file is a header and is
        /// skipped, so a file holding only one line supplies no windows.
        /// </summary>
        private string _SwathWindowsFile;

        [OpenMSItemParameterMSS("swath_windows_file","input-file")]
        [PersistentParameter("SwathWindowsFile")]
        [Category("")]
        [DisplayName("Swath Windows File file")]
        [Description("Optional, tab-separated file containing the SWATH windows for extraction: lower_offset upper_offset. Note that the first line is a header and will be skipped.")]
        [Browsable(false)]
        public string SwathWindowsFile
        {
            get { return _SwathWindowsFile; }
            set
            {
                _SwathWindowsFile = value;
                NotifyPropertyChanged(() => SwathWindowsFile);
            }
        }
        
        /// <summary>
        /// Defaults to false. This flag only matters together with SwathWindowsFile, where it
        /// controls whether the input SWATH files are sorted before they are matched to the listed
        /// windows.
        /// </summary>
        private bool _SortSwathMaps = false;

        [OpenMSItemParameterMSS("sort_swath_maps","bool")]
        [PersistentParameter("SortSwathMaps")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Sort Swath Maps")]
        [Description("Sort input SWATH files when matching to SWATH windows from swath_windows_file")]
        [Browsable(false)]
        public bool SortSwathMaps
        {
            get { return _SortSwathMaps; }
            set
            {
                _SortSwathMaps = value;
                NotifyPropertyChanged(() => SortSwathMaps);
            }
        }
        
        /// <summary>
        /// Holds the text "true" rather than a bool, and the parameter attribute declares it as
        /// "string". The setter does not parse or check the value, so any text is stored and passed
        /// on as it is.
        /// </summary>
        private string _EnableMs1 = "true";
        
        [OpenMSItemParameterMSS("enable_ms1","string")]
        [PersistentParameter("EnableMs1")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Enable Ms1")]
        [Description("Extract the precursor ion trace(s) and use for scoring if present")]
        [Browsable(false)]
        public string EnableMs1
        {
            get { return _EnableMs1; }
            set
            {
                _EnableMs1 = value;
                NotifyPropertyChanged(() => EnableMs1);
            }
        }
        
        /// <summary>
        /// Like EnableMs1, this is a string flag that defaults to "true" and is not validated here.
        /// </summary>
        private string _EnableIpf = "true";
        
        [OpenMSItemParameterMSS("enable_ipf","string")]
        [PersistentParameter("EnableIpf")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Enable Ipf")]
        [Description("Enable additional scoring of identification assays using IPF (see online documentation)")]
        [Browsable(false)]
        public string EnableIpf
        {
            get { return _EnableIpf; }
            set
            {
                _EnableIpf = value;
                NotifyPropertyChanged(() => EnableIpf);
            }
        }
        
        /// <summary>
        /// The explicit null default means no features output path is set until one is assigned.
        /// </summary>
        private string _OutFeatures = null;

        [OpenMSItemParameterMSS("out_features","output-file")]
        [PersistentParameter("OutFeatures")]
        [Category("")]
        [DisplayName("Out Features file")]
        [Description("output file")]
        [Browsable(false)]
        public string OutFeatures
        {
            get { return _OutFeatures; }
            set
            {
                _OutFeatures = value;
                NotifyPropertyChanged(() => OutFeatures);
            }
        }
        
        /// <summary>
        /// Defaults to null. This is one of several output paths (features, TSV, OSW,
        /// chromatograms, QC) that can each be set independently.
        /// </summary>
        private string _OutTsv = null;

        [OpenMSItemParameterMSS("out_tsv","output-file")]
        [PersistentParameter("OutTsv")]
        [Category("")]
        [DisplayName("Out Tsv file")]
        [Description("TSV output file (mProphet-compatible TSV file)")]
        [Browsable(false)]
        public string OutTsv
        {
            get { return _OutTsv; }
            set
            {
                _OutTsv = value;
                NotifyPropertyChanged(() => OutTsv);
            }
        }
        
        /// <summary>
        /// Defaults to null. Its description names a SQLite-based output format.
        /// </summary>
        private string _OutOsw = null;

        [OpenMSItemParameterMSS("out_osw","output-file")]
        [PersistentParameter("OutOsw")]
        [Category("")]
        [DisplayName("Out Osw file")]
        [Description("OSW output file (PyProphet-compatible SQLite file)")]
        [Browsable(false)]
        public string OutOsw
        {
            get { return _OutOsw; }
            set
            {
                _OutOsw = value;
                NotifyPropertyChanged(() => OutOsw);
            }
        }
        
        /// <summary>
        /// Defaults to null and is marked advanced. The description says the chromatogram output
        /// can be either mzML or sqMass.
        /// </summary>
        private string _OutChrom = null;

        [OpenMSItemParameterMSS("out_chrom","output-file")]
        [PersistentParameter("OutChrom")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Out Chrom file")]
        [Description("Also output all computed chromatograms output in mzML (chrom.mzML) or sqMass (SQLite format)")]
        [Browsable(false)]
        public string OutChrom
        {
            get { return _OutChrom; }
            set
            {
                _OutChrom = value;
                NotifyPropertyChanged(() => OutChrom);
            }
        }
        
        /// <summary>
        /// Defaults to null. The description limits this output to runs whose input files are mzML.
        /// </summary>
        private string _OutQc = null;

        [OpenMSItemParameterMSS("out_qc","output-file")]
        [PersistentParameter("OutQc")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Out Qc file")]
        [Description("Optional QC meta data (charge distribution in MS1). Only works with mzML input files.")]
        [Browsable(false)]
        public string OutQc
        {
            get { return _OutQc; }
            set
            {
                _OutQc = value;
                NotifyPropertyChanged(() => OutQc);
            }
        }
        
        /// <summary>
        /// Defaults to 0, in Thomson, so by default no precursor is excluded for lying close to the
        /// upper edge of its window.
        /// </summary>
        private double _MinUpperEdgeDist = 0;

        [OpenMSItemParameterMSS("min_upper_edge_dist","double")]
        [PersistentParameter("MinUpperEdgeDist")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Min Upper Edge Dist")]
        [Description("Minimal distance to the upper edge of a Swath window to still consider a precursor, in Thomson")]
        [Browsable(false)]
        public double MinUpperEdgeDist
        {
            get { return _MinUpperEdgeDist; }
            set
            {
                _MinUpperEdgeDist = value;
                NotifyPropertyChanged(() => MinUpperEdgeDist);
            }
        }
        
        /// <summary>
        /// Defaults to false. This is one of the few settings left visible in the property grid.
        /// </summary>
        private bool _Sonar = false;

        [OpenMSItemParameterMSS("sonar","bool")]
        [PersistentParameter("Sonar")]
        [Category("")]
        [DisplayName("Sonar")]
        [Description("data is scanning SWATH data")]
        public bool Sonar
        {
            get { return _Sonar; }
            set
            {
                _Sonar = value;
                NotifyPropertyChanged(() => Sonar);
            }
        }
        
        /// <summary>
        /// The value is the full window width in seconds, so the default of 600 gives ±300 s around
        /// the expected elution time. By the description, -1 switches to extracting over the whole
        /// range. The setter has no range check, so other negative values are stored unchanged.
        /// </summary>
        private double _RtExtractionWindow = 600;

        [OpenMSItemParameterMSS("rt_extraction_window","double")]
        [PersistentParameter("RtExtractionWindow")]
        [Category("")]
        [DisplayName("RT Extraction Window")]
        [Description("Only extract RT around this value (-1 means extract over the whole range, a value of 600 means to extract around +/- 300 s of the expected elution).")]
        public double RtExtractionWindow
        {
            get { return _RtExtractionWindow; }
            set
            {
                _RtExtractionWindow = value;
                NotifyPropertyChanged(() => RtExtractionWindow);
            }
        }
        
        /// <summary>
        /// Defaults to 0, so by default no widened chromatogram is written beyond the normal RT
        /// window.
        /// </summary>
        private double _ExtraRtExtractionWindow = 0;

        [OpenMSItemParameterMSS("extra_rt_extraction_window","double")]
        [PersistentParameter("ExtraRtExtractionWindow")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Extra Rt Extraction Window")]
        [Description("Output an XIC with a RT-window by this much larger (e.g. to visually inspect a larger area of the chromatogram)")]
        [Browsable(false)]
        public double ExtraRtExtractionWindow
        {
            get { return _ExtraRtExtractionWindow; }
            set
            {
                _ExtraRtExtractionWindow = value;
                NotifyPropertyChanged(() => ExtraRtExtractionWindow);
            }
        }
        
        /// <summary>
        /// Defaults to -1. The value is the full window width in milliseconds, so for example 10
        /// gives 5 on each side of the target.
        /// </summary>
        private double _IonMobilityWindow = -1;

        [OpenMSItemParameterMSS("ion_mobility_window","double")]
        [PersistentParameter("IonMobilityWindow")]
        [Category("")]
        [DisplayName("Ion Mobility Window")]
        [Description("Extraction window in ion mobility dimension (in milliseconds). This is the full window size, e.g. a value of 10 milliseconds would extract 5 milliseconds on either side.")]
        public double IonMobilityWindow
        {
            get { return _IonMobilityWindow; }
            set
            {
                _IonMobilityWindow = value;
                NotifyPropertyChanged(() => IonMobilityWindow);
            }
        }
        
        /// <summary>
        /// The number has no unit of its own; its meaning comes from MzExtractionWindowUnit, which
        /// defaults to "ppm". For example, 50 ppm at m/z 500 is 500 × 50e-6 = 0.025 Th.
        /// </summary>
        private double _MzExtractionWindow = 50;

        [OpenMSItemParameterMSS("mz_extraction_window","double")]
        [PersistentParameter("MzExtractionWindow")]
        [Category("")]
        [DisplayName("Mz Extraction Window")]
        [Description("Extraction window in Thomson or ppm (see mz_extraction_window_unit)")]
        public double MzExtractionWindow
        {
            get { return _MzExtractionWindow; }
            set
            {
                _MzExtractionWindow = value;
                NotifyPropertyChanged(() => MzExtractionWindow);
            }
        }
        
        /// <summary>
        /// Stored as free text with no check against allowed units. The default "ppm" pairs with
        /// the default width of 50.
        /// </summary>
        private string _MzExtractionWindowUnit = "ppm";

        [OpenMSItemParameterMSS("mz_extraction_window_unit","string")]
        [PersistentParameter("MzExtractionWindowUnit")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Mz Extraction Window Unit")]
        [Description("Unit for mz extraction")]
        [Browsable(false)]
        public string MzExtractionWindowUnit
        {
            get { return _MzExtractionWindowUnit; }
            set
            {
                _MzExtractionWindowUnit = value;
                NotifyPropertyChanged(() => MzExtractionWindowUnit);
            }
        }
        
        /// <summary>
        /// This MS1 window is separate from the fragment window, with its own unit in
        /// MzExtractionWindowMs1Unit, so the two can differ even though both default to 50.
        /// </summary>
        private double _MzExtractionWindowMs1 = 50;

        [OpenMSItemParameterMSS("mz_extraction_window_ms1","double")]
        [PersistentParameter("MzExtractionWindowMs1")]
        [Category("")]
        [DisplayName("Mz Extraction Window Ms1")]
        [Description("Extraction window used in MS1 in Thomson or ppm (see mz_extraction_window_ms1_unit)")]
        public double MzExtractionWindowMs1
        {
            get { return _MzExtractionWindowMs1; }
            set
            {
                _MzExtractionWindowMs1 = value;
                NotifyPropertyChanged(() => MzExtractionWindowMs1);
            }
        }
        
        /// <summary>
        /// Unit text for MzExtractionWindowMs1. It is free text with a default of "ppm".
        /// </summary>
        private string _MzExtractionWindowMs1Unit = "ppm";

        [OpenMSItemParameterMSS("mz_extraction_window_ms1_unit","string")]
        [PersistentParameter("MzExtractionWindowMs1Unit")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Mz Extraction Window Ms1 Unit")]
        [Description("Unit of the MS1 m/z extraction window")]
        [Browsable(false)]
        public string MzExtractionWindowMs1Unit
        {
            get { return _MzExtractionWindowMs1Unit; }
            set
            {
                _MzExtractionWindowMs1Unit = value;
                NotifyPropertyChanged(() => MzExtractionWindowMs1Unit);
            }
        }
        
        /// <summary>
        /// Defaults to -1, the same default as the fragment-level IonMobilityWindow. The two values
        /// are held separately.
        /// </summary>
        private double _ImExtractionWindowMs1 = -1;

        [OpenMSItemParameterMSS("im_extraction_window_ms1","double")]
        [PersistentParameter("ImExtractionWindowMs1")]
        [Category("")]
        [DisplayName("Im Extraction Window Ms1")]
        [Description("Extraction window in ion mobility dimension for MS1 (in milliseconds).")]
        public double ImExtractionWindowMs1
        {
            get { return _ImExtractionWindowMs1; }
            set
            {
                _ImExtractionWindowMs1 = value;
                NotifyPropertyChanged(() => ImExtractionWindowMs1);
            }
        }
        
        /// <summary>
        /// A string flag defaulting to "true". The description ties it to reusing the fragment
        /// ion-mobility window for the precursor extraction.
        /// </summary>
        private string _UseMs1IonMobility = "true";

        [OpenMSItemParameterMSS("use_ms1_ion_mobility","string")]
        [PersistentParameter("UseMs1IonMobility")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Use Ms1 Ion Mobility")]
        [Description("Also perform precursor extraction using the same ion mobility window as for fragment ion extraction")]
        [Browsable(false)]
        public string UseMs1IonMobility
        {
            get { return _UseMs1IonMobility; }
            set
            {
                _UseMs1IonMobility = value;
                NotifyPropertyChanged(() => UseMs1IonMobility);
            }
        }
        
        /// <summary>
        /// Defaults to false. When true, the description says each assay is extracted only from its
        /// single best-matching DIA window rather than from every matching window.
        /// </summary>
        private bool _MatchingWindowOnly = false;

        [OpenMSItemParameterMSS("matching_window_only","bool")]
        [PersistentParameter("MatchingWindowOnly")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Matching Window Only")]
        [Description("Assume the input data is targeted / PRM-like data with potentially overlapping DIA windows. Will only attempt to extract each assay from the *best* matching DIA window (instead of all matching windows).")]
        [Browsable(false)]
        public bool MatchingWindowOnly
        {
            get { return _MatchingWindowOnly; }
            set
            {
                _MatchingWindowOnly = value;
                NotifyPropertyChanged(() => MatchingWindowOnly);
            }
        }
        
        /// <summary>
        /// The iRT and m/z-correction extraction has its own width and unit, so it can be tuned
        /// apart from MzExtractionWindow; both default to 50 ppm.
        /// </summary>
        private double _IrtMzExtractionWindow = 50;

        [OpenMSItemParameterMSS("irt_mz_extraction_window","double")]
        [PersistentParameter("IrtMzExtractionWindow")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Irt Mz Extraction Window")]
        [Description("Extraction window used for iRT and m/z correction in Thomson or ppm (see irt_mz_extraction_window_unit)")]
        [Browsable(false)]
        public double IrtMzExtractionWindow
        {
            get { return _IrtMzExtractionWindow; }
            set
            {
                _IrtMzExtractionWindow = value;
                NotifyPropertyChanged(() => IrtMzExtractionWindow);
            }
        }
        
        /// <summary>
        /// Unit text for IrtMzExtractionWindow. It defaults to "ppm" and is not validated.
        /// </summary>
        private string _IrtMzExtractionWindowUnit = "ppm";

        [OpenMSItemParameterMSS("irt_mz_extraction_window_unit","string")]
        [PersistentParameter("IrtMzExtractionWindowUnit")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Irt Mz Extraction Window Unit")]
        [Description("Unit for mz extraction")]
        [Browsable(false)]
        public string IrtMzExtractionWindowUnit
        {
            get { return _IrtMzExtractionWindowUnit; }
            set
            {
                _IrtMzExtractionWindowUnit = value;
                NotifyPropertyChanged(() => IrtMzExtractionWindowUnit);
            }
        }
        
        /// <summary>
        /// Defaults to -1, matching the other ion-mobility window defaults in this class.
        /// </summary>
        private double _IrtImExtractionWindow = -1;

        [OpenMSItemParameterMSS("irt_im_extraction_window","double")]
        [PersistentParameter("IrtImExtractionWindow")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Irt Im Extraction Window")]
        [Description("Ion mobility extraction window used for iRT (in 1/K0 or milliseconds)")]
        [Browsable(false)]
        public double IrtImExtractionWindow
        {
            get { return _IrtImExtractionWindow; }
            set
            {
                _IrtImExtractionWindow = value;
                NotifyPropertyChanged(() => IrtImExtractionWindow);
            }
        }
        
        /// <summary>
        /// Defaults to 0.95. The setter does not limit the value to the 0–1 range that an r-squared
        /// normally has.
        /// </summary>
        private double _MinRsq = 0.95;

        [OpenMSItemParameterMSS("min_rsq","double")]
        [PersistentParameter("MinRsq")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Min Rsq")]
        [Description("Minimum r-squared of RT peptides regression")]
        [Browsable(false)]
        public double MinRsq
        {
            get { return _MinRsq; }
            set
            {
                _MinRsq = value;
                NotifyPropertyChanged(() => MinRsq);
            }
        }
        
        /// <summary>
        /// A fraction of the RT peptides, defaulting to 0.6. For example, with 20 iRT peptides at
        /// least 20 × 0.6 = 12 must remain after outlier removal. No range check is done here.
        /// </summary>
        private double _MinCoverage = 0.6;

        [OpenMSItemParameterMSS("min_coverage","double")]
        [PersistentParameter("MinCoverage")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Min Coverage")]
        [Description("Minimum relative amount of RT peptides to keep")]
        [Browsable(false)]
        public double MinCoverage
        {
            get { return _MinCoverage; }
            set
            {
                _MinCoverage = value;
                NotifyPropertyChanged(() => MinCoverage);
            }
        }
        
        /// <summary>
        /// Defaults to false, which means each input file is not treated as holding just one SWATH.
        /// </summary>
        private bool _SplitFileInput = false;

        [OpenMSItemParameterMSS("split_file_input","bool")]
        [PersistentParameter("SplitFileInput")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Split File Input")]
        [Description("The input files each contain one single SWATH (alternatively: all SWATH are in separate files)")]
        [Browsable(false)]
        public bool SplitFileInput
        {
            get { return _SplitFileInput; }
            set
            {
                _SplitFileInput = value;
                NotifyPropertyChanged(() => SplitFileInput);
            }
        }
        
        /// <summary>
        /// Defaults to false, so the EMG-fit elution score stays off unless it is enabled.
        /// </summary>
        private bool _UseElutionModelScore = false;

        [OpenMSItemParameterMSS("use_elution_model_score","bool")]
        [PersistentParameter("UseElutionModelScore")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Use Elution Model Score")]
        [Description("Turn on elution model score (EMG fit to peak)")]
        [Browsable(false)]
        public bool UseElutionModelScore
        {
            get { return _UseElutionModelScore; }
            set
            {
                _UseElutionModelScore = value;
                NotifyPropertyChanged(() => UseElutionModelScore);
            }
        }
        
        /// <summary>
        /// Free text defaulting to "normal". The description links the cache mode to TempDirectory,
        /// so these two settings are meant to be set together.
        /// </summary>
        private string _ReadOptions = "normal";

        [OpenMSItemParameterMSS("readOptions","string")]
        [PersistentParameter("ReadOptions")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Read Options")]
        [Description("Whether to run OpenSWATH directly on the input data, cache data to disk first or to perform a datareduction step first. If you choose cache, make sure to also set tempDirectory")]
        [Browsable(false)]
        public string ReadOptions
        {
            get { return _ReadOptions; }
            set
            {
                _ReadOptions = value;
                NotifyPropertyChanged(() => ReadOptions);
            }
        }
        
        /// <summary>
        /// Defaults to "none", so no mass correction is applied unless a function name is given.
        /// The value is free text and is not checked here.
        /// </summary>
        private string _MzCorrectionFunction = "none";

        [OpenMSItemParameterMSS("mz_correction_function","string")]
        [PersistentParameter("MzCorrectionFunction")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Mz Correction Function")]
        [Description("Use the retention time normalization peptide MS2 masses to perform a mass correction (linear, weighted by intensity linear or quadratic) of all spectra.")]
        [Browsable(false)]
        public string MzCorrectionFunction
        {
            get { return _MzCorrectionFunction; }
            set
            {
                _MzCorrectionFunction = value;
                NotifyPropertyChanged(() => MzCorrectionFunction);
            }
        }
        
        /// <summary>
        /// The initializer calls Path.GetTempPath each time an instance is built. Each non-shared
        /// instance therefore picks up the temp path of the current environment at construction
        /// time.
        /// </summary>
        private string _TempDirectory = System.IO.Path.GetTempPath();

        [OpenMSItemParameterMSS("tempDirectory","string")]
        [PersistentParameter("TempDirectory")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Temp Directory")]
        [Description("Temporary directory to store cached files for example")]
        [Browsable(false)]
        public string TempDirectory
        {
            get { return _TempDirectory; }
            set
            {
                _TempDirectory = value;
                NotifyPropertyChanged(() => TempDirectory);
            }
        }
        
        /// <summary>
        /// Defaults to "tophat". It is stored as free text with no check against a list of allowed
        /// functions.
        /// </summary>
        private string _ExtractionFunction = "tophat";

        [OpenMSItemParameterMSS("extraction_function","string")]
        [PersistentParameter("ExtractionFunction")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Extraction Function")]
        [Description("Function used to extract the signal")]
        [Browsable(false)]
        public string ExtractionFunction
        {
            get { return _ExtractionFunction; }
            set
            {
                _ExtractionFunction = value;
                NotifyPropertyChanged(() => ExtractionFunction);
            }
        }
        
        /// <summary>
        /// Defaults to 1000. By the description, 0 means everything is processed as a single batch.
        /// Negative values are not rejected by this setter.
        /// </summary>
        private int _BatchSize = 1000;
        
        [OpenMSItemParameterMSS("batchSize","int")]
        [PersistentParameter("BatchSize")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Batch Size")]
        [Description("The batch size of chromatograms to process (0 means to only have one batch, sensible values are around 250-1000)")]
        [Browsable(false)]
        public int BatchSize
        {
            get { return _BatchSize; }
            set
            {
                _BatchSize = value;
                NotifyPropertyChanged(() => BatchSize);
            }
        }
        
        /// <summary>
        /// Defaults to -1, which the description defines as using all threads. A value of 4 would
        /// keep four SWATH windows in memory at once.
        /// </summary>
        private int _OuterLoopThreads = -1;

        [OpenMSItemParameterMSS("outer_loop_threads","int")]
        [PersistentParameter("OuterLoopThreads")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Outer Loop Threads")]
        [Description("How many threads should be used for the outer loop (-1 use all threads, use 4 to analyze 4 SWATH windows in memory at once).")]
        [Browsable(false)]
        public int OuterLoopThreads
        {
            get { return _OuterLoopThreads; }
            set
            {
                _OuterLoopThreads = value;
                NotifyPropertyChanged(() => OuterLoopThreads);
            }
        }
        
        /// <summary>
        /// Defaults to 3 isotopes for MS1 extraction. No lower bound is enforced, so 0 or a
        /// negative number would be stored.
        /// </summary>
        private int _Ms1Isotopes = 3;

        [OpenMSItemParameterMSS("ms1_isotopes","int")]
        [PersistentParameter("Ms1Isotopes")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Ms1 Isotopes")]
        [Description("The number of MS1 isotopes used for extraction")]
        [Browsable(false)]
        public int Ms1Isotopes
        {
            get { return _Ms1Isotopes; }
            set
            {
                _Ms1Isotopes = value;
                NotifyPropertyChanged(() => Ms1Isotopes);
            }
        }
        
        /// <summary>
        /// Defaults to null. The description says a log file is created only when a name is given.
        /// </summary>
        private string _Log = null;

        [OpenMSItemParameterMSS("log","string")]
        [PersistentParameter("Log")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Log")]
        [Description("Name of log file (created only when specified)")]
        [Browsable(false)]
        public string Log
        {
            get { return _Log; }
            set
            {
                _Log = value;
                NotifyPropertyChanged(() => Log);
            }
        }
        
        /// <summary>
        /// The property is named DebugMember while its OpenMS key is "debug", so the persistence
        /// key "DebugMember" differs from the tool key. Both names must be kept when renaming. It
        /// defaults to 0.
        /// </summary>
        private int _DebugMember = 0;

        [OpenMSItemParameterMSS("debug","int")]
        [PersistentParameter("DebugMember")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Debug")]
        [Description("Sets the debug level")]
        [Browsable(false)]
        public int DebugMember
        {
            get { return _DebugMember; }
            set
            {
                _DebugMember = value;
                NotifyPropertyChanged(() => DebugMember);
            }
        }
        
        /// <summary>
        /// Defaults to 1 and stays visible in the grid. This is a separate setting from
        /// OuterLoopThreads.
        /// </summary>
        private int _Threads = 1;

        [OpenMSItemParameterMSS("threads","int")]
        [PersistentParameter("Threads")]
        [Category("")]
        [DisplayName("Threads")]
        [Description("Sets the number of threads allowed to be used by the TOPP tool")]
        public int Threads
        {
            get { return _Threads; }
            set
            {
                _Threads = value;
                NotifyPropertyChanged(() => Threads);
            }
        }

        /// <summary>
        /// Defaults to false, so progress logging stays on unless it is disabled here.
        /// </summary>
        private bool _NoProgress = false;
        
        [OpenMSItemParameterMSS("no_progress","bool")]
        [PersistentParameter("NoProgress")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("No Progress")]
        [Description("Disables progress logging to command line")]
        [Browsable(false)]
        public bool NoProgress
        {
            get { return _NoProgress; }
            set
            {
                _NoProgress = value;
                NotifyPropertyChanged(() => NoProgress);
            }
        }
        
        /// <summary>
        /// Defaults to false. The description says enabling it overrides tool-specific checks.
        /// </summary>
        private bool _Force = false;

        [OpenMSItemParameterMSS("force","bool")]
        [PersistentParameter("Force")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Force")]
        [Description("Overrides tool-specific checks")]
        [Browsable(false)]
        public bool Force
        {
            get { return _Force; }
            set
            {
                _Force = value;
                NotifyPropertyChanged(() => Force);
            }
        }
        
        /// <summary>
        /// Defaults to false. Like the other general tool flags, it is hidden and marked advanced.
        /// </summary>
        private bool _Test = false;

        [OpenMSItemParameterMSS("test","bool")]
        [PersistentParameter("Test")]
        [AdvancedProcessingParameterAttribute()]
        [Category("")]
        [DisplayName("Test")]
        [Description("Enables the test mode (needed for internal use only)")]
        [Browsable(false)]
        public bool Test
        {
            get { return _Test; }
            set
            {
                _Test = value;
                NotifyPropertyChanged(() => Test);
            }
        }

        /// <summary>
        /// Each instance gets its own section object. Changing a property inside it does not run
        /// this class's setter, so no change notification is raised here for such edits; only
        /// replacing the whole object does that.
        /// </summary>
        private Debugging _Debugging = new Debugging();

        /// <summary>
        /// The node attribute is given null as its second argument, where the item attributes pass
        /// a type name. The same form is used for every nested section below.
        /// </summary>
        [OpenMSNodeParameterMSS("Debugging",null)]
        [PersistentParameter("Debugging")]
        [DisplayName("Debugging")]
        [Description("Debugging")]
        [ExpandableObject()]
        public Debugging Debugging
        {
            get { return _Debugging; }
            set
            {
                _Debugging = value;
                NotifyPropertyChanged(() => Debugging);
            }
        }
        
        /// <summary>
        /// This is a separate object per instance, shown as an expandable node. Replacing it raises
        /// a change notification, but editing its members does not.
        /// </summary>
        private Calibration _Calibration = new Calibration();

        [OpenMSNodeParameterMSS("Calibration",null)]
        [PersistentParameter("Calibration")]
        [DisplayName("Calibration")]
        [Description("Parameters for the m/z and ion mobility calibration.")]
        [ExpandableObject()]
        public Calibration Calibration
        {
            get { return _Calibration; }
            set
            {
                _Calibration = value;
                NotifyPropertyChanged(() => Calibration);
            }
        }
        
        /// <summary>
        /// This is the only nested section hidden from the grid and marked advanced. It is still
        /// created by default and is persisted like the other sections.
        /// </summary>
        private Library _Library = new Library();

        [OpenMSNodeParameterMSS("Library",null)]
        [PersistentParameter("Library")]
        [AdvancedProcessingParameterAttribute()]
        [DisplayName("Library")]
        [Description("Library parameters section")]
        [Browsable(false)]
        [ExpandableObject()]
        public Library Library
        {
            get { return _Library; }
            set
            {
                _Library = value;
                NotifyPropertyChanged(() => Library);
            }
        }
        
        /// <summary>
        /// A fresh object per instance holds the RT alignment and outlier-removal settings. Its
        /// description names iterative removal as the default and RANSAC as an option.
        /// </summary>
        private RTNormalization _RTNormalization = new RTNormalization();

        [OpenMSNodeParameterMSS("RTNormalization",null)]
        [PersistentParameter("RTNormalization")]
        [DisplayName("RT Normalization")]
        [Description("Parameters for the RTNormalization for iRT petides. This specifies how the RT alignment is performed and how outlier detection is applied. Outlier detection can be done iteratively (by default) which removes one outlier per iteration or using the RANSAC algorithm.")]
        [ExpandableObject()]
        public RTNormalization RTNormalization
        {
            get { return _RTNormalization; }
            set
            {
                _RTNormalization = value;
                NotifyPropertyChanged(() => RTNormalization);
            }
        }
        
        /// <summary>
        /// Like the other sections, this is created up front so Scoring is non-null until a caller
        /// replaces it.
        /// </summary>
        private Scoring _Scoring = new Scoring();

        [OpenMSNodeParameterMSS("Scoring",null)]
        [PersistentParameter("Scoring")]
        [DisplayName("Scoring")]
        [Description("Scoring parameters section")]
        [ExpandableObject()]
        public Scoring Scoring
        {
            get { return _Scoring; }
            set
            {
                _Scoring = value;
                NotifyPropertyChanged(() => Scoring);
            }
        }

        /// <summary>
        /// Hidden from the grid. The value is fixed by the getter and not held in any field.
        /// </summary>
        [Browsable(false)]
        public override string Name
        {
            get { return @"Open Swath Workflow"; }
            // The setter ignores any value it is given, so Name always reads back as the constant
            // above.
            set { }
        }
		#endregion

		#region Methods
	
		/// <summary>
		/// Builds the persisted form of this step by handing the whole instance to a
		/// PersistedProcessingStep. The properties marked with PersistentParameter are what carry
		/// the settings.
		/// </summary>
		public override PersistedProcessingStep BuildSerializableParameterList()
		{
			// Passes this object itself rather than a copy of its values, together with a fixed
			// false flag.
			return new PersistedProcessingStep(this, false);
		}

		#endregion
    }

	#endregion

}
