using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.MachineInformation;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
using Eldatix.Mitedor.BrameNia.Machine.Mock;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

/// <summary>
/// Represents the current status of the machine manager.
/// </summary>
public enum MachineStatus
{
    /// <summary>
    /// Status unavailable.
    /// </summary>
    Unavailable,

    /// <summary>
    /// Connection lost.
    /// </summary>
    Disconnected,

    /// <summary>
    /// Machine is considered to be in an invalid Configuration.
    /// </summary>
    InvalidConfiguration,

    /// <summary>
    /// The machine is not responding.
    /// </summary>
    NotResponding,

    /// <summary>
    /// The machine manager is reconnecting.
    /// </summary>
    Reconnecting,

    /// <summary>
    /// The machine manager is connecting to a machine.
    /// </summary>
    Connecting,

    /// <summary>
    /// A license is required by the machine to start the communication.
    /// </summary>
    InvalidLicense,

    /// <summary>
    /// The machine manager is connected to a machine.
    /// </summary>
    Connected,
}
