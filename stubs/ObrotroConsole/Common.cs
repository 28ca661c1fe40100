// Stand-in for the maker's shared console library Obrotro.Console.Common: the start-up
// registration of the common services in a Unity container, and the log that drops everything.
using System;
using Unity;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// A log that writes nothing; the callers hand it to <see cref="CommonInitialization"/> when
    /// they have no log of their own.
    /// </summary>
    public class NullLog
    {
    }

    /// <summary>
    /// Registers the common services (the log and the application's identity) in a container.
    /// It must run before <c>CommonControlsInitialization.Initialize</c>, which reads them.
    /// </summary>
    public static class CommonInitialization
    {
        /// <summary>Registration name of the application's name.</summary>
        internal const string ApplicationNameKey = "Obrotro.ApplicationName";

        /// <summary>Registration name of the application's version.</summary>
        internal const string VersionKey = "Obrotro.Version";

        /// <summary>Registration name of the product's name.</summary>
        internal const string ProductNameKey = "Obrotro.ProductName";

        /// <summary>
        /// Registers the log and the application's name, version and product name in the container.
        /// </summary>
        public static void Initialize(IUnityContainer container, string applicationName, string version, string productName, NullLog log)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            container.RegisterInstance(log ?? new NullLog());
            container.RegisterInstance(ApplicationNameKey, applicationName ?? string.Empty);
            container.RegisterInstance(VersionKey, version ?? string.Empty);
            container.RegisterInstance(ProductNameKey, productName ?? string.Empty);
        }

        /// <summary>
        /// Reads one of the strings registered by <see cref="Initialize"/>; throws when it has not run.
        /// </summary>
        internal static string Read(IUnityContainer container, string key)
        {
            if (!container.IsRegistered<string>(key))
            {
                throw new InvalidOperationException("CommonInitialization.Initialize must run before the control services are initialised.");
            }

            return container.Resolve<string>(key);
        }
    }
}
