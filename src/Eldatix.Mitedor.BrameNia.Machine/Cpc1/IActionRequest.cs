/*
 * Describes a requested machine action, given as an integer type and value, whose status and
 * result callers can read, or await with or without cancellation.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public enum ActionRequestStatus
{
    Requested,
    RequestSent,
    ResetSent,
    Completed,
    Canceled
}

public enum ActionRequestResult
{
    /// <summary>
    /// NotSet is the first member, so it is the enum's default value of zero.
    /// </summary>
    NotSet,
    ActionTypeUnsupported,
    ActionValueOutOfRange,
    ActionNotAvailable,
    Success
}

public interface IActionRequest
{
    int ActionType { get; }
    int ActionValue  { get; }
    ActionRequestStatus Status { get; }
    ActionRequestResult Result { get; }
    Task WaitAsync();
    Task WaitAsync(CancellationToken cancellationToken);
    void Wait();
    void Wait(CancellationToken cancellationToken);
}
