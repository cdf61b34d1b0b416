// Stands in for the outside library CommonServiceLocator 1.x (Microsoft.Practices.ServiceLocation):
// only the members the tree calls.
namespace Microsoft.Practices.ServiceLocation
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Resolves services from whatever container is behind it.
    /// </summary>
    public interface IServiceLocator
    {
        object GetInstance(Type serviceType);

        IEnumerable<object> GetAllInstances(Type serviceType);

        TService GetInstance<TService>();

        IEnumerable<TService> GetAllInstances<TService>();
    }

    /// <summary>
    /// Returns the locator that <see cref="ServiceLocator.Current"/> hands out.
    /// </summary>
    public delegate IServiceLocator ServiceLocatorProvider();

    /// <summary>
    /// Holds the application-wide locator.
    /// </summary>
    public static class ServiceLocator
    {
        private static ServiceLocatorProvider currentProvider;

        public static IServiceLocator Current
        {
            get
            {
                if (currentProvider == null)
                {
                    throw new InvalidOperationException("ServiceLocationProvider must be set.");
                }

                return currentProvider();
            }
        }

        public static void SetLocatorProvider(ServiceLocatorProvider newProvider)
        {
            currentProvider = newProvider;
        }
    }

    /// <summary>
    /// Thrown when a service cannot be resolved.
    /// </summary>
    [Serializable]
    public class ActivationException : Exception
    {
        public ActivationException(string message)
            : base(message)
        {
        }

        public ActivationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
