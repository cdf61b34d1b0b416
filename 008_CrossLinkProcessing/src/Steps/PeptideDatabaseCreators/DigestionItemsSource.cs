/*
 * Fills a property-grid item list with the Name of every Digestion instance the current service
 * locator returns, one entry per instance, duplicates included.
 */
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    public class DigestionItemsSource : IItemsSource
    {
        public ItemCollection GetValues()
        {
            var collection = new ItemCollection();
            foreach (var item in ServiceLocator.Current.GetAllInstances<Digestion>())
            {
                collection.Add(item.Name);
            }
            return collection;
        }
    }
}
