/*
 * Protobuf-net contract with six numbered fields: request id, timestamp, service type and id, a
 * URI kept as a string, and a description.
 */
using System;
using ProtoBuf;

namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    [ProtoContract]
    [CompatibilityLevel(CompatibilityLevel.Level300)]
    public class DiscoveryResponse
    {
        [ProtoMember(1)]
        public Guid? RequestId { get; set; }
        [ProtoMember(2)]
        public DateTime? CurrentDateTime { get; set; }

        [ProtoMember(3)]
        public Guid? ServiceType { get; set; }
        [ProtoMember(4)]
        public Guid? ServiceId { get; set; }
        [ProtoMember(5)]
        public string ServiceUriString { get; set; }

        /// <summary>
        /// Not a ProtoMember, so it is not serialized. The getter builds a new Uri from
        /// ServiceUriString on each read and returns null for a null or empty string.
        /// </summary>
        public Uri ServiceUri
        {
            get
            {
                if (!string.IsNullOrEmpty(ServiceUriString))
                    return new Uri(ServiceUriString);
                return null;
            }

            set
            {
                // A null Uri stores a null string, which the getter turns back into null.
                ServiceUriString = value?.ToString();
            }
        }

        [ProtoMember(6)]
        public string Description { get; set; }
    }
}
