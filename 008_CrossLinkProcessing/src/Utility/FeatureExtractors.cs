using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using Accord.Statistics.Analysis;
using Accord.Statistics;
using System.Threading.Tasks;
using static Accord.Math.Elementwise;
using SelvaTor.Core.Performance;
using CrossLink.Processing.Utility.FeatureExtraction;

namespace CrossLink.Processing.Utility
{
    /// <summary>
    /// Base for extractors that learn which raw columns to drop and how to scale the rest.
    /// Subclasses supply only RawFeatures.
    /// </summary>
    public abstract class FeatureExtractorBase<T> : IFeatureExtractor<T>
    {
        /// <summary>
        /// Columns whose variance is below this value are removed
        /// </summary>
        private const double VarThreshold = 0.01;

        /// <summary>
        /// The minimum value for each column
        /// </summary>
        protected double[] Minima;
        /// <summary>
        /// The maximum value for each column
        /// </summary>
        protected double[] Maxima;
        /// <summary>
        /// Indices of columns we should remove because they are insignificant
        /// </summary>
        protected HashSet<int> RemoveColumns = new HashSet<int>();

        public abstract double[] RawFeatures(T item);

        /// <summary>
        /// Whether the extractor has been trained
        /// </summary>
        public bool IsTrained { get; protected set; }


        /// <summary>
        /// Trains the extractor on a dataset
        /// </summary>
        /// <param name="items">The dataset to use for training</param>
        /// <returns>this</returns>
        public virtual IFeatureExtractor<T> Learn(List<T> items)
        {
            //Observe data        
            var data = items.Select(RawFeatures).ToArray();

            //Find insignificant columns
            RemoveColumns = (IdentifyRemovableColumns(data));

            //Remove them
            data = data.Select(r => r.Where((x, i) => !RemoveColumns.Contains(i)).ToArray()).ToArray();
            //find ranges for min-max scaling.
            (Minima, Maxima) = FindColumnScalingParameters(data);
            // Set only after the columns to drop and the scaling ranges exist, so Features never
            // scales with half-learned state.
            IsTrained = true;
            return this;
        }

        public virtual double[] Features(T item)
        {
            //if not trained
            if (!IsTrained)
            {
                return RawFeatures(item);
            }

            // Columns are dropped by their raw index before scaling, because Minima and Maxima
            // were learned on the reduced columns.
            return Scale(RawFeatures(item).Where((x, i) => !RemoveColumns.Contains(i)).ToArray());
        }

        public double[] Features(double[] raw)

        {
            //if not trained
            if (!IsTrained)
            {
                return raw;
            }
            // The raw array must have the same layout as RawFeatures output, since RemoveColumns
            // holds raw indices.
            return Scale(raw.Where((x, i) => !RemoveColumns.Contains(i)).ToArray());
        }

        public virtual double[][] Scale(double[][] features, ParallelOptions po)
        {
            //if not trained
            if (!IsTrained)
            {
                return features;
            }

            // Rows are scaled in place and independently, so they can run in parallel without
            // locking.
            Parallel.For(0, features.Length, po ?? GlobalPerformanceSettings.Default.PForOptions, 
                i =>
                {
                    Scale(features[i]);
                });

            return features;
        }
        public virtual double[][] Scale(double[][] features)
        {
            //if not trained
            if (!IsTrained)
            {
                return features;
            }

            for (int i = 0; i < features.Length; i++)
            {
                Scale(features[i]);
            }


            return features;
        }

