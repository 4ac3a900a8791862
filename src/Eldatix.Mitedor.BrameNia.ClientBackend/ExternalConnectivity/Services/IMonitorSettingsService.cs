namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

/// <summary>
/// Service that keeps the limit values of load, deflection, vibration and temperature that the machine sets.
/// </summary>
public interface IMonitorSettingsService
{
}
