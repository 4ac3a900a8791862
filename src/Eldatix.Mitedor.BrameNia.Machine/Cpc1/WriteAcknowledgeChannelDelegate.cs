/*
 * Callback type that takes a channel index and the acknowledgement value for it.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1
{
    public delegate void WriteAcknowledgeChannelDelegate(int index, int acknowledgement);
}
