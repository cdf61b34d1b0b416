namespace ObriRia.Processing.Steps
{
    using Microsoft.Practices.ServiceLocation;

    using ObriRia.Core.Domain;

    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

    /// <summary>
    /// Defines the <see cref="DigestionItemsSource" />.
    /// </summary>
    public class DigestionItemsSource : IItemsSource
    {
        /// <summary>
        /// The get values.
        /// </summary>
        /// <returns>
        /// The <see cref="ItemCollection"/>.
        /// </returns>
        public ItemCollection GetValues()
        {
            var collection = new ItemCollection();
            var digestions = ServiceLocator.Current.GetAllInstances<Digestion>();
            foreach (var digestion in digestions)
            {
                // Each registered digestion is listed under its Name, so the grid shows names
                // while the property receives the instance.
                collection.Add(digestion, digestion.Name);
            }

            return collection;
        }
    }
}
