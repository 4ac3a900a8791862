/*
 * Event arguments wrapping one FromMachineData snapshot; the constructor throws
 * ArgumentNullException on null.
 */
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public class DataReceivedEventArgs : EventArgs
{
    public DataReceivedEventArgs(FromMachineData data)
    {
        this.Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public FromMachineData Data { get; }
}
