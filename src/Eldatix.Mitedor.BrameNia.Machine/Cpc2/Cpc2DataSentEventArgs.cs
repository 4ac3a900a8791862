/*
 * Wraps one ToMachineDataCpc2 instance; the constructor throws ArgumentNullException when given
 * null data.
 */
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc2;

public class Cpc2DataSentEventArgs
{
    public Cpc2DataSentEventArgs(ToMachineDataCpc2 data)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public ToMachineDataCpc2 Data { get; }
}
