/*
 * Connection states, implicitly numbered 0 to 6; inserting one renumbers later ones.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

public enum MazakConnectionStatus
{
    Unknown,
    Unavailable,
    Disconnected,
    Disconnecting,
    Error,
    Connecting,
    Connected,
}
