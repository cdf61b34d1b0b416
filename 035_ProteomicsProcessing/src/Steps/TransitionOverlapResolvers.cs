/*
 * Supplies the option strings shown in property-grid dropdowns for precursor validation and for
 * overlapping transitions, and maps each overlap option to a function that filters competing
 * TransitionGroupMatch objects.
 */
namespace Proteomics.Processing.Steps
{
    using System.Collections.Generic;
    using System.Linq;
    using SelvaTor.Core.Processing;
    using Proteomics.Core;
    using Proteomics.Core.Domain;
    using Xceed.Wpf.Toolkit.PropertyGrid;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
    public class PrecursorValidationOptions : IItemsSource
    {
        public static string None = "Don't Check";
        public static string MIP = "Check MIP";
        public static string IntensePeaks = "Check all expected peaks";
        /// <summary>
        /// Lists the three validation choices in the order the dropdown shows them.
        /// </summary>
        public ItemCollection GetValues()
        {
            var list = new ItemCollection();
            list.Add(None);
            list.Add(MIP);
            list.Add(IntensePeaks);
            return list;
        }
    }
    public  class OverlapResolvers : IItemsSource
    {
        public static string AcceptBoth = "Accept both";
        public static string AcceptMostIntense = "Accept the more intense transition";
        public static string AcceptLeastIntense = "Accept the lesser intensity transition";
        public static string AcceptLight = "Choose the lower m/z transition";
        public static string AcceptHeavy = "Choose the higher m/z transition";
        public static string RejectBoth = "Reject both";

        /// <summary>
        /// Puts RejectBoth first, unlike the field order, so the dropdown lists it at the top.
        /// </summary>
        public  ItemCollection GetValues()
        {
            var list = new ItemCollection();
            list.Add(RejectBoth);
            list.Add(AcceptBoth);
            list.Add(AcceptLeastIntense);
            list.Add(AcceptMostIntense);
            list.Add(AcceptLight);
            list.Add(AcceptHeavy);
            return list;
        }

        /// <summary>
        /// Builds a new dictionary on each read, keyed by the same display strings, so a value
        /// picked in the grid selects its resolver directly. AcceptBoth returns its input unchanged
        /// and RejectBoth always returns an empty array. Every other option returns at most one
        /// match and none for empty input; ties keep input order because OrderBy is stable.
        /// </summary>
        public static Dictionary<string, System.Func<IEnumerable<TransitionGroupMatch>,IEnumerable<TransitionGroupMatch>> > Resolvers
        {
            get
            {
                return new Dictionary<string, System.Func<IEnumerable<TransitionGroupMatch>, IEnumerable<TransitionGroupMatch>>>
            {
                { RejectBoth , tgs=> new TransitionGroupMatch[0] },
                { AcceptBoth, tgs => tgs },
                { AcceptLeastIntense ,tgs => tgs.OrderBy(t => t.RelativeIntensity).Take(1) },
                { AcceptMostIntense, tgs => tgs.OrderByDescending(t => t.RelativeIntensity).Take(1) },
                { AcceptLight, tgs => tgs.OrderBy(t=>t.Fragment.MonoIsotopicMass).Take(1) },
                { AcceptHeavy, tgs => tgs.OrderByDescending(t=>t.Fragment.MonoIsotopicMass).Take(1) }
            };
        }
        }
    }
}
