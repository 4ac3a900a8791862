/*
 * Warning levels; None is explicitly 0, so it is the default.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

public enum WarningStatus
{
    None = 0,
    Success,
    Warning,
    Danger
}