        /// <summary>
        /// With the default inplace true, the caller's array is overwritten and returned.
        /// </summary>
        public virtual double[] Scale(double[] feat, bool inplace = true)
        {
            //if not trained
            if (!IsTrained)
            {
                return feat;
            }
            //assume column reduced
            //apply minimum shift
            var outFeat = inplace ? feat : new double[feat.Length];            
            // Expects an array already reduced to the kept columns; only its first
            // Minima.Length entries are written. With min -2 and max 6, the value 2 maps to
            // (2-(-2))/(6-(-2)) = 0.5.
            for (int i = 0; i < Minima.Length; i++)            
                outFeat[i] = (feat[i] - Minima[i]) / (Maxima[i] - Minima[i]);
                                        
            return outFeat;
        }
        /// <summary>
        /// Finds parameters to support min-max scaling
        /// </summary>
        /// <param name="features"></param>
        /// <returns></returns>
        public virtual (double[] minima, double[] maxima) FindColumnScalingParameters(double[][] features)
        {            
            // Needs at least one row; an empty dataset throws here.
            var minima = new double[features[0].Length];
            var maxima = new double[features[0].Length];

            //Find minimum and maximum values
            for (int i = 0; i < minima.Length; i++)
            {
                // Start values chosen so the first row always replaces them.
                minima[i] = double.MaxValue; 
                maxima[i] = double.MinValue;

            }

            for (int i = 0; i <features.Length; i++)
            {
                for (int j = 0; j < minima.Length; j++)
                {
                    minima[j] = Math.Min(minima[j], features[i][j]);
                    maxima[j] = Math.Max(maxima[j], features[i][j]);
                }
            }
            return (minima: minima, maxima: maxima);
        }
        /// <summary>
        /// Columns with variance near zero should be removed because matrix inversion is numerically singular
        /// </summary>
        /// <param name="features"></param>
        /// <returns></returns>
        public static HashSet<int> IdentifyRemovableColumns(double[][] features)
        {
            // The threshold is an absolute variance, so whether a column is dropped depends on its
            // units.
            var removeIndices = new HashSet<int>();
            //Find variance            
            var stds = features.Variance();
            //if less than threshold, clear that index
            for (int i = 0; i < stds.Length; i++)                        
                if (Math.Abs(stds[i]) < VarThreshold)
                    removeIndices.Add(i);
            
            return removeIndices;
        }



    }
    /// <summary>
    /// Adds principal component analysis after the base column removal and scaling.
    /// </summary>
    public abstract class PCAExtractor<T> : FeatureExtractorBase<T>
    {
        
        /// <summary>
        /// The internal principal component analyzer
        /// </summary>
        public PrincipalComponentAnalysis PCA { get; }
        public PCAExtractor(PrincipalComponentMethod method = PrincipalComponentMethod.Center, bool whiten = false)
        {
            PCA = new PrincipalComponentAnalysis(method, whiten);
        }



        /// <summary>
        /// When untrained, base.Features returns raw values and the analysis is skipped, because it
        /// has not been learned yet.
        /// </summary>
        public override double[] Features(T item)
        {
            var x = base.Features(item);
            if (!IsTrained)
            {
                return x;
            }
            return PCA.Transform(x);
        }

        public override IFeatureExtractor<T> Learn(List<T> items)
        {
            base.Learn(items);
            // Calls base.Features rather than the override, because the override would apply a
            // transform that has not been learned. This runs after base.Learn, so the analysis
            // sees reduced, scaled rows.
            var data = items.Select(base.Features).ToArray();
            PCA.Learn(data);
            return this;
        }

    }
    /// <summary>
    /// Extractor whose items are already numeric vectors.
    /// </summary>
    public class PCAExtractor : PCAExtractor<double[]>
    {
        public PCAExtractor(PrincipalComponentMethod method = PrincipalComponentMethod.Center,bool whiten = false) : base(method, whiten)
        {
        }

        public override double[] RawFeatures(double[] item)
        {
            return item;
        }

        public new double[] Features(double[] raw)
        {
            var x = base.Features(raw);
            return IsTrained ? PCA.Transform(x) : x;
        }
        /// <summary>
        /// Only the list holding the rows is new. Learning does not write to the caller's rows,
        /// because base.Features scales a new array.
        /// </summary>
        public PCAExtractor Learn(double[][] items)
        {
            base.Learn(items.Select(r => r).ToList());
            return this;
        }
    }
}
