// Stands in for the outside library Prism 5 Composition (Microsoft.Practices.Prism):
// only the members the tree calls.
namespace Microsoft.Practices.Prism
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Extensions to <see cref="ICollection{T}"/>.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds each of <paramref name="items"/> to <paramref name="collection"/>, in order.
        /// </summary>
        public static ICollection<T> AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            foreach (var item in items)
            {
                collection.Add(item);
            }

            return collection;
        }
    }
}
