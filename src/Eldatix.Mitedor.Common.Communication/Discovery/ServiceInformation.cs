namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    using System;

    /// <summary>
    /// Information for a discoverable service
    /// </summary>
    public class ServiceInformation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceInformation"/> class.
        /// </summary>
        /// <param name="serviceUri">Service URI</param>
        /// <param name="serviceType">Service device type</param>
        /// <param name="serviceId">Service ID</param>
        /// <param name="description">Service description</param>
        public ServiceInformation(Uri serviceUri, Guid? serviceType, Guid? serviceId, string? description = null)
        {
            this.ServiceUri = serviceUri;
            this.ServiceType = serviceType;
            this.ServiceId = serviceId;
            this.Description = description;
        }

        /// <summary>
        /// Gets or sets the URI of the service.
        /// </summary>
        /// <value>
        /// The service URI.
        /// </value>
        public Uri ServiceUri { get; set; }

        /// <summary>
        /// Gets or sets the type of the service.
        /// </summary>
        /// <value>
        /// The device type.
        /// </value>
        public Guid? ServiceType { get; set; }

        /// <summary>
        /// Gets or sets the ID of the service.
        /// </summary>
        /// <value>
        /// The service ID.
        /// </value>
        public Guid? ServiceId { get; set; }

        /// <summary>
        /// Gets or sets the description of the service.
        /// </summary>
        /// <value>
        /// The service description.
        /// </value>
        public string? Description { get; set; }
    }
}
