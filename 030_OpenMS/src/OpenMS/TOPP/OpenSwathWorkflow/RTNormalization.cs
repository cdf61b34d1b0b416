/*
 * Holds the settings for retention-time normalization as one bindable object. Each backing field
 * supplies a default. Each property carries attributes pairing a parameter key with a type tag, a
 * persistence name, and a property-grid category, label and help text. Every setter stores the
 * value and then calls NotifyPropertyChanged with a lambda naming that property. The Lowess and
 * BSpline members hold nested parameter objects under node keys that match two of the alignment
 * method names. MEF exports the class with NonShared creation, so each import gets a separate
 * instance starting from these defaults.
 */
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using OpenMS.Parameters;
using OpenMS.Parameters.SelvaTor.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
    /// <summary>
    /// 
    ///Normalize RT space based on iRT peptides or normalization peptides. This expects the input to be in pepXML or TraML format
    ///and can thus be used as a post-processing step after the OSWProcessor. This should be used if the retention time varies
    ///a lot from injection to injection and LC to LC (which is the common case) and there is a sufficiently large number of endogenous normalization peptides.
    ///The warning about the algorithm not finding a linear regression are only for debugging purposes and can be safely ignored.
    /// </summary>
    [OpenMSNodeParameterMSS("RTNormalization")]
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class RTNormalization : ViewModelBase, IOpenMSParameters
    {
        /// <summary>
        /// Defaults to "linear". The attributes below this field apply to the AlignmentMethod
        /// property, because in C# attributes attach to the declaration that follows them.
        /// </summary>
        private string _AlignmentMethod = "linear";
        [OpenMSItemParameterMSS("alignmentMethod", "string")]
        [PersistentParameter("AlignmentMethod")]

        [Category("RT Normalization"), DisplayName("Alignment Method"),
         Description(@"How to perform the alignment to the normalized RT space using anchor points. &#39;linear&#39;: perform linear regression (for few anchor points). &#39;interpolated&#39;: Interpolate between anchor points (for few, noise-free anchor points). &#39;lowess&#39; Use local regression (for many, noisy anchor points). &#39;b_spline&#39; use b splines for smoothing.")]
        public string AlignmentMethod
            {
            // Returns the stored string unchanged. Nothing here limits it to the four method names
            // listed in the description.
            get { return _AlignmentMethod; }

            set
            {
                _AlignmentMethod = value;
                // The lambda names the property in code rather than in a string, so renaming the
                // property keeps the notification in step. It fires on every assignment, including
                // one that repeats the current value, because the setter never compares old and
                // new values.
                NotifyPropertyChanged(() => AlignmentMethod);
            }
        }

        /// <summary>
        /// Defaults to "iter_residual", which the description calls the cheaper choice when many
        /// peptides are present. Any string is accepted and stored as given.
        /// </summary>
        private string _OutlierMethod = "iter_residual";
        [OpenMSItemParameterMSS("outlierMethod", "string")]
        [PersistentParameter("OutlierMethod")]

        [Category("RT Normalization"), DisplayName("Outlier Method"),
         Description(@"Which outlier detection method to use (valid: &#39;iter_residual&#39;, &#39;iter_jackknife&#39;, &#39;ransac&#39;, &#39;none&#39;). Iterative methods remove one outlier at a time. Jackknife approach optimizes for maximum r-squared improvement while &#39;iter_residual&#39; removes the datapoint with the largest residual error (removal by residual is computationally cheaper, use this with lots of peptides).")]
        public string OutlierMethod
        {
            get { return _OutlierMethod; }

            set
            {
                _OutlierMethod = value;
                NotifyPropertyChanged(() => OutlierMethod);
            }
        }

        /// <summary>
        /// Off by default. It only matters when OutlierMethod names one of the iterative methods,
        /// according to the description.
        /// </summary>
        private bool _UseIterativeChauvenet = false;
        [OpenMSItemParameterMSS("useIterativeChauvenet", "bool")]
        [PersistentParameter("UseIterativeChauvenet")]

        [Category("RT Normalization"), DisplayName("Use Iterative Chauvenet"),
         Description("Whether to use Chauvenet&#39;s criterion when using iterative methods. This should be used if the algorithm removes too many datapoints but it may lead to true outliers being retained.")]
        public bool UseIterativeChauvenet
        {
            get { return _UseIterativeChauvenet; }

            set
            {
                _UseIterativeChauvenet = value;
                NotifyPropertyChanged(() => UseIterativeChauvenet);
            }
        }

        /// <summary>
        /// The RANSAC fields below only matter when OutlierMethod is "ransac". This one caps the
        /// number of iterations at 1000 by default.
        /// </summary>
        private int _RANSACMaxIterations = 1000;
        [OpenMSItemParameterMSS("RANSACMaxIterations", "int")]
        [PersistentParameter("RANSACMaxIterations")]

        [Category("RT Normalization"), DisplayName("RANSAC Max Iterations"),
         Description("Maximum iterations for the RANSAC outlier detection algorithm.")]
        public int RANSACMaxIterations
        {
            get { return _RANSACMaxIterations; }

            set
            {
                _RANSACMaxIterations = value;
                NotifyPropertyChanged(() => RANSACMaxIterations);
            }
        }

        /// <summary>
        /// An integer percentage of the whole gradient, not an absolute time. For a 120-minute
        /// gradient, the default 3 gives 0.03 × 120 = 3.6 minutes, which the description rounds to
        /// about ±4 minutes. Because the type is int, fractional percentages such as 2.5 cannot be
        /// set.
        /// </summary>
        private int _RANSACMaxPercentRTThreshold = 3;
        [OpenMSItemParameterMSS("RANSACMaxPercentRTThreshold", "int")]
        [PersistentParameter("RANSACMaxPercentRTThreshold")]

        [Category("RT Normalization"), DisplayName("RANSAC Max PercentRT Threshold"),
         Description("Maximum threshold in RT dimension for the RANSAC outlier detection algorithm (in percent of the total gradient). Default is set to 3% which is around +/- 4 minutes on a 120 gradient.")]
        public int RANSACMaxPercentRTThreshold
        {
            get { return _RANSACMaxPercentRTThreshold; }

            set
            {
                _RANSACMaxPercentRTThreshold = value;
                NotifyPropertyChanged(() => RANSACMaxPercentRTThreshold);
            }
        }

        /// <summary>
        /// Defaults to 10 points drawn per RANSAC iteration. The type does not stop this from
        /// exceeding the number of peptides actually available.
        /// </summary>
        private int _RANSACSamplingSize = 10;
        [OpenMSItemParameterMSS("RANSACSamplingSize", "int")]
        [PersistentParameter("RANSACSamplingSize")]

        [Category("RT Normalization"), DisplayName("RANSAC Sampling Size"),
         Description("Sampling size of data points per iteration for the RANSAC outlier detection algorithm.")]
        public int RANSACSamplingSize
        {
            get { return _RANSACSamplingSize; }

            set
            {
                _RANSACSamplingSize = value;
                NotifyPropertyChanged(() => RANSACSamplingSize);
            }
        }

        /// <summary>
        /// Off by default. When true, peptides are pre-selected by peak shape before the outlier
        /// step, as the description states.
        /// </summary>
        private bool _EstimateBestPeptides = false;
        [OpenMSItemParameterMSS("estimateBestPeptides", "bool")]
        [PersistentParameter("EstimateBestPeptides")]

        [Category("RT Normalization"), DisplayName("Estimate Best Peptides"),
         Description("Whether the algorithms should try to choose the best peptides based on their peak shape for normalization. Use this option you do not expect all your peptides to be detected in a sample and too many &#39;bad&#39; peptides enter the outlier removal step (e.g. due to them being endogenous peptides or using a less curated list of peptides).")]
        public bool EstimateBestPeptides
        {
            get { return _EstimateBestPeptides; }

            set
            {
                _EstimateBestPeptides = value;
                NotifyPropertyChanged(() => EstimateBestPeptides);
            }
        }

        /// <summary>
        /// Defaults to 0.5 on a scale the description puts at roughly -2 to 2. It sits on a
        /// different scale from OverallQualityCutoff, so the two values are not comparable.
        /// </summary>
        private double _InitialQualityCutoff = 0.5;
        [OpenMSItemParameterMSS("InitialQualityCutoff", "double")]
        [PersistentParameter("InitialQualityCutoff")]

        [Category("RT Normalization"), DisplayName("Initial Quality Cutoff"),
         Description("The initial overall quality cutoff for a peak to be scored (range ca. -2 to 2)")]
        public double InitialQualityCutoff
        {
            get { return _InitialQualityCutoff; }

            set
            {
                _InitialQualityCutoff = value;
                NotifyPropertyChanged(() => InitialQualityCutoff);
            }
        }

        /// <summary>
        /// Defaults to 5.5 on a scale of roughly 0 to 10. Peaks below this value stay out of the
        /// retention time estimate.
        /// </summary>
        private double _OverallQualityCutoff = 5.5;
        [OpenMSItemParameterMSS("OverallQualityCutoff", "double")]
        [PersistentParameter("OverallQualityCutoff")]

        [Category("RT Normalization"), DisplayName("Overall Quality Cutoff"),
         Description("The overall quality cutoff for a peak to go into the retention time estimation (range ca. 0 to 10)")]
        public double OverallQualityCutoff
        {
            get { return _OverallQualityCutoff; }

            set
            {
                _OverallQualityCutoff = value;
                NotifyPropertyChanged(() => OverallQualityCutoff);
            }
        }

        /// <summary>
        /// Works together with MinPeptidesPerBin and MinBinsFilled to test RT coverage. The
        /// gradient is divided into this many bins, 10 by default.
        /// </summary>
        private int _NrRTBins = 10;
        [OpenMSItemParameterMSS("NrRTBins", "int")]
        [PersistentParameter("NrRTBins")]

        [Category("RT Normalization"), DisplayName("NrRT Bins"),
         Description("Number of RT bins to use to compute coverage. This option should be used to ensure that there is a complete coverage of the RT space (this should detect cases where only a part of the RT gradient is actually covered by normalization peptides)")]
        public int NrRTBins
        {
            get { return _NrRTBins; }

            set
            {
                _NrRTBins = value;
                NotifyPropertyChanged(() => NrRTBins);
            }
        }

        /// <summary>
        /// A bin counts as covered when it holds at least this many peptides. With the default of
        /// 1, a single peptide is enough.
        /// </summary>
        private int _MinPeptidesPerBin = 1;
        [OpenMSItemParameterMSS("MinPeptidesPerBin", "int")]
        [PersistentParameter("MinPeptidesPerBin")]

        [Category("RT Normalization"), DisplayName("Min Peptides Per Bin"),
         Description("Minimal number of peptides that are required for a bin to counted as &#39;covered&#39;")]
        public int MinPeptidesPerBin
        {
            get { return _MinPeptidesPerBin; }

            set
            {
                _MinPeptidesPerBin = value;
                NotifyPropertyChanged(() => MinPeptidesPerBin);
            }
        }

        /// <summary>
        /// With the defaults, at least 8 of the 10 bins must each hold at least 1 peptide. A value
        /// above NrRTBins could never be met, because there would not be enough bins.
        /// </summary>
        private int _MinBinsFilled = 8;
        [OpenMSItemParameterMSS("MinBinsFilled", "int")]
        [PersistentParameter("MinBinsFilled")]

        [Category("RT Normalization"), DisplayName("Min Bins Filled"),
         Description("Minimal number of bins required to be covered")]
        public int MinBinsFilled
        {
            get { return _MinBinsFilled; }

            set
            {
                _MinBinsFilled = value;
                NotifyPropertyChanged(() => MinBinsFilled);
            }
        }

        /// <summary>
        /// Initialized with its own defaults, so the nested object exists before anything is
        /// assigned. It is keyed "lowess" to match the AlignmentMethod value of the same name.
        /// ExpandableObject lets the property grid open its members inline.
        /// </summary>
        private Lowess _Lowess = new Lowess();
        [OpenMSNodeParameterMSS("lowess")]
        [PersistentParameter("Lowess")]
        [DisplayName("Lowess"), Description(""),ExpandableObject]
        public Lowess Lowess
        {
            get { return _Lowess; }

            set
            {
                _Lowess = value;
                NotifyPropertyChanged(() => this.Lowess);
            }
        }

        /// <summary>
        /// Nested parameters keyed "b_spline", which matches that AlignmentMethod value. Like
        /// Lowess, it is created eagerly and is expandable in the property grid.
        /// </summary>
        private BSpline _BSpline = new BSpline();
        [OpenMSNodeParameterMSS("b_spline")]
        [PersistentParameter("BSpline")]
        [DisplayName("B Spline"), Description(""),ExpandableObject]
        public BSpline BSpline
        {
            get { return _BSpline; }

            set
            {
                // Assigning a new object replaces the whole nested settings object, not just its
                // fields. The notification reports only this property, not the inner members that
                // changed with it.
                _BSpline = value;
                NotifyPropertyChanged(() => this.BSpline);
            }
        }
    }


}
