/*
 * Event arguments wrapping one ToMachineData snapshot; the constructor throws
 * ArgumentNullException on null.
 */
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public class DataSentEventArgs : EventArgs
{
    public DataSentEventArgs(ToMachineData data)
    {
        this.Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public ToMachineData Data { get; }
}
