// Stands in for the outside library Prism 5 Composition (Microsoft.Practices.Prism.Regions):
// only the members the tree calls.
namespace Microsoft.Practices.Prism.Regions
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Makes a region of a control and keeps the control in step with the region's views.
    /// </summary>
    public interface IRegionAdapter
    {
        IRegion Initialize(object regionTarget, string regionName);
    }

    /// <summary>
    /// Handed to region adapters when they are made; it holds no behaviours here, as none of the
    /// adapters asks for one.
    /// </summary>
    public interface IRegionBehaviorFactory
    {
    }

    /// <summary>
    /// The region behaviour factory the bootstrapper exports.
    /// </summary>
    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
    }

    /// <summary>
    /// Base of the adapters for controls of type <typeparamref name="T"/>.
    /// </summary>
    public abstract class RegionAdapterBase<T> : IRegionAdapter where T : class
    {
        protected RegionAdapterBase(IRegionBehaviorFactory regionBehaviorFactory)
        {
            this.RegionBehaviorFactory = regionBehaviorFactory;
        }

        public IRegionBehaviorFactory RegionBehaviorFactory { get; }

        /// <summary>
        /// Makes the region (<see cref="CreateRegion"/>), names it and adapts
        /// <paramref name="regionTarget"/> to it (<see cref="Adapt"/>).
        /// </summary>
        public IRegion Initialize(T regionTarget, string regionName)
        {
            if (regionTarget == null)
            {
                throw new ArgumentNullException(nameof(regionTarget));
            }

            if (regionName == null)
            {
                throw new ArgumentNullException(nameof(regionName));
            }

            var region = this.CreateRegion();
            region.Name = regionName;
            this.Adapt(region, regionTarget);
            return region;
        }

        IRegion IRegionAdapter.Initialize(object regionTarget, string regionName)
        {
            var target = regionTarget as T;
            if (target == null && regionTarget != null)
            {
                throw new InvalidOperationException($"The adapter for {typeof(T).Name} cannot adapt a {regionTarget.GetType().Name}.");
            }

            return this.Initialize(target, regionName);
        }

        protected abstract void Adapt(IRegion region, T regionTarget);

        protected abstract IRegion CreateRegion();
    }

    /// <summary>
    /// Which adapter makes the regions of which control type.
    /// </summary>
    public class RegionAdapterMappings
    {
        private readonly Dictionary<Type, IRegionAdapter> mappings = new Dictionary<Type, IRegionAdapter>();

        public void RegisterMapping(Type controlType, IRegionAdapter adapter)
        {
            if (controlType == null)
            {
                throw new ArgumentNullException(nameof(controlType));
            }

            if (adapter == null)
            {
                throw new ArgumentNullException(nameof(adapter));
            }

            if (this.mappings.ContainsKey(controlType))
            {
                throw new InvalidOperationException($"An adapter is already registered for {controlType.Name}.");
            }

            this.mappings.Add(controlType, adapter);
        }

        /// <summary>
        /// The adapter for <paramref name="controlType"/>, or for its nearest base type that has
        /// one.
        /// </summary>
        /// <exception cref="KeyNotFoundException">Neither the type nor a base type has one.</exception>
        public IRegionAdapter GetMapping(Type controlType)
        {
            for (var type = controlType; type != null; type = type.BaseType)
            {
                IRegionAdapter adapter;
                if (this.mappings.TryGetValue(type, out adapter))
                {
                    return adapter;
                }
            }

            throw new KeyNotFoundException($"No region adapter is registered for {controlType.Name}.");
        }
    }
}
