/*
 * Node states with fixed numeric values, including four separate Discovered variants alongside
 * Connected and Disconnected.
 */
namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public enum NetworkNodeState
    {
        Discovered = 0x00,
        Connected = 0x01,
        Disconnected = 0x02,
        ForceDiscovered = 0x03,
        IncomingPacketDiscovered = 0x04,
        PingDiscovered = 0x05
    }
}
