/*
 * Exposes the settings of an OpenMS TransitionGroupPicker node as a view model that a property
 * grid can edit and that can be persisted. Each scalar property pairs a backing field holding its
 * default with attributes giving the node parameter name and type, the persistence key, the grid
 * category and the labels. Setters store the value and then raise a change notification. Two
 * properties hold nested nodes, PeakPickerMRM and PeakIntegrator, which are created with the
 * picker so they exist before any edit and are shown as expandable sub-grids. Properties marked
 * both advanced and not browsable stay out of the grid but still carry defaults and persistence
 * keys.
 */
using System.ComponentModel.Composition;
using System.Linq;
using SelvaTor.Core.Processing;
using OpenMS.Parameters.SelvaTor.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.Linq.Expressions;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
    /// <summary>
    /// Exported as its own type (a node of the workflow step, not a step). NonShared gives every import a fresh
    /// instance, so edits made in one workflow never reach another. Each property below is tied to
    /// a parameter of this node by the name and type in its OpenMSItemParameterMSS attribute.
    /// </summary>
    [OpenMSNodeParameterMSS(name: "TransitionGroupPicker")]
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class TransitionGroupPicker : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters  
    {
#region Members

        /// <summary>
        /// The description makes -1 the no-stop value, so the default sets no limit on features
        /// found; a value of 5 would stop after the five most intense.
        /// </summary>
        private int _StopAfterFeature = -1;

        /// <summary>
        /// The name in OpenMSItemParameterMSS is the node's parameter name, separate from the
        /// persistence key "StopAfterFeature". Renaming the C# property leaves both strings
        /// unchanged.
        /// </summary>
        [OpenMSItemParameterMSS(name: "stop_after_feature", type: "int")]
        [PersistentParameterAttribute("StopAfterFeature")]
        [Category("Transition Group Picker")]
        [DisplayName("Stop After Feature")]
        [Description("Stop finding after feature (ordered by intensity; -1 means do not stop).")]
        public int StopAfterFeature
        {
            get { return _StopAfterFeature; }
            set { _StopAfterFeature = value; NotifyPropertyChanged(() => StopAfterFeature); }
        }


        /// <summary>
        /// Stored as a double because the width is in seconds. The -1 default turns the filter off,
        /// whereas 3.0 would drop peaks narrower than 3 s.
        /// </summary>
        private double _MinPeakWidth = -1;

        [OpenMSItemParameterMSS(name: "min_peak_width", type: "double")]
        [PersistentParameterAttribute("MinPeakWidth")]
        [Category("Transition Group Picker")]
        [DisplayName("Min Peak Width")]
        [Description("Minimal peak width (s), discard all peaks below this value (-1 means no action).")]
        public double MinPeakWidth
        {
            get { return _MinPeakWidth; }
            set { _MinPeakWidth = value; NotifyPropertyChanged(() => MinPeakWidth); }
        }


        /// <summary>
        /// A free string with no items source, so nothing here limits its text. Browsable(false)
        /// hides it, so "original" stays in place unless code sets it.
        /// </summary>
        private string _PeakIntegration = "original";

        [OpenMSItemParameterMSS(name: "peak_integration", type: "string")]
        [PersistentParameterAttribute("PeakIntegration")]
        [AdvancedProcessingParameter]
        [Category("Transition Group Picker")]
        [DisplayName("Peak Integration")]
        [Description("Calculate the peak area and height either the smoothed or the raw chromatogram data.")]
        [Browsable(false)]
        public string PeakIntegration
        {
            get { return _PeakIntegration; }
            set { _PeakIntegration = value; NotifyPropertyChanged(() => PeakIntegration); }
        }


        /// <summary>
        /// Visible and edited as free text. The description names "original" and "exact", but
        /// nothing here checks the value, so "none" or a typo is stored as written.
        /// </summary>
        private string _BackgroundSubtraction = "none";

        [OpenMSItemParameterMSS(name: "background_subtraction", type: "string")]
        [PersistentParameterAttribute("BackgroundSubtraction")]
        [Category("Transition Group Picker")]
        [DisplayName("Background Subtraction")]
        [Description("Remove background from peak signal using estimated noise levels. The &#39;original&#39; method is only provided for historical purposes, please use the &#39;exact&#39; method and set parameters using the PeakIntegrator: settings. The same original or smoothed chromatogram specified by peak_integration will be used for background estimation.")]
        public string BackgroundSubtraction
        {
            get { return _BackgroundSubtraction; }
            set { _BackgroundSubtraction = value; NotifyPropertyChanged(() => BackgroundSubtraction); }
        }


        /// <summary>
        /// Boolean in meaning but declared with type "string", so it holds the text "true" rather
        /// than a bool, and the grid edits it as text. UseConsensus follows the same pattern,
        /// unlike UsePrecursors.
        /// </summary>
        private string _RecalculatePeaks = "true";

        [OpenMSItemParameterMSS(name: "recalculate_peaks", type: "string")]
        [PersistentParameterAttribute("RecalculatePeaks")]
        [Category("Transition Group Picker")]
        [DisplayName("Recalculate Peaks")]
        [Description("Tries to get better peak picking by looking at peak consistency of all picked peaks. Tries to use the consensus (median) peak border if the variation within the picked peaks is too large.")]
        public string RecalculatePeaks
        {
            get { return _RecalculatePeaks; }
            set { _RecalculatePeaks = value; NotifyPropertyChanged(() => RecalculatePeaks); }
        }


        /// <summary>
        /// A real bool, declared with type "bool" and hidden from the grid; the default false
        /// leaves precursor chromatograms out of picking.
        /// </summary>
        private bool _UsePrecursors = false;

        [OpenMSItemParameterMSS(name: "use_precursors", type: "bool")]
        [PersistentParameterAttribute("UsePrecursors")]
        [AdvancedProcessingParameter]
        [Category("Transition Group Picker")]
        [DisplayName("Use Precursors")]
        [Description("Use precursor chromatogram for peak picking (note that this may lead to precursor signal driving the peak picking)")]
        [Browsable(false)]
        public bool UsePrecursors
        {
            get { return _UsePrecursors; }
            set { _UsePrecursors = value; NotifyPropertyChanged(() => UsePrecursors); }
        }


        private string _UseConsensus = "true";

        [OpenMSItemParameterMSS(name: "use_consensus", type: "string")]
        [PersistentParameterAttribute("UseConsensus")]
        [AdvancedProcessingParameter]
        [Category("Transition Group Picker")]
        [DisplayName("Use Consensus")]
        [Description("Use consensus peak boundaries when computing transition group picking (if false, compute independent peak boundaries for each transition)")]
        [Browsable(false)]
        public string UseConsensus
        {
            get { return _UseConsensus; }
            set { _UseConsensus = value; NotifyPropertyChanged(() => UseConsensus); }
        }


        /// <summary>
        /// A threshold in standard deviations that applies when RecalculatePeaks is on: with 0.75,
        /// picked borders whose Z-score exceeds 0.75 give way to the median border.
        /// </summary>
        private double _RecalculatePeaksMaxZ = 0.75;

        [OpenMSItemParameterMSS(name: "recalculate_peaks_max_z", type: "double")]
        [PersistentParameterAttribute("RecalculatePeaksMaxZ")]
        [Category("Transition Group Picker")]
        [DisplayName("Recalculate Peaks Max Z")]
        [Description("Determines the maximal Z-Score (difference measured in standard deviations) that is considered too large for peak boundaries. If the Z-Score is above this value, the median is used for peak boundaries (default value 1.0).")]
        public double RecalculatePeaksMaxZ
        {
            get { return _RecalculatePeaksMaxZ; }
            set { _RecalculatePeaksMaxZ = value; NotifyPropertyChanged(() => RecalculatePeaksMaxZ); }
        }


        /// <summary>
        /// Takes effect only with ComputePeakQuality, which defaults to false, so by default this
        /// threshold does nothing. With quality on, a peak scoring -2 falls below -1.5 and is not
        /// considered, while one at -1 is kept.
        /// </summary>
        private double _MinimalQuality = -1.5;

        [OpenMSItemParameterMSS(name: "minimal_quality", type: "double")]
        [PersistentParameterAttribute("MinimalQuality")]
        [Category("Transition Group Picker")]
        [DisplayName("Minimal Quality")]
        [Description("Only if compute_peak_quality is set, this parameter will not consider peaks below this quality threshold")]
        public double MinimalQuality
        {
            get { return _MinimalQuality; }
            set { _MinimalQuality = value; NotifyPropertyChanged(() => MinimalQuality); }
        }


        /// <summary>
        /// Seconds added on each side when computing quality: a peak from 100 s to 130 s is sampled
        /// from 85 s to 145 s. Like MinimalQuality, it matters only when ComputePeakQuality is set.
        /// </summary>
        private double _ResampleBoundary = 15.0;

        [OpenMSItemParameterMSS(name: "resample_boundary", type: "double")]
        [PersistentParameterAttribute("ResampleBoundary")]
        [AdvancedProcessingParameter]
        [Category("Transition Group Picker")]
        [DisplayName("Resample Boundary")]
        [Description("For computing peak quality, how many extra seconds should be sample left and right of the actual peak")]
        [Browsable(false)]
        public double ResampleBoundary
        {
            get { return _ResampleBoundary; }
            set { _ResampleBoundary = value; NotifyPropertyChanged(() => ResampleBoundary); }
        }


        /// <summary>
        /// Gates MinimalQuality and ResampleBoundary; both stay inert while this is false.
        /// </summary>
        private bool _ComputePeakQuality = false;

        [OpenMSItemParameterMSS(name: "compute_peak_quality", type: "bool")]
        [PersistentParameterAttribute("ComputePeakQuality")]
        [Category("Transition Group Picker")]
        [DisplayName("Compute Peak Quality")]
        [Description("Tries to compute a quality value for each peakgroup and detect outlier transitions. The resulting score is centered around zero and values above 0 are generally good and below -1 or -2 are usually bad.")]
        public bool ComputePeakQuality
        {
            get { return _ComputePeakQuality; }
            set { _ComputePeakQuality = value; NotifyPropertyChanged(() => ComputePeakQuality); }
        }


        private bool _ComputePeakShapeMetrics = false;

        [OpenMSItemParameterMSS(name: "compute_peak_shape_metrics", type: "bool")]
        [PersistentParameterAttribute("ComputePeakShapeMetrics")]
        [AdvancedProcessingParameter]
        [Category("Transition Group Picker")]
        [DisplayName("Compute Peak Shape Metrics")]
        [Description("Calculates various peak shape metrics (e.g., tailing) that can be used for downstream QC/QA.")]
        [Browsable(false)]
        public bool ComputePeakShapeMetrics
        {
            get { return _ComputePeakShapeMetrics; }
            set { _ComputePeakShapeMetrics = value; NotifyPropertyChanged(() => ComputePeakShapeMetrics); }
        }


        private bool _ComputeTotalMi = false;

        [OpenMSItemParameterMSS(name: "compute_total_mi", type: "bool")]
        [PersistentParameterAttribute("ComputeTotalMi")]
        [AdvancedProcessingParameter]
        [Category("Transition Group Picker")]
        [DisplayName("Compute Total Mi")]
        [Description("Compute mutual information metrics for individual transitions that can be used for OpenSWATH/IPF scoring.")]
        [Browsable(false)]
        public bool ComputeTotalMi
        {
            get { return _ComputeTotalMi; }
            set { _ComputeTotalMi = value; NotifyPropertyChanged(() => ComputeTotalMi); }
        }


        /// <summary>
        /// "largest" is the default strategy. As a hidden free string, the grid never offers it for
        /// editing.
        /// </summary>
        private string _BoundarySelectionMethod = "largest";

        [OpenMSItemParameterMSS(name: "boundary_selection_method", type: "string")]
        [PersistentParameterAttribute("BoundarySelectionMethod")]
        [AdvancedProcessingParameter]
        [Category("Transition Group Picker")]
        [DisplayName("Boundary Selection Method")]
        [Description("Method to use when selecting the best boundaries for peaks.")]
        [Browsable(false)]
        public string BoundarySelectionMethod
        {
            get { return _BoundarySelectionMethod; }
            set { _BoundarySelectionMethod = value; NotifyPropertyChanged(() => BoundarySelectionMethod); }
        }


        /// <summary>
        /// A nested node, built eagerly so the expandable sub-grid and its defaults exist before
        /// any edit. OpenMSNodeParameterMSS marks it as a child node rather than a scalar
        /// parameter.
        /// </summary>
        private PeakPickerMRM _PeakPickerMRM = new PeakPickerMRM();

        [OpenMSNodeParameterMSS(name: "PeakPickerMRM")]
        [PersistentParameterAttribute("PeakPickerMRM")]
        [DisplayName("Peak PickerMR M")]
        [Description("")]
        [ExpandableObject]
        public PeakPickerMRM PeakPickerMRM
        {
            get { return _PeakPickerMRM; }
            // Replacing the whole object raises the notification for this property; edits to the
            // object's own properties do not pass through this setter.
            set { _PeakPickerMRM = value; NotifyPropertyChanged(() => this.PeakPickerMRM); }
        }


        /// <summary>
        /// The second nested node, built the same way. The BackgroundSubtraction description points
        /// to its settings for the "exact" method.
        /// </summary>
        private PeakIntegrator _PeakIntegrator = new PeakIntegrator();

        [OpenMSNodeParameterMSS(name: "PeakIntegrator")]
        [PersistentParameterAttribute("PeakIntegrator")]
        [DisplayName("Peak Integrator")]
        [Description("")]
        [ExpandableObject]
        public PeakIntegrator PeakIntegrator
        {
            get { return _PeakIntegrator; }
            set { _PeakIntegrator = value; NotifyPropertyChanged(() => this.PeakIntegrator); }
        }

#endregion

    }
}
