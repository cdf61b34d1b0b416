/*
 * Gives a property grid its list of open-modification storage choices, and maps each shown name to
 * one shared factory instance. The strings in Types must match the keys in Factories.
 */
using System.Collections.Generic;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CrossLink.Processing.Steps
{
    public class OpenModReductionStorageFactoryTypes : IItemsSource
    {
        public ItemCollection GetValues()
        {
            var x = new ItemCollection();
            // Copies the names in list order, so the grid shows them as Types lists them.
            foreach (var t in Types)
                x.Add(t);
            return x;
        }

        public static List<string> Types = new List<string> {"Default", "MMF Cache" };
        public static Dictionary<string, IOpenModSearchStorageFactory> Factories = new Dictionary<string, IOpenModSearchStorageFactory>
        {
            // Default
            {"Default", new DefaultOpenModStorageFactory()},


            // MMF
            {"MMF Cache", new MMFOpenModStorageFactory() }
        };
    }
}
