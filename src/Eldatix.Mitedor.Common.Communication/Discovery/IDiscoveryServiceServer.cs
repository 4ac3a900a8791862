namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Interface for locating compatible devices to connect to
    /// </summary>
    public interface IDiscoveryServiceServer
    {
        /// <summary>
        /// Gets the registered services.
        /// </summary>
        /// <value>
        /// The registered services.
        /// </value>
        IReadOnlyDictionary<Guid, ServiceInformation> RegisteredServices { get; }

        /// <summary>
        /// Adds a service to be discoverable
        /// </summary>
        /// <param name="serviceId">Service ID to register</param>
        /// <param name="serviceType">Service type to register</param>
        /// <param name="serviceUri">URI of the service to register</param>
        /// <param name="description">Description of the service</param>
        void RegisterService(Guid serviceId, Guid serviceType, Uri serviceUri, string? description = null);
    }
}
