/*
 * Learn trains on items and returns an extractor; Features turns one item into a double array.
 */
namespace CrossLink.Processing.Utility.FeatureExtraction
{
    using System.Collections.Generic;

    public interface IFeatureExtractor<T> // supervised feature extractors
    {
        bool IsTrained { get; }
        IFeatureExtractor<T> Learn(List<T> items);
        double[] Features(T item);
    }
}
