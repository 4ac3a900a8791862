/*
 * Defines protobuf-net contracts in which a channel mapping, with an optional index and display
 * name, holds axis mappings that each pair a data source id with an axis function Guid.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    [ProtoContract, CompatibilityLevel(CompatibilityLevel.Level300)]
    public class AxisMapping
    {
        [ProtoMember(1)]
        public string? DataSourceId { get; set; }

        [ProtoMember(2)]
        public Guid? AxisFunctionId { get; set; }
    }

    [ProtoContract, CompatibilityLevel(CompatibilityLevel.Level300)]
    public class ChannelMapping
    {
        [ProtoMember(1)]
        public int? ChannelIndex { get; set; }

        [ProtoMember(2)]
        public string? DisplayName { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new instance can take axes without a null check.
        /// </summary>
        [ProtoMember(3)]
        public IList<AxisMapping> Axes { get; set; } = new List<AxisMapping>();
    }
}
