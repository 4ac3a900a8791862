/*
 * Connection settings for the Mazak API: setup info, polling interval, macro variable start
 * address and heartbeat credentials and interval.
 */
using System.Text.Json.Serialization;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Configuration;
using Eldatix.Mitedor.BrameNia.Machine.MazakApiAdapter.Communication;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Api;

public class MazakApiSettings
{
    public MazakSetupInfo? SetupInfo { get; set; }

    public int? PollingInterval { get; set; }
    
    /// <summary>
    /// A short, so only start addresses from -32768 to 32767 fit.
    /// </summary>
    public short? MacroVariablesStartAddress { get; set; }
    
    public string? HeartbeatAppName { get; set; }
    
    /// <summary>
    /// The attribute flags the password as a secret.
    /// </summary>
    [Secret]
    public string? HeartbeatAppPassword { get; set; }

    public int? HeartbeatInterval { get; set; }
}
