namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus;
public interface IProcessStatus
{
    // Resets the counters for the number of insert pushed in.
    void ResetInsertCounters();
}
