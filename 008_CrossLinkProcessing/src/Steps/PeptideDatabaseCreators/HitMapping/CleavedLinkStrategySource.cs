/*
 * Publishes the cleaved-link matching strategies that can be chosen by name. Each entry in
 * Strategies is a factory that wraps the strategy passed to it in a new strategy object, and
 * GetValues hands the same names to the property grid as its list of choices.
 */
namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.HitMapping
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Processing.Steps;
    using Microsoft.Practices.ServiceLocation;
    using ObriRia.Core.Domain;
    using ObriRia.Core.Utility;
    using ObriRia.Processing;
    using ObriRia.Processing.Algorithms;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

    public class CleavedLinkStrategySource : IItemsSource
    {
        /// <summary>
        /// Dictionary of known matching strategies
        /// </summary>
        public static Dictionary<string, Func<ICleavedLinkMatchingStrategy, ICleavedLinkMatchingStrategy>> Strategies { get; } = new Dictionary<string, Func<ICleavedLinkMatchingStrategy, ICleavedLinkMatchingStrategy>>()
        {
            { "Naive", (hm) => new NaiveCleavedLinkMatchingStrategy(hm) },
            { "Threshold", (hm) => new ThresholdPeak(hm) },
            { "Strict", (hm) => new StrictPeakUnion(hm) },
            { "Threshold Collapse", (hm) => new ThresholdFragment(hm) },
            { "Strict Collapse", (hm) => new StrictFragmentUnion(hm) },
        };

        /// <summary>
        /// Fills the list with every key of Strategies, so adding or removing a dictionary entry
        /// changes the offered choices without further edits.
        /// </summary>
        public ItemCollection GetValues()
        {
            var collection = new ItemCollection();

            foreach (var kvp in Strategies)
            {
                collection.Add(kvp.Key);
            }

            return collection;
        }
    }
}
