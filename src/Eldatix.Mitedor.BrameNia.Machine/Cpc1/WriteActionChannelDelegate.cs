/*
 * Callback type that takes a channel index and an action type and value, the same triple the send
 * methods take.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1
{
    public delegate void WriteActionChannelDelegate(int index, int actionType, int actionValue);
}
