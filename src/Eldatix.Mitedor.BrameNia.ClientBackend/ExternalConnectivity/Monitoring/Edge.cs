/*
 * Direction of a signal transition: rising or falling.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;

public enum Edge
{
    Rising,
    Falling
}
