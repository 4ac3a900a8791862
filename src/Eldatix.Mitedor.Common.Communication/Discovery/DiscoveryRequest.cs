/*
 * Protobuf-net contract with three numbered fields: a list of type Guids, an optional timestamp
 * and an optional request Guid; any of them may be null.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.Common.Communication.Discovery
{
    [ProtoContract]
    [CompatibilityLevel(CompatibilityLevel.Level300)]
    public class DiscoveryRequest
    {
        /// <summary>
        /// Field numbers define the wire format, so changing them breaks peers built against this
        /// contract.
        /// </summary>
        [ProtoMember(1, IsPacked = true)]
        public List<Guid> DiscoveryDeviceTypes { get; set; }
        [ProtoMember(2)]
        public DateTime? CurrentDateTime { get; set; }
        [ProtoMember(3)]
        public Guid? RequestId { get; set; }
    }
}
