/*
 * Protobuf record of one network tree node: its address, the packed addresses of its children, and
 * whether it is the root.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Electronics.Snapshot
{
  [ProtoContract]
  public class NetworkTreeSnapshotNode
  {
    [ProtoMember(1)]
    public ushort? NetworkAddress { get; set; }

    [ProtoMember(2, IsPacked = true)]
    public List<ushort> ChildNetworkAddresses { get; set; }

    [ProtoMember(3)]
    public bool? IsRootNode { get; set; }
  }
}
