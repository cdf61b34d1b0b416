using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using OpenMS.Parameters;
using OpenMS.Parameters.SelvaTor.Attributes;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
    /// <summary>
    /// MEF exports this class by its concrete type (it is a node of the workflow step, not a step). NonShared means
    /// each import gets its own instance, so two workflows never share these settings. The node
    /// attribute names the "Scoring" section these values belong to.
    /// </summary>
    [OpenMSNodeParameterMSS("Scoring")]
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class Scoring : ViewModelBase, IOpenMSParameters
    {

        /// <summary>
        /// The default of 5 reports only the five best features by quality. Setting -1 reports
        /// every feature.
        /// </summary>
        private int _StopReportAfterFeature = 5;
        /// <summary> 
        /// Stop reporting after feature (ordered by quality; -1 means do not stop).
        /// </summary>
        [OpenMSItemParameterMSS("stop_report_after_feature", "int")]
        [PersistentParameterAttribute("StopReportAfterFeature")]
        [Category("Scoring")]
        [DisplayName("Stop Report After Feature")]
        [Description("Stop reporting after feature (ordered by quality; -1 means do not stop).")]
        public int StopReportAfterFeature
        {
            // The setters below store the value without an equality check. Assigning the current
            // value therefore still raises a change notification.
            get { return _StopReportAfterFeature; }
            set
            {
                _StopReportAfterFeature = value;
                // The expression form takes the property name from the member itself, so renaming
                // the property keeps the notification in step.
                NotifyPropertyChanged(() => StopReportAfterFeature);
            }
        }
        /// <summary>
        /// Set this to the upper end of the normalized RT scale in use. For RTs running 0 to 100
        /// keep 100; for RTs already in 0 to 1, set 1.
        /// </summary>
        private double _RtNormalizationFactor = 100;
        /// <summary> 
        /// The normalized RT is expected to be between 0 and 1. If your normalized RT has a different range, pass this here (e.g. it goes from 0 to 100, set this value to 100)
        /// </summary>
        [OpenMSItemParameterMSS("rt_normalization_factor", "double")]
        [PersistentParameterAttribute("RtNormalizationFactor")]
        [Category("Scoring")]
        [DisplayName("RT Normalization Factor")]
        [Description("The normalized RT is expected to be between 0 and 1. If your normalized RT has a different range, pass this here (e.g. it goes from 0 to 100, set this value to 100)")]
        public double RtNormalizationFactor
        {
            get { return _RtNormalizationFactor; }
            set
            {
                _RtNormalizationFactor = value;
                NotifyPropertyChanged(() => RtNormalizationFactor);
            }
        }
        /// <summary>
        /// Browsable(false) hides this from the property grid. It keeps its item and persistence
        /// attributes, so it is still declared for saving and for the tool. The other hidden
        /// advanced settings below follow the same pattern.
        /// </summary>
        private double _QuantificationCutoff = 0.0;
        /// <summary> 
        /// Cutoff in m/z below which peaks should not be used for quantification any more
        /// </summary>
        [OpenMSItemParameterMSS("quantification_cutoff", "double")]
        [PersistentParameterAttribute("QuantificationCutoff")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Quantification Cutoff")]
        [Description("Cutoff in m/z below which peaks should not be used for quantification any more")]
        [System.ComponentModel.Browsable(false)]
        public double QuantificationCutoff
        {
            get { return _QuantificationCutoff; }
            set
            {
                _QuantificationCutoff = value;
                NotifyPropertyChanged(() => QuantificationCutoff);
            }
        }
        private bool _WriteConvexHull = false;
        /// <summary> 
        /// Whether to write out all points of all features into the featureXML
        /// </summary>
        [OpenMSItemParameterMSS("write_convex_hull", "bool")]
        [PersistentParameterAttribute("WriteConvexHull")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Write Convex Hull")]
        [Description("Whether to write out all points of all features into the featureXML")]
        [System.ComponentModel.Browsable(false)]
        public bool WriteConvexHull
        {
            get { return _WriteConvexHull; }
            set
            {
                _WriteConvexHull = value;
                NotifyPropertyChanged(() => WriteConvexHull);
            }
        }
        private string _SpectrumAdditionMethod = "simple";
        /// <summary> 
        /// For spectrum addition, either use simple concatenation or use peak resampling
        /// </summary>
        [OpenMSItemParameterMSS("spectrum_addition_method", "string")]
        [PersistentParameterAttribute("SpectrumAdditionMethod")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Spectrum Addition Method")]
        [Description("For spectrum addition, either use simple concatenation or use peak resampling")]
        [System.ComponentModel.Browsable(false)]
        public string SpectrumAdditionMethod
        {
            get { return _SpectrumAdditionMethod; }
            set
            {
                _SpectrumAdditionMethod = value;
                NotifyPropertyChanged(() => SpectrumAdditionMethod);
            }
        }
        /// <summary>
        /// The setter does not enforce the odd count the description asks for, so an even value is
        /// stored and passed on as given. The default of 1 adds nothing beyond the apex spectrum.
        /// </summary>
        private int _AddUpSpectra = 1;
        /// <summary> 
        /// Add up spectra around the peak apex (needs to be a non-even integer)
        /// </summary>
        [OpenMSItemParameterMSS("add_up_spectra", "int")]
        [PersistentParameterAttribute("AddUpSpectra")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Add Up Spectra")]
        [Description("Add up spectra around the peak apex (needs to be a non-even integer)")]
        [System.ComponentModel.Browsable(false)]
        public int AddUpSpectra
        {
            get { return _AddUpSpectra; }
            set
            {
                _AddUpSpectra = value;
                NotifyPropertyChanged(() => AddUpSpectra);
            }
        }
        /// <summary>
        /// This only matters when spectra are added up, that is when AddUpSpectra is above 1.
        /// </summary>
        private double _SpacingForSpectraResampling = 0.005;
        /// <summary> 
        /// If spectra are to be added, use this spacing to add them up
        /// </summary>
        [OpenMSItemParameterMSS("spacing_for_spectra_resampling", "double")]
        [PersistentParameterAttribute("SpacingForSpectraResampling")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Spacing For Spectra Resampling")]
        [Description("If spectra are to be added, use this spacing to add them up")]
        [System.ComponentModel.Browsable(false)]
        public double SpacingForSpectraResampling
        {
            get { return _SpacingForSpectraResampling; }
            set
            {
                _SpacingForSpectraResampling = value;
                NotifyPropertyChanged(() => SpacingForSpectraResampling);
            }
        }
        /// <summary>
        /// The default of -1 considers every identification transition regardless of S/N.
        /// </summary>
        private int _UisThresholdSn = -1;
        /// <summary> 
        /// S/N threshold to consider identification transition (set to -1 to consider all)
        /// </summary>
        [OpenMSItemParameterMSS("uis_threshold_sn", "int")]
        [PersistentParameterAttribute("UisThresholdSn")]
        [Category("Scoring")]
        [DisplayName("Uis Threshold Sn")]
        [Description("S/N threshold to consider identification transition (set to -1 to consider all)")]
        public int UisThresholdSn
        {
            get { return _UisThresholdSn; }
            set
            {
                _UisThresholdSn = value;
                NotifyPropertyChanged(() => UisThresholdSn);
            }
        }
        /// <summary>
        /// There is no initializer, so this starts at 0, the int default. The description gives -1
        /// as the value that considers all transitions.
        /// </summary>
        private int _UisThresholdPeakArea;
        /// <summary> 
        /// Peak area threshold to consider identification transition (set to -1 to consider all)
        /// </summary>
        [OpenMSItemParameterMSS("uis_threshold_peak_area", "int")]
        [PersistentParameterAttribute("UisThresholdPeakArea")]
        [Category("Scoring")]
        [DisplayName("Uis Threshold Peak Area")]
        [Description("Peak area threshold to consider identification transition (set to -1 to consider all)")]
        public int UisThresholdPeakArea
        {
            get { return _UisThresholdPeakArea; }
            set
            {
                _UisThresholdPeakArea = value;
                NotifyPropertyChanged(() => UisThresholdPeakArea);
            }
        }
        private string _ScoringModel = "default";
        /// <summary> 
        /// Scoring model to use
        /// </summary>
        [OpenMSItemParameterMSS("scoring_model", "string")]
        [PersistentParameterAttribute("ScoringModel")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Scoring Model")]
        [Description("Scoring model to use")]
        [System.ComponentModel.Browsable(false)]
        public string ScoringModel
        {
            get { return _ScoringModel; }
            set
            {
                _ScoringModel = value;
                NotifyPropertyChanged(() => ScoringModel);
            }
        }
        /// <summary>
        /// This is a fraction of the drift window added on each side. For example, 0.25 widens a
        /// window of width 0.4 by 0.1 at each end. The default of 0 extracts no extra drift time.
        /// </summary>
        private double _ImExtraDrift = 0.0;
        /// <summary> 
        /// Extra drift time to extract for IM scoring (as a fraction, e.g. 0.25 means 25% extra on each side)
        /// </summary>
        [OpenMSItemParameterMSS("im_extra_drift", "double")]
        [PersistentParameterAttribute("ImExtraDrift")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Im Extra Drift")]
        [Description("Extra drift time to extract for IM scoring (as a fraction, e.g. 0.25 means 25% extra on each side)")]
        [System.ComponentModel.Browsable(false)]
        public double ImExtraDrift
        {
            get { return _ImExtraDrift; }
            set
            {
                _ImExtraDrift = value;
                NotifyPropertyChanged(() => ImExtraDrift);
            }
        }
        /// <summary>
        /// This is typed as a string, not bool as WriteConvexHull is, and is declared as "string"
        /// to the tool. It must therefore hold the text "true" or "false"; the setter accepts any
        /// string unchecked.
        /// </summary>
        private string _Strict = "true";
        /// <summary> 
        /// Whether to error (true) or skip (false) if a transition in a transition group does not have a corresponding chromatogram.
        /// </summary>
        [OpenMSItemParameterMSS("strict", "string")]
        [PersistentParameterAttribute("Strict")]
        [AdvancedProcessingParameter]
        [Category("Scoring")]
        [DisplayName("Strict")]
        [Description("Whether to error (true) or skip (false) if a transition in a transition group does not have a corresponding chromatogram.")]
        [System.ComponentModel.Browsable(false)]
        public string Strict
        {
            get { return _Strict; }
            set
            {
                _Strict = value;
                NotifyPropertyChanged(() => Strict);
            }
        }

        /// <summary>
        /// Each nested group is created at construction, so it is not null by default. The setter
        /// still accepts null.
        /// </summary>
        private TransitionGroupPicker _TransitionGroupPicker = new TransitionGroupPicker();

        /// <summary>
        /// ExpandableObject lets the property grid open the group in place. The node attribute
        /// names the nested section its members are written under.
        /// </summary>
        [OpenMSNodeParameterMSS("TransitionGroupPicker")]
        [PersistentParameterAttribute("TransitionGroupPicker")]
        [System.ComponentModel.DisplayName("Transition Group Picker")]
        [System.ComponentModel.Description("")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public TransitionGroupPicker TransitionGroupPicker
        {
            // Replacing the whole group raises a change for this property. Edits to the group's
            // own members do not pass through this setter.
            get { return _TransitionGroupPicker; }
            set
            {
                _TransitionGroupPicker = value;
                NotifyPropertyChanged(() => this.TransitionGroupPicker);
            }
        }

        private DIAScoring _DIAScoring = new DIAScoring();

        [OpenMSNodeParameterMSS("DIAScoring")]
        [PersistentParameterAttribute("DIAScoring")]
        [System.ComponentModel.DisplayName("DIA Scoring")]
        [System.ComponentModel.Description("")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public DIAScoring DIAScoring
        {
            get { return _DIAScoring; }
            set
            {
                _DIAScoring = value;
                NotifyPropertyChanged(() => this.DIAScoring);
            }
        }

        private EMGScoring _EMGScoring = new EMGScoring();

        [OpenMSNodeParameterMSS("EMGScoring")]
        [PersistentParameterAttribute("EMGScoring")]
        [System.ComponentModel.DisplayName("EMG Scoring")]
        [System.ComponentModel.Description("")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public EMGScoring EMGScoring
        {
            get { return _EMGScoring; }
            set
            {
                _EMGScoring = value;
                NotifyPropertyChanged(() => this.EMGScoring);
            }
        }

        private Scores _Scores = new Scores();

        [OpenMSNodeParameterMSS("Scores")]
        [PersistentParameterAttribute("Scores")]
        [System.ComponentModel.DisplayName("Scores")]
        [System.ComponentModel.Description("")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public Scores Scores
        {
            get { return _Scores; }
            set
            {
                _Scores = value;
                NotifyPropertyChanged(() => this.Scores);
            }
        }
    }
}
