/*
 * Defines the enums that say where a machine action travels and whether it is acknowledged, and
 * the interface that sends an action of a numeric type and value.
 */
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.Machine.Cpc1;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public enum ActionDirection
{
    FromMachine,
    ToMachine,
    BiDirectional
}

/// <summary>
/// Define an action class as acknowledged or not.
/// </summary>
public enum ActionClass
{
    NotAcknowledged = 0x0,
    Acknowledged = 0x1
}

public interface ISendAction
{
    Task<IActionRequest> SendActionAsync(int actionType, int actionValue, ActionClass actionClass, bool failIfChannelBusy = false, bool requireLicense = true, bool autoReconnect = false, bool throwIfFailed = false);
}
