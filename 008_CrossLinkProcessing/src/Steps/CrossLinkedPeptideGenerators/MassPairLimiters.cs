/*
 * Supplies a fixed choice list for a property-grid dropdown of mass-pair limiting modes; every
 * instance returns one shared static collection.
 */
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CrossLink.Processing.Steps.CrossLinkedPeptideGenerators
{
    public class MassPairLimiters : IItemsSource
    {
        public const string All = "Complete Database";
        public const string EValueThreshold = "E-Threshold";
        public const string SameElution = "E-Threshold (elution frame)";
        public const string SameRT = "E-Threshold (RT)";

        private static ItemCollection _limiters;

        public ItemCollection GetValues()
        {
            return _limiters;
        }

        static MassPairLimiters()
        {
            // Filled once by the static constructor; the list keeps this order, with the
            // complete-database option last.
            _limiters = new ItemCollection { SameElution, SameRT, EValueThreshold, All };
        }
    }
}
