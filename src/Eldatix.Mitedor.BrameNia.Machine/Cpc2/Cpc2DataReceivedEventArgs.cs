/*
 * Event arguments carrying one FromMachineDataCpc2 instance; the constructor throws
 * ArgumentNullException when given null.
 */
using Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc2;

public class Cpc2DataReceivedEventArgs : EventArgs
{
    public Cpc2DataReceivedEventArgs(FromMachineDataCpc2 data)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public FromMachineDataCpc2 Data { get; }
}
