namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface for locating compatible devices to connect to
    /// </summary>
    public interface IDiscoveryServiceClient
    {
        /// <summary>
        /// Discover compatible services in local network of the connected device
        /// </summary>
        /// <param name="timeout">Time to wait for service responses</param>
        /// <param name="serviceTypes">Types of services to discover</param>
        /// <returns><see cref="Task"/> with enumerable information of the discovered services.</returns>
        Task<IEnumerable<ServiceInformation>> DiscoverServicesAsync(
            TimeSpan timeout,
            params Guid[] serviceTypes);
    }
}
