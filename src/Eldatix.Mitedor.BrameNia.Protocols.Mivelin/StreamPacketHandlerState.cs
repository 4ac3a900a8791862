/*
 * Lifecycle states of a stream packet handler; Error is negative, below Stopped.
 */
namespace Eldatix.Mitedor.BrameNia.Protocols.Mivelin
{
    public enum StreamPacketHandlerState
    {
        Error = -1,
        Stopped = 0,
        Stopping = 1,
        Starting = 2,
        Running = 3,
    }
}
