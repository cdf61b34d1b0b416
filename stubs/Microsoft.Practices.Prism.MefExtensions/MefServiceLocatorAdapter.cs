// Stands in for the outside library Prism 5 MefExtensions (Microsoft.Practices.Prism.MefExtensions):
// only the members the tree calls.
namespace Microsoft.Practices.Prism.MefExtensions
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using Microsoft.Practices.ServiceLocation;

    /// <summary>
    /// A service locator that resolves from a MEF container, by each type's default contract.
    /// </summary>
    public class MefServiceLocatorAdapter : IServiceLocator
    {
        private readonly CompositionContainer compositionContainer;

        public MefServiceLocatorAdapter(CompositionContainer compositionContainer)
        {
            this.compositionContainer = compositionContainer ?? throw new ArgumentNullException(nameof(compositionContainer));
        }

        /// <exception cref="ActivationException">The container holds no export of the type, or more than one.</exception>
        public object GetInstance(Type serviceType)
        {
            List<Lazy<object, object>> exports;
            try
            {
                exports = this.compositionContainer.GetExports(serviceType, null, null).ToList();
            }
            catch (Exception ex)
            {
                throw new ActivationException($"Resolving {serviceType} failed.", ex);
            }

            if (exports.Count != 1)
            {
                throw new ActivationException($"The container holds {exports.Count} exports of {serviceType}, not one.");
            }

            try
            {
                return exports[0].Value;
            }
            catch (Exception ex)
            {
                throw new ActivationException($"Creating {serviceType} failed.", ex);
            }
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            try
            {
                return this.compositionContainer.GetExports(serviceType, null, null).Select(e => e.Value).ToList();
            }
            catch (Exception ex)
            {
                throw new ActivationException($"Resolving all {serviceType} failed.", ex);
            }
        }

        public TService GetInstance<TService>()
        {
            return (TService)this.GetInstance(typeof(TService));
        }

        public IEnumerable<TService> GetAllInstances<TService>()
        {
            return this.GetAllInstances(typeof(TService)).Cast<TService>().ToList();
        }
    }
}
