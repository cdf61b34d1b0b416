/*
 * Holds the user-tunable parameters of a DIA processing step as plain backing fields, each exposed
 * through a property tagged with attributes that group and label it in a property grid and mark it
 * with PersistentParameter. Every setter stores the value and then calls the base class's
 * NotifyPropertyChanged with an expression naming that property, so any listener that reads the
 * property sees the new value. Beyond the default values and one derived ratio, the class holds no
 * logic. TooltipMarkdown supplies help text keyed by the same display names.
 * BuildSerializableParameterList wraps the instance for persistence.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;

using SelvaTor.Core.Processing;

using Xceed.Wpf.Toolkit.PropertyGrid;

namespace HXApp.Processing.Steps
{
    // Exported for MEF with a NonShared creation policy, so every import or container request gets
    // its own DIASettings instance. Edits made to one step's settings therefore stay on that
    // instance unless a caller passes the same object around.
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
#pragma warning disable RCS1215 // Expression is always equal to true/false.
    public class DIASettings : ProcessingStepBase, IProcessingStep
    {
        /// <summary>
        /// Off by default, so each edge peptide is assigned to a single isolation bin unless the
        /// user opts into merging bins.
        /// </summary>
        private bool _mergeSpanningBinsForEdgePeptides = false;

        /// <summary>
        /// Fragment generation and selection switches all start off. The absolute intensity cutoff
        /// starts at 0.0, so by default no fragment is dropped on absolute intensity alone.
        /// </summary>
        private bool _generateAllFragments = false;
        private bool _uniqueFragmentsOnly = false;
        private bool _sharedFragmentsOnly = false;
        private bool _identifiedSharedFragmentsOnly = false;
        private double _absoluteFragmentIntensityCutoff = 0.0;

        /// <summary>
        /// RT alignment, precursor-deuteration and neutral-loss options start off. Neutral-loss
        /// fragments are added only when the user turns them on.
        /// </summary>
        private bool _performXICAlignments = false;
        private bool _includePrecursorDeuterationByDefault = false;
        private bool _includeH2ONeutralLoss = false;
        private bool _includeNH3NeutralLoss = false;

        /// <summary>
        /// Both outlier stages start enabled. The per-run threshold (10.0) is twice the
        /// replicate-set threshold (5.0), both in %D units, so the replicate stage rejects at a
        /// smaller deviation.
        /// </summary>
        private bool _runOutlierRemoval = true;
        private double _runOutlierRemovalErrorThreshold = 10.0;
        private bool _replicateSetOutlierRemoval = true;
        private bool _useWeightsForOutlierSelection = true;
        private double _replicateSetOutlierRemovalErrorThreshold = 5.0D;

        /// <summary>
        /// Percent value, 30.0 meaning 30%, not a 0–1 fraction.
        /// </summary>
        private double _intensityCutoffForEdgePeptides = 30.0;
        private bool _weighFragmentsByLength = true;
        /// <summary>
        /// Each weight factor pairs with the bool above it. The defaults of 0.6, 0.6 and 0.2 sum to
        /// 1.4, so the factors are not kept normalised to 1 here.
        /// </summary>
        private double _lengthWeightFactor = 0.6D;
        private bool _weighFragmentsByIntensity = true;
        private double _intensityWeightFactor = 0.6D;
        private bool _weighFragmentsByFit = true;
        private double _fitWeightFactor = 0.2d;
        /// <summary>
        /// Unlike the percent-based thresholds in this class, this p-value cutoff is a plain
        /// fraction (0.1).
        /// </summary>
        private double _fragmentPValueCutoff = 0.1D;
        /// <summary>
        /// Off by default, matching the help text's advice to force the regression through the
        /// origin.
        /// </summary>
        private bool _useInterceptInRescuedRegression = false;

        /// <summary>
        /// Percent thresholds: 50.0 means 50%, 65.0 means 65%, and 100.0 means 100% deuteration.
        /// 3.0 is a %D difference, not a ratio.
        /// </summary>
        private bool _validateMonoisotopic = true;
        private bool _validateIntensityGaps = true;
        private double _intensityGapPeakInclusionThreshold = 50.0;
        private double _intensityGapMissingThreshold = 50.0;
        private double _validateMonoisotopicPercentIntensityCutoff = 65.0D;
        private double _deuterationPercentCorrectedCutoff = 100.0D;
        private double _maxDifferenceFromMS1Deuteration = 3.0;
        private bool _includeParentMS2 = true;
        private bool _downgradeMS1FitSeverityForRescued = true;
        /// <summary>
        /// Both MS1 fallbacks start off, so MS1-only deuteration is not accepted unless the user
        /// enables one of them.
        /// </summary>
        private bool _acceptMS1WithIdentityFragments = false;
        private bool _acceptMS1WithNoFragments = false;

        /// <summary>
        /// Stored as a double even though it counts fragments. A default of 3.0 therefore compares
        /// directly against integer counts without a cast.
        /// </summary>
        private double _minNumberOfFragments = 3.0D;
        /// <summary>
        /// Default far below zero. The property is hidden from the grid, so this value stays in
        /// effect unless code or loaded parameters replace it.
        /// </summary>
        private double _minFragmentRSquared = -100;

        private bool _optimizeFragmentsPermutations = true;
        /// <summary>
        /// The only integer setting: the sample cap for the fragment-permutation search, 10000 by
        /// default.
        /// </summary>
        private int _maxFragmentsPermutationsSamples = 10000;
        private bool _disablePeptidesWithLargeUncertainty = true;
        /// <summary>
        /// Certainty threshold in %D units, used together with the disable-peptides switch above
        /// it.
        /// </summary>
        private double _certaintyErrorThreshold = 3.0D;
        private bool _adjustRTOnReplicateSets = true;

        /// <summary>
        /// Sets the inherited Name shown for this step. Every other field keeps its initializer
        /// default.
        /// </summary>
        public DIASettings()
        {
            Name = "DIA Settings";
        }

        /// <summary>
        /// Returns one fixed markdown string with a heading per visible setting, taken from each
        /// property's DisplayName text, so the text must be edited by hand whenever a DisplayName
        /// changes.
        /// </summary>
        public override string TooltipMarkdown
        {
            get
            {
                // Headings with the [Advanced] prefix are the properties carrying
                // AdvancedProcessingParameter. The three unprefixed ones (certainty threshold,
                // disable-uncertain, minimum absolute intensity) are the three visible properties
                // without it. The four Browsable(false) properties have no entry.
                return @"
*General parameters DIA Data processing.*

---

### **Certainty Error Threshold (%):** ###
The %D error threshold for the certainty calculation (Woods error bars) during the optimization step. If the %D error is greater than this value, the peptide will be flagged as uncertain. This parameter is only used if __Optimize Fragment Selections__ is enabled.

### **Disable Peptides with Large Uncertainty:** ###
Whether to disable peptides with uncertainty values larger than __Certainty Error Threshold (%)__. If disabled, the peptides will be flagged as uncertain, but will still be included in the analysis. This parameter is only used if __Optimize Fragment Selections__ is enabled.

### **Minimum Absolute Intensity:** ###
The minimum absolute intensity for a fragment to be considered for quantification.

### **[Advanced] Intensity cutoff for edge peptides:** ###
The % intensity for isotope selection to determine whether the peptide exists in multiple DIA isolation bins. If all isotopes fit in a single bin, the peptide is not considered an 'edge' peptide. If they fit in multiple, it will make an automatic decision which window to assign. However, if the __Merge bins for edge peptides__ is enabled, both bins will be used for the extraction (note -- this can lead to strange MS2 profiles!). 

### **[Advanced] Merge bins for edge peptides:** ###
Whether to merge DIA bins for peptides that exist in multiple bins instead of choosing a single bin (note -- enabling this option can lead to strange MS2 profiles!).

### **[Advanced] Maximum %D difference from MS1:** ###
The maximum %D difference of the rescued (MS2) deuteration from the observed MS1 deuteration. Peptides exceeding this value will be flagged.

### **[Advanced] Force Generate All Fragments:** ###
If enabled, it will generate all theoretical fragments for each peptide, regardless of the supplied transition list. If disabled and transitions are assigned during project creation, only those transitions/fragments will be used in DIA analysis.

### **[Advanced] Include -H2O Neutral Loss:** ###
Whether to generate -H2O neutral loss fragments for each peptide.

### **[Advanced] Include -NH3 Neutral Loss:** ###
Whether to generate -NH3 neutral loss fragments for each peptide.

### **[Advanced] Include Parent in MS2:** ###
Whether to check for the intact parent ion in the MS2 spectrum (across multiple charge states).

### **[Advanced] Max. Samples (Permutations):** ###
The number of fragment combinations to check during the optimization step. If the possible number of unique fragment sets is greater than this value, it will randomly sample the sets. If the number of fragments is less than this value, it will check all combinations. This parameter is only used if __Optimize Fragment Selections__ is enabled.

### **[Advanced] Optimize Fragment Selections:** ###
Whether to perform the fragment optimization step where sets of fragments are randomly sampled to calculate certainty and to pick the most 'stable' set of fragments which best represents the true peptide %D (highest quality fragments). If disabled, all quantifiable fragments are used for the final %D calculation.

### **[Advanced] Maximum % Deuteration Cutoff:** ###
Values with %D above will be automatically rejected. We recommend this values stays at 100% because the calculations are already normalized to the %D used in the experiment, unless you are dealing with heavy amounts of expected back-exchange.

### **[Advanced] p-value Filter:** ###
The minimum p-value (fit) for a fragment to be considered for quantification.

### **[Advanced] Identified Shared Fragments Only:** ###
Whether to ensure only fragments that exist in all replicates are used in the final %D calculation.

### **[Advanced] Valid Shared Fragments Only:** ###
Whether to ensure only fragments that are 'valid' in all replicates are used in the final %D calculation.

### **[Advanced] Accept MS1 with Identity Fragments:** ###
Whether to allow %D to be calculated using the MS1 data only if enough fragments are identified (>2), even if those fragments are not useful for quantitation. This only applies if the MS1 data also passes its p-value check (i.e. not overlapped).

### **[Advanced] Accept MS1 with No Fragments:** ###
Whether to allow %D to be calculated using the MS1 data even if that peptide has no identifiable or quantifiable fragments. This only applies if the MS1 data also passes its p-value check (i.e. not overlapped). We caution against using this setting unless you expect to have very clean MS1.

### **[Advanced] Enable MSAC:** ###
Whether to perform per-run outlier removal using the MSAC algorithm. If disabled, all fragments will be used for the final %D calculation.

### **[Advanced] MSAC error Threshold:** ###
The %D error relative to the majority %D model for declaring a fragment a run outlier and rejecting it. This parameter is only used if __Enable MSAC__ is enabled.

### **[Advanced] Weigh errors for outlier removal:** ###
Whether to weigh the %D error for each fragment by the cumulative fragment weight (calculated using intensity, p-value and relative length). If disabled, all fragment errors are weighed equally. This parameter is only used if __Enable MSAC__ is enabled.

### **[Advanced] Enable high-variance removal:** ###
Whether to use %D values of the same fragment across multiple runs to determine if the fragment is a high-variance fragment. If enabled, it will remove fragments with %D values that are greater than the __High-Variance Threshold__ from the majority %D value.

### **[Advanced] Error threshold:** ###
The %D error threshold for high-variance fragment removal. If the %D error is greater than this value, the fragment will be flagged as high-variance. This parameter is only used if __Enable high-variance removal__ is enabled.

### **[Advanced] Fit (p-val) Weight Factor:** ###
The weight of the fit (p-value) to an expected deuteration model (binomial expansion) in the fragment weight calculation. This value is only used if __Weigh Fragments By Fit__ is enabled.

### **[Advanced] Intensity Weight Factor:** ###
The weight of the intensity in the fragment weight calculation. This is a value from 0-1 relative to the maximum intensity of all its existing fragments. This value is only used if __Weigh Fragments By Intensity__ is enabled.

### **[Advanced] Length Weight Factor:** ###
The weight of the relative length in the fragment weight calculation. The relative length is calculated using the number of possible exchangers during scrambling, which includes residue and termini hydrogens. This value is only used if __Weigh Fragments By Length__ is enabled.

### **[Advanced] Min. # of Quantifiable Fragments:** ###
The minimum number of valid fragments which can be used to model the %D of the parent peptide. A valid fragment is a fragment that passes all the quality checks/filters during the search. If the number of valid fragments is less than this value, the peptide will be flagged as having poor MS2 data.

### **[Advanced] Use Y-Intercept in Regression:** ###
Whether to use a Y-intercept in the %D model regression. If disabled, the regression will be forced through the origin (0,0). We recommend to not use a Y-intercept in most cases.

### **[Advanced] Weigh Fragments By Fit (p-val):** ###
Whether to use the __Fit (p-val) Weight Factor__ in the fragment weight calculation.

### **[Advanced] Weigh Fragments By Intensity:** ###
Whether to use the __Intensity Weight Factor__ in the fragment weight calculation.

### **[Advanced] Weigh Fragments By Length:** ###
Whether to use the __Length Weight Factor__ in the fragment weight calculation.

### **[Advanced] Adjust RT on Replicate Sets:** ###
Whether to use a majority of 'good' replicates to rescue replicates which have misassigned RTs. This requires more than 50% of the replicates to have sufficient valid fragments in order to rescue the rest of replicates which have bad MS2 data because their RT window was misassigned.

### **[Advanced] Perform XIC Alignments:** ###
Whether to attempt to correct each peptide RT by aligning the XIC peaks across its fragments. This method can lead to RT inaccuracies if the peptide has a large number of overlapping fragments.

### **[Advanced] Check Peaks Above Intensity (%):** ###
The minimum % intensity (relative to the max theoretical peak) to check for 'missing intensity'. Intensity gaps should only be considered for the most intense theoretical peaks. This parameter is only used if __Validate Intensity Gaps__ is enabled.

### **[Advanced] Maximum Missing Intensity Gap (%):** ###
The maximum % intensity (relative to the theoretical intensity of the given peak) to consider a missing intensity gap. If the missing intensity exceeds this value, the fragment is rejected. This parameter is only used if __Validate Intensity Gaps__ is enabled.

### **[Advanced] Validate Intensity Gaps:** ###
Whether to reject fragments which are missing a large chunk of their expected intensity. Missing intensity indicates a significant overlap where the majority of the peaks are overlapped and can lead to bad %D measurements.

### **[Advanced] Validate Monoisotopic Peak:** ###
Whether to check for a 'false' monoisotopic peak. For example, if a there is an intense peak at -1/z relative to the expected monoisotopic peak, that can point to an overlap or a misassigned fragment.

### **[Advanced] Validate Monoisotopic Tolerance (%):** ###
The minimum relative intensity (relative to the observed 'monoisotopic peak') that a peak at -1/z must have in order to reject a fragment as having a misassigned monoisotopic peak.
";
            }
        }
        /// <summary>
        /// Every property below follows the same pattern: the getter returns the field, and the
        /// setter stores the new value and then notifies. Properties are grouped by their Category
        /// string, not by their order in this file, so a new property only joins a group if its
        /// string matches exactly.
        /// </summary>
        [Category("Per-run outlier removal")]
        [DisplayName("Enable MSAC")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool RunOutlierRemoval
        {
            get
            {
                return _runOutlierRemoval;
            }
            set
            {
                // The field is assigned before notifying, so a handler that reads
                // RunOutlierRemoval during the notification already gets the new value.
                _runOutlierRemoval = value;
                // The expression lambda names the property for the base class instead of a string
                // literal, so a rename done by refactoring keeps the two in step. The setter has
                // no equality check, so assigning the current value still notifies.
                NotifyPropertyChanged(() => RunOutlierRemoval);
            }
        }

        /// <summary>
        /// Per-run (MSAC) error threshold in %D, 10.0 by default. The setter has no range check, so
        /// a negative value, zero or NaN is stored as given.
        /// </summary>
        [Category("Per-run outlier removal")]
        [DisplayName("MSAC Error Threshold")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double RunOutlierRemovalErrorThreshold
        {
            get
            {
                return _runOutlierRemovalErrorThreshold;
            }
            set
            {
                _runOutlierRemovalErrorThreshold = value;
                NotifyPropertyChanged(() => RunOutlierRemovalErrorThreshold);
            }
        }
        /// <summary>
        /// Chooses whether run-outlier errors are weighted by the fragment weight built from the
        /// length, intensity and fit settings in the Rescued Deuteration group.
        /// </summary>
        [Category("Per-run outlier removal")]
        [DisplayName("Weigh errors for outlier removal")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool UseWeightsForOutlierSelection
        {
            get
            {
                return _useWeightsForOutlierSelection;
            }
            set
            {
                _useWeightsForOutlierSelection = value;
                NotifyPropertyChanged(() => UseWeightsForOutlierSelection);
            }
        }

        /// <summary>
        /// Switch for the replicate-set stage, separate from RunOutlierRemoval. Either stage can be
        /// enabled without the other.
        /// </summary>
        [Category("Replicate set outlier removal")]
        [DisplayName("Enable high-variance removal")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool ReplicateSetOutlierRemoval
        {
            get
            {
                return _replicateSetOutlierRemoval;
            }
            set
            {
                _replicateSetOutlierRemoval = value;
                NotifyPropertyChanged(() => ReplicateSetOutlierRemoval);
            }
        }

        /// <summary>
        /// Replicate-set error threshold in %D, 5.0 by default. Its DisplayName is the generic
        /// "Error threshold", and its Category tells it apart from the MSAC threshold in the grid.
        /// </summary>
        [Category("Replicate set outlier removal")]
        [DisplayName("Error threshold")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double ReplicateSetOutlierRemovalErrorThreshold
        {
            get
            {
                return _replicateSetOutlierRemovalErrorThreshold;
            }
            set
            {
                _replicateSetOutlierRemovalErrorThreshold = value;
                NotifyPropertyChanged(() => ReplicateSetOutlierRemovalErrorThreshold);
            }
        }

        /// <summary>
        /// When true, an edge peptide's spanning bins are merged instead of one bin being picked.
        /// The help text warns that this can distort MS2 profiles.
        /// </summary>
        [Category("Bin management")]
        [DisplayName("Merge bins for edge peptides")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool MergeSpanningBinsForEdgePeptides
        {
            get
            {
                return _mergeSpanningBinsForEdgePeptides;
            }
            set
            {
                _mergeSpanningBinsForEdgePeptides = value;
                NotifyPropertyChanged(() => MergeSpanningBinsForEdgePeptides);
            }
        }

        /// <summary>
        /// Percent intensity used to decide which isotopes count when testing whether a peptide
        /// spans bins. For example, 30 means 30%.
        /// </summary>
        [Category("Bin management")]
        [DisplayName("Intensity cutoff for edge peptides (%)")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double IntensityCutoffForEdgePeptides
        {
            get
            {
                return _intensityCutoffForEdgePeptides;
            }
            set
            {
                _intensityCutoffForEdgePeptides = value;
                NotifyPropertyChanged(() => IntensityCutoffForEdgePeptides);
            }
        }

        /// <summary>
        /// The three weighting switches each gate the factor property that follows them. Turning a
        /// switch off leaves its factor stored but, according to the help text, unused.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Weigh Fragments By Length")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool WeighFragmentsByLength
        {
            get
            {
                return _weighFragmentsByLength;
            }
            set
            {
                _weighFragmentsByLength = value;
                NotifyPropertyChanged(() => WeighFragmentsByLength);
            }
        }
        /// <summary>
        /// Length weight factor, 0.6 by default. Any double is accepted, including values outside
        /// 0–1.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Length Weight Factor")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double LengthWeightFactor
        {
            get
            {
                return _lengthWeightFactor;
            }
            set
            {
                _lengthWeightFactor = value;
                NotifyPropertyChanged(() => LengthWeightFactor);
            }
        }

        /// <summary>
        /// Intensity weighting switch. Its factor is described in the help text as relative to the
        /// most intense existing fragment.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Weigh Fragments By Intensity")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool WeighFragmentsByIntensity
        {
            get
            {
                return _weighFragmentsByIntensity;
            }
            set
            {
                _weighFragmentsByIntensity = value;
                NotifyPropertyChanged(() => WeighFragmentsByIntensity);
            }
        }
        /// <summary>
        /// Intensity weight factor, 0.6 by default. No clamping is applied in the setter.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Intensity Weight Factor")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double IntensityWeightFactor
        {
            get
            {
                return _intensityWeightFactor;
            }
            set
            {
                _intensityWeightFactor = value;
                NotifyPropertyChanged(() => IntensityWeightFactor);
            }
        }

        /// <summary>
        /// Fit (p-value) weighting switch, on by default like the other two weighting switches.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Weigh Fragments By Fit (p-val)")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool WeighFragmentsByFit
        {
            get
            {
                return _weighFragmentsByFit;
            }
            set
            {
                _weighFragmentsByFit = value;
                NotifyPropertyChanged(() => WeighFragmentsByFit);
            }
        }
        /// <summary>
        /// Fit weight factor, 0.2 by default, the smallest of the three factor defaults.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Fit (p-val) Weight Factor")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double FitWeightFactor
        {
            get
            {
                return _fitWeightFactor;
            }
            set
            {
                _fitWeightFactor = value;
                NotifyPropertyChanged(() => FitWeightFactor);
            }
        }

        /// <summary>
        /// False keeps the regression through the origin. True adds a fitted Y-intercept.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Use Y-Intercept in Regression")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool UseInterceptInRescuedRegression
        {
            get
            {
                return _useInterceptInRescuedRegression;
            }
            set
            {
                _useInterceptInRescuedRegression = value;
                NotifyPropertyChanged(() => UseInterceptInRescuedRegression);
            }
        }

        /// <summary>
        /// Exposed as a double, so the grid accepts fractional entries such as 2.5. Whole numbers
        /// are what a fragment count comparison naturally expects.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Min. # of Quantifiable Fragments")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double MinNumberOfFragments
        {
            get
            {
                return _minNumberOfFragments;
            }
            set
            {
                _minNumberOfFragments = value;
                NotifyPropertyChanged(() => MinNumberOfFragments);
            }
        }

        /// <summary>
        /// Browsable(false) hides this from the property grid and it has no
        /// AdvancedProcessingParameter attribute, but it still carries PersistentParameter.
        /// </summary>
        [Browsable(false)]
        [Category("Rescued Deuteration")]
        [DisplayName("Min. r² Fragment Deuteration")]
        [PersistentParameter]
        public double MinFragmentRSquared
        {
            get
            {
                return _minFragmentRSquared;
            }
            set
            {
                _minFragmentRSquared = value;
                NotifyPropertyChanged(() => MinFragmentRSquared);
            }
        }

        /// <summary>
        /// p-value cutoff as a fraction, so 0.1 means 10%, unlike the percent-scaled thresholds
        /// elsewhere in this class.
        /// </summary>
        [Category("Fragment Quality Filter")]
        [DisplayName("p-value Filter")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double FragmentPValueCutoff
        {
            get
            {
                return _fragmentPValueCutoff;
            }
            set
            {
                _fragmentPValueCutoff = value;
                NotifyPropertyChanged(() => FragmentPValueCutoff);
            }
        }

        /// <summary>
        /// On by default. Its tolerance is ValidateMonoisotopicPercentIntensityCutoff, which is
        /// shared by the same Category string.
        /// </summary>
        [Category("Validate Monoisotopic Peak")]
        [DisplayName("Validate Monoisotopic Peak")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool ValidateMonoisotopic
        {
            get
            {
                return _validateMonoisotopic;
            }
            set
            {
                _validateMonoisotopic = value;
                NotifyPropertyChanged(() => ValidateMonoisotopic);
            }
        }

        /// <summary>
        /// On by default. Gates the two percent thresholds that follow, which share its Category.
        /// </summary>
        [Category("Validate Intensity Gaps")]
        [DisplayName("Validate Intensity Gaps")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool ValidateIntensityGaps
        {
            get
            {
                return _validateIntensityGaps;
            }
            set
            {
                _validateIntensityGaps = value;
                NotifyPropertyChanged(() => ValidateIntensityGaps);
            }
        }

        /// <summary>
        /// Percent of the highest theoretical peak above which peaks are checked for missing
        /// intensity, 50 by default.
        /// </summary>
        [Category("Validate Intensity Gaps")]
        [DisplayName("Check Peaks Above Intensity (%)")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double IntensityGapPeakInclusionThreshold
        {
            get
            {
                return _intensityGapPeakInclusionThreshold;
            }
            set
            {
                _intensityGapPeakInclusionThreshold = value;
                NotifyPropertyChanged(() => IntensityGapPeakInclusionThreshold);
            }
        }

        /// <summary>
        /// Percent of a peak's theoretical intensity that may be missing before the fragment is
        /// rejected, 50 by default.
        /// </summary>
        [Category("Validate Intensity Gaps")]
        [DisplayName("Maximum Missing Intensity Gap (%)")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double IntensityGapMissingThreshold
        {
            get
            {
                return _intensityGapMissingThreshold;
            }
            set
            {
                _intensityGapMissingThreshold = value;
                NotifyPropertyChanged(() => IntensityGapMissingThreshold);
            }
        }

        /// <summary>
        /// Off by default. The help text says supplied transitions are then used if present.
        /// </summary>
        [Category("Fragment Generation")]
        [DisplayName("Force Generate All Fragments")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool GenerateAllFragments
        {
            get
            {
                return _generateAllFragments;
            }
            set
            {
                _generateAllFragments = value;
                NotifyPropertyChanged(() => GenerateAllFragments);
            }
        }

        /// <summary>
        /// Hidden and without AdvancedProcessingParameter, so it cannot be changed through the grid
        /// and has no help text entry.
        /// </summary>
        [Browsable(false)]
        [Category("Fragment Selection")]
        [DisplayName("Unique Fragments Only")]
        [PersistentParameter]
        public bool UniqueFragmentsOnly
        {
            get
            {
                return _uniqueFragmentsOnly;
            }
            set
            {
                _uniqueFragmentsOnly = value;
                NotifyPropertyChanged(() => UniqueFragmentsOnly);
            }
        }

        /// <summary>
        /// The DisplayName is "Valid Shared Fragments Only" while the property is
        /// SharedFragmentsOnly. Search by either name when tracing it.
        /// </summary>
        [Category("Fragment Selection")]
        [DisplayName("Valid Shared Fragments Only")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool SharedFragmentsOnly
        {
            get
            {
                return _sharedFragmentsOnly;
            }
            set
            {
                _sharedFragmentsOnly = value;
                NotifyPropertyChanged(() => SharedFragmentsOnly);
            }
        }

        /// <summary>
        /// Counterpart to SharedFragmentsOnly: this one concerns fragments identified in all
        /// replicates rather than ones that are valid in all of them.
        /// </summary>
        [Category("Fragment Selection")]
        [DisplayName("Identified Shared Fragments Only")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool IdentifiedSharedFragmentsOnly
        {
            get
            {
                return _identifiedSharedFragmentsOnly;
            }
            set
            {
                _identifiedSharedFragmentsOnly = value;
                NotifyPropertyChanged(() => IdentifiedSharedFragmentsOnly);
            }
        }

        /// <summary>
        /// Stored as a percent, 65.0 by default. Code that needs a fraction reads
        /// ValidateMonoisotopicIntensityCutoffRatio instead.
        /// </summary>
        [Category("Validate Monoisotopic Peak")]
        [DisplayName("Validate Monoisotopic Tolerance (%)")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double ValidateMonoisotopicPercentIntensityCutoff
        {
            get
            {
                return _validateMonoisotopicPercentIntensityCutoff;
            }
            set
            {
                _validateMonoisotopicPercentIntensityCutoff = value;
                NotifyPropertyChanged(() => ValidateMonoisotopicPercentIntensityCutoff);
            }
        }

        /// <summary>
        /// Read-only and derived with no backing field, so it always reflects the current percent
        /// value. It has no PersistentParameter attribute and raises no notification of its own.
        /// </summary>
        [Browsable(false)]
        public double ValidateMonoisotopicIntensityCutoffRatio
        {
            get
            {
                // The percent operand is a double, so the division is floating point. For example,
                // 65.0 / 100 gives 0.65, not integer 0.
                return ValidateMonoisotopicPercentIntensityCutoff / 100;
            }
        }

        /// <summary>
        /// Has no Browsable or AdvancedProcessingParameter attribute, so the grid shows it by
        /// default as a non-advanced setting. A value of 0.0 filters nothing.
        /// </summary>
        [Category("Fragment Quality Filter")]
        [DisplayName("Minimum Absolute Intensity")]
        [PersistentParameter]
        public double AbsoluteFragmentIntensityCutoff
        {
            get
            {
                return _absoluteFragmentIntensityCutoff;
            }
            set
            {
                _absoluteFragmentIntensityCutoff = value;
                NotifyPropertyChanged(() => AbsoluteFragmentIntensityCutoff);
            }
        }

        /// <summary>
        /// Upper %D cutoff, 100.0 by default. Values above it are rejected according to the help
        /// text.
        /// </summary>
        [Category("Fragment Quality Filter")]
        [DisplayName("Maximum % Deuteration Cutoff")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double DeuterationPercentCorrectedCutoff
        {
            get
            {
                return _deuterationPercentCorrectedCutoff;
            }
            set
            {
                _deuterationPercentCorrectedCutoff = value;
                NotifyPropertyChanged(() => DeuterationPercentCorrectedCutoff);
            }
        }

        /// <summary>
        /// The property keeps the spelling PerformXICAlignmnents while its field is
        /// _performXICAlignments. The notify lambda refers to the property as spelled.
        /// </summary>
        [Category("RT Correction")]
        [DisplayName("Perform XIC Alignments")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool PerformXICAlignmnents
        {
            get
            {
                return _performXICAlignments;
            }
            set
            {
                _performXICAlignments = value;
                NotifyPropertyChanged(() => PerformXICAlignmnents);
            }
        }

        /// <summary>
        /// On by default. Per the help text it needs more than half of the replicates to be good
        /// before it rescues the others.
        /// </summary>
        [Category("RT Correction")]
        [DisplayName("Adjust RT on Replicate Sets")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool AdjustRTOnReplicateSets
        {
            get
            {
                return _adjustRTOnReplicateSets;
            }
            set
            {
                _adjustRTOnReplicateSets = value;
                NotifyPropertyChanged(() => AdjustRTOnReplicateSets);
            }
        }

        /// <summary>
        /// Allowed %D gap between rescued MS2 and observed MS1 deuteration before a peptide is
        /// flagged, 3.0 by default.
        /// </summary>
        [Category("Flagging")]
        [DisplayName("Maximum %D Difference from MS1")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public double MaxDifferenceFromMS1Deuteration
        {
            get
            {
                return _maxDifferenceFromMS1Deuteration;
            }
            set
            {
                _maxDifferenceFromMS1Deuteration = value;
                NotifyPropertyChanged(() => MaxDifferenceFromMS1Deuteration);
            }
        }

        /// <summary>
        /// Hidden from the grid, off by default, and absent from the help text. It sits in the
        /// Rescued Deuteration category despite its position in the file.
        /// </summary>
        [Category("Rescued Deuteration")]
        [DisplayName("Include precursor D for all")]
        [PersistentParameter]
        [Browsable(false)]
        public bool IncludePrecursorDeuterationByDefault
        {
            get
            {
                return _includePrecursorDeuterationByDefault;
            }
            set
            {
                _includePrecursorDeuterationByDefault = value;
                NotifyPropertyChanged(() => IncludePrecursorDeuterationByDefault);
            }
        }

        /// <summary>
        /// Off by default. Together with the next option, it adds neutral-loss fragment variants
        /// when enabled.
        /// </summary>
        [Category("Fragment Generation")]
        [DisplayName("Include -H2O Neutral Loss")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool IncludeH2ONeutralLoss
        {
            get
            {
                return _includeH2ONeutralLoss;
            }
            set
            {
                _includeH2ONeutralLoss = value;
                NotifyPropertyChanged(() => IncludeH2ONeutralLoss);
            }
        }

        /// <summary>
        /// Off by default, independent of the -H2O switch above.
        /// </summary>
        [Category("Fragment Generation")]
        [DisplayName("Include -NH3 Neutral Loss")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool IncludeNH3NeutralLoss
        {
            get
            {
                return _includeNH3NeutralLoss;
            }
            set
            {
                _includeNH3NeutralLoss = value;
                NotifyPropertyChanged(() => IncludeNH3NeutralLoss);
            }
        }

        /// <summary>
        /// On by default. Per the help text, it checks the intact parent in MS2 across charge
        /// states.
        /// </summary>
        [Category("Fragment Generation")]
        [DisplayName("Include Parent in MS2")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool IncludeParentMS2
        {
            get
            {
                return _includeParentMS2;
            }
            set
            {
                _includeParentMS2 = value;
                NotifyPropertyChanged(() => IncludeParentMS2);
            }
        }

        /// <summary>
        /// Hidden from the grid but on by default, so its true value applies unless code or loaded
        /// parameters change it.
        /// </summary>
        [Category("Flagging")]
        [DisplayName("Downgrade MS1 fit severity for good MS2")]
        [PersistentParameter]
        [Browsable(false)]
        public bool DowngradeMS1FitSeverityForRescued
        {
            get
            {
                return _downgradeMS1FitSeverityForRescued;
            }
            set
            {
                _downgradeMS1FitSeverityForRescued = value;
                NotifyPropertyChanged(() => DowngradeMS1FitSeverityForRescued);
            }
        }

        /// <summary>
        /// On by default. It gates MaxFragmentPermutationsSamples,
        /// DisablePeptidesWithLargeUncertainty and CertaintyErrorThreshold.
        /// </summary>
        [Category("Fragment Model Refinement")]
        [DisplayName("Optimize Fragment Selections (Permutations)")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool OptimizeFragmentsPermutations
        {
            get
            {
                return _optimizeFragmentsPermutations;
            }
            set
            {
                _optimizeFragmentsPermutations = value;
                NotifyPropertyChanged(() => OptimizeFragmentsPermutations);
            }
        }

        /// <summary>
        /// Sample cap for combinations. Per the help text, all combinations are checked when there
        /// are fewer than this and random sampling is used above it. 10000 by default.
        /// </summary>
        [Category("Fragment Model Refinement")]
        [DisplayName("Max. Samples (Permutations)")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public int MaxFragmentPermutationsSamples
        {
            get
            {
                return _maxFragmentsPermutationsSamples;
            }
            set
            {
                _maxFragmentsPermutationsSamples = value;
                NotifyPropertyChanged(() => MaxFragmentPermutationsSamples);
            }
        }

        /// <summary>
        /// Visible but not marked AdvancedProcessingParameter, matching its unprefixed help
        /// heading. Per the help text, turning it off only flags uncertain peptides.
        /// </summary>
        [Category("Fragment Model Refinement")]
        [DisplayName("Disable Peptides With Large Uncertainty")]
        [PersistentParameter]
        public bool DisablePeptidesWithLargeUncertainty
        {
            get
            {
                return _disablePeptidesWithLargeUncertainty;
            }
            set
            {
                _disablePeptidesWithLargeUncertainty = value;
                NotifyPropertyChanged(() => DisablePeptidesWithLargeUncertainty);
            }
        }

        /// <summary>
        /// Also visible and non-advanced. Threshold in %D, 3.0 by default, applied only when
        /// permutation optimisation is on.
        /// </summary>
        [Category("Fragment Model Refinement")]
        [DisplayName("Certainty Error Threshold (%)")]
        [PersistentParameter]
        public double CertaintyErrorThreshold
        {
            get
            {
                return _certaintyErrorThreshold;
            }
            set
            {
                _certaintyErrorThreshold = value;
                NotifyPropertyChanged(() => CertaintyErrorThreshold);
            }
        }

        /// <summary>
        /// Off by default. Per the help text, MS1-only deuteration is allowed when more than two
        /// fragments are identified.
        /// </summary>
        [Category("MS1")]
        [DisplayName("Accept MS1 with Identity Fragments")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool AcceptMS1WithIdentityFragments
        {
            get
            {
                return _acceptMS1WithIdentityFragments;
            }
            set
            {
                _acceptMS1WithIdentityFragments = value;
                NotifyPropertyChanged(() => AcceptMS1WithIdentityFragments);
            }
        }

        /// <summary>
        /// Off by default and the looser of the two MS1 fallbacks, since it requires no fragments
        /// at all.
        /// </summary>
        [Category("MS1")]
        [DisplayName("Accept MS1 with No Fragments")]
        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool AcceptMS1WithNoFragments
        {
            get
            {
                return _acceptMS1WithNoFragments;
            }
            set
            {
                _acceptMS1WithNoFragments = value;
                NotifyPropertyChanged(() => AcceptMS1WithNoFragments);
            }
        }

        /// <summary>
        /// Returns a new PersistedProcessingStep on every call, built from this instance with false
        /// as the second constructor argument.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            PersistedProcessingStep step = new PersistedProcessingStep(this, false);
            return step;
        }
    }
#pragma warning restore RCS1215 // Expression is always equal to true/false.
}
