/*
 * Defines the cross-link search settings step, a list source for the database-sharing choices, and
 * a Gaussian smoothing step. CrossLinkRoutineParameters keeps each setting in a private field and
 * raises a change notification from every setter. The aggregation and sharing levels are stored as
 * IntegrationTarget values but exposed as strings, translated through dictionaries owned by
 * IntegrationTargetItemSource. GaussianKernelSmoother builds a kernel from Sigma on first use,
 * caches it, and convolves incoming Y values with it. Both steps are MEF exports with non-shared
 * creation, and both persist themselves with enabled set to false.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Numerics;
using CrossLink.Processing.Routines.PostProcessing;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using CrossLink.Core.Utility;
using ObriRia.Processing.Steps;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// NonShared creation gives every import its own instance, so settings on one search step are
    /// not seen by another.
    /// </summary>
    [Export]
    [Export(typeof(IProcessingStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CrossLinkRoutineParameters : ProcessingStepBase
    {
        bool _extractXICs; // by default, do not extract XICS.
        bool _normalizeRTs = true;
        int _TimeoutLength = 60;

        /// <summary>
        /// These defaults match the values the parameterless constructor assigns again.
        /// </summary>
        private IntegrationTarget _aggregationTarget = IntegrationTarget.Dataset;
        private IntegrationTarget _propagate = IntegrationTarget.State_Run_Group;
        
        public CrossLinkRoutineParameters()
        {
            Name = "Cross-Link Peptide Search Settings";
            _propagate = IntegrationTarget.State_Run_Group;
            _aggregationTarget = IntegrationTarget.Dataset;
        }

        /// <summary>
        /// Builds the copy only through Set, so any setting Set does not assign keeps its field
        /// initialiser value.
        /// </summary>
        public CrossLinkRoutineParameters(CrossLinkRoutineParameters clonee)
        {
            Set(clonee);
        }

        /// <summary>
        /// Copies through the public setters, so each copied value raises its own change
        /// notification.
        /// </summary>
        public void Set(CrossLinkRoutineParameters hp)
        {
            NormalizeFinalRTs =  hp.NormalizeFinalRTs;
            TimeSplits =hp._TimeSplits;

            PropagateDB = hp.PropagateDB;
            AggregationTarget = hp.AggregationTarget;

            ExtractXICs = hp.ExtractXICs;
        }
        public override string TooltipMarkdown => @"
*General parameters for the cross-link search.*

---

### **[Advanced] Aggregation Level:** ###
The level at which to integrate the data. The option depends on the structure of your CRIMP project on how you group biological and/or technical replicates. In general, we recommend using 'Dataset' for most cases, where all results from across all runs are integrated. If you want to integrate entire biological replicates separately, then 'State Group' is the best option. If you wish to integrate sets of technical replicates separately, then 'Run Group' is the best option (note that if technical replicates are sub-grouped separately under states which represent biological replicates, then 'State+Run Group' should be used). Finally, it you want to integrate each run separately, then select the 'Run' option.
Options:
* __Dataset__: All data from all runs across all groups and states will be aggregated together (multiple run group, multiple state groups).
* __State Group__: Data from each state group will be aggregated separately (multiple run group, single state group).
* __State+Run Group__: Data from each state group and run group will be aggregated separately (single run group, single state group).
* __Run Group__: Data from each run group is aggregated across different state groups (single run group, multiple state groups).
* __Run__: Data from each run is aggregated individually.

### **[Advanced] Normalize Retention Times:** ###
Uses common identifications across runs to normalize RTs for all peptides across all runs following completion of search.

### **[Advanced] Extract XICs & Areas:** ###
Whether to measure XIC areas during processing. This will add additional processing time, depending on the number of peptides identified. Note: due to the naive xic extraction algorithm, further processing is required before attempting quantitation.

### **[Advanced] Result Save Timeout (minutes):** ###
The timeout for saving detailed results (includes all CSMs and their fragments). Note that aggregated results are auto-exported in the Results folder of the project at the end of the search regardless of the timeout. The detailed results (.xlresult) are used to manually inspect the data in the Validation UI tab. If you are running into space/memory issues, you can reduce this timeout to skip detailed result saving. The default is 60 minutes.

### **[Advanced] Slices per Run:** ###
The number of slices to divide each run into. This helps lower memory usage during processing and is recommended for really long gradients or really dense high-resolution MS2 data.

### **[Advanced] Database Sharing Level:** ###
Database sharing is meant to recover from stochastic differences between DDA runs by sharing precursors across grouped runs (e.g. fragmentation variance). Database sharing ensures the same database is searched in each group of runs, greatly reducing non-informative variance resulting from the reduction search missing real spectrum matches in some, but not all, runs. Reducing the database sharing target improves processing time and memory consumption at the cost of sensitivity and additional run-to-run variance of matches. For projects with many runs (or very long runs), intelligently grouping acquisitions (e.g. fractions, or binning-by order of acquisition) into states/run-groups at the project level, then selecting the appropriate target, will provide the maximum benefit/minimal cost. Selecting ""Run"" will perform an auto-propagation which can rescue matches from different charge states (whose fragmentation is poorer than the best example, for a given peptide(-pair) elution).
";

        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Export & Aggregation")]
        [ItemsSource(typeof(Routines.PostProcessing.IntegrationTargetItemSource))]
        [DisplayName("Aggregation Level")]
        [Browsable(false)]
        public string AggregationTarget { 
            // Both directions are dictionary lookups, so a string or target missing from the maps
            // throws KeyNotFoundException instead of falling back to a default.
            get { return IntegrationTargetItemSource.ConvertFrom[_aggregationTarget]; }
            set
            {
                _aggregationTarget = IntegrationTargetItemSource.Convert[value];
                NotifyPropertyChanged(() => AggregationTarget);
            }
        }

        /// <summary>
        /// Gives code the enum value directly, bypassing the string round trip used by the property
        /// grid.
        /// </summary>
        [Browsable(false)]
        public IntegrationTarget IntegrationTarget => _aggregationTarget;

        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Export & Aggregation")]
        [DisplayName("Normalize Retention Times")]
        [Browsable(false)]
        public bool NormalizeFinalRTs
        {
            get { return _normalizeRTs; }
            set { _normalizeRTs = value;  NotifyPropertyChanged(() => NormalizeFinalRTs); }
        }

        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Search & Validation")]
        [ItemsSource(typeof(PropagationTargetItemSource))]
        [DisplayName("Database Sharing Level")]
        [Browsable(false)]
        public string PropagateDB
        {
            // Uses the same shared maps as AggregationTarget through PropagationTargetItemSource,
            // so both settings accept the same set of names.
            get { return PropagationTargetItemSource.ConvertFrom[_propagate]; }
            set
            {
                _propagate = PropagationTargetItemSource.Convert[value];
                NotifyPropertyChanged(() => PropagateDB);
            }
        }

        /// <summary>
        /// The typed view of the sharing level, with the same value PropagateDB shows as a string.
        /// </summary>
        [Browsable(false)]
        public IntegrationTarget PropagationLevel => _propagate;

        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Performance & Scaling")]
        [Browsable(false)]
        [DisplayName("Result Save Timeout (minutes)")]
        public int ResultSaveTimeOut
        {
            get { return _TimeoutLength; }
            set
            {
                _TimeoutLength = value;
                NotifyPropertyChanged(() => ResultSaveTimeOut);
            }
        }

        /// <summary>
        /// One slice per run by default.
        /// </summary>
        int _TimeSplits = 1;

        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Performance & Scaling")]
        [Browsable(false)]
        [DisplayName("Slices per Run")]
        public int TimeSplits
        {
            get { return _TimeSplits; }
            set
            {
                _TimeSplits = value;
                NotifyPropertyChanged(() => TimeSplits);
            }
        }

        [PersistentParameter]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Performance & Scaling")]
        [DisplayName("Extract XICs & Areas")]
        public bool ExtractXICs
        {
            get { return _extractXICs; }
            set
            {
                _extractXICs = value;
                NotifyPropertyChanged(() => ExtractXICs);
            }
        }

        /// <summary>
        /// The persisted form of this step is always written with enabled set to false.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, enabled: false);
        }
    }

    /// <summary>
    /// Supplies the Database Sharing Level choices while reusing the integration-target maps, so
    /// the names listed here must have matching entries there to be selectable.
    /// </summary>
    public class PropagationTargetItemSource : IItemsSource
    {
        public static Dictionary<string, IntegrationTarget> Convert => Routines.PostProcessing.IntegrationTargetItemSource.Convert;
        public static Dictionary<IntegrationTarget, string> ConvertFrom => Routines.PostProcessing.IntegrationTargetItemSource.ConvertFrom;

        /// <summary>
        /// Lists "None" ahead of the five aggregation levels, in order from finest to coarsest.
        /// </summary>
        public ItemCollection GetValues()
        {
            var IC = new ItemCollection();

            IC.Add("None");

            IC.Add("Run");
            IC.Add("Run Group");
            IC.Add("State Group");
            IC.Add("State+Run Group");
            IC.Add("Dataset");

            return IC;
        }
    }

    //Gaussian Blur-like smoother
    [Export]
    [Export(typeof(ISmoothing))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GaussianKernelSmoother : ProcessingStepBase, ISmoothing
    {
        public GaussianKernelSmoother()
        {
            Name = "Gaussian Blur";
        }

        [Browsable(false)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Starts at 0 until assigned; the Kernel getter covers that case.
        /// </summary>
        private double _sigma;

        [Category("Kernel")]
        [DisplayName("Sigma")]
        [PersistentParameter]
        public double Sigma
        {
            get { return _sigma; }
            set
            {
                _sigma = value;
                NotifyPropertyChanged(() => Sigma);
            }
        }

        private double[] _kernel;

        [Browsable(false)]
        public double[] Kernel
        {
            // Built lazily on first read and kept in _kernel, so later reads return the same
            // array.
            get
            {
                if (_kernel != null)
                    return _kernel;

                // The truncated half-width is forced odd and at least 3, e.g. Sigma 2.5 gives 5
                // and a kernel of 11 points, and Sigma 3 gives 6, raised to 7, for 15 points.
                int mu = (int)(Sigma * 2);

                // A Sigma of 0 truncates to 0 and is raised to 3. The kernel is then a single peak
                // at the centre.
                if (mu < 3)
                    mu = 3;
                else if (mu % 2 == 0)
                    mu++; //Need to work out this to maintain symetry

                _kernel = ComputeKernel(mu);
                return _kernel;
            }
        }

        /// <summary>
        /// Produces 2*mu+1 weights centred on index mu with peak value 1.0; the weights are not
        /// normalised to sum to one.
        /// </summary>
        protected double[] ComputeKernel(int mu)
        {
            double[] gaus = new double[2 * mu + 1];
            int i = 0;

            // This branch runs only when Vector is hardware accelerated and one vector is at least
            // as wide as the whole kernel.
            if (Vector.IsHardwareAccelerated && Vector<double>.Count >= gaus.Length)
            {
                var muVector = new Vector<double>(mu);
                var sigmaVector = new Vector<double>(1.0 / Sigma);
                var halfVector = new Vector<double>(0.5);

                //solve common terms of gaussian before calculating exp
                for (; i < gaus.Length - Vector<double>.Count; i += Vector<double>.Count)
                {
                    var fancyDivide = (new Vector<double>(gaus, i) - muVector) * sigmaVector;
                    (-fancyDivide * fancyDivide * halfVector).CopyTo(gaus);
                }

                // apply exp() 
                // NOTE: If there's ever a hardware instrinsic for fast approx exp, it would be faster to do that w/o .NET HAL &  return
                for (int j = 0; j <= i; j++)
                {
                    gaus[j] = (double)Math.Exp((double)gaus[j]);
                }
            }

            // compute any remaining
            while (i < gaus.Length)
            {
                // Each weight is exp(-((i-mu)/Sigma)^2/2), e.g. mu 3 and Sigma 1 give about 0.011,
                // 0.135, 0.607, 1, 0.607, 0.135, 0.011.
                gaus[i] = i == mu ? 1.0 : Math.Exp(-(Math.Pow((i - mu) / Sigma, 2.0) * 0.5));
                i++;
            }

            return gaus;
        }

        //Perform a slight gaussion smooth using the kernel
        public IXYData Execute(IXYData xyData)
        {
            // The true argument trims the convolution to the input length, so the result can be
            // paired with the unchanged XValues. Because the weights are unnormalised, Y values
            // are scaled by the kernel sum, about 2.5 for Sigma 1.
            var SmoothedY = Accord.Math.Matrix.Convolve(xyData.YValues.ToArray(), Kernel, true);

            return new XYData(xyData.XValues, SmoothedY);
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, enabled: false);
        }
    }
}
