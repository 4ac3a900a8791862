using Eldatix.Mitedor.BrameNia.Machine.Cpc1;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public class MachineRequest
{
    private readonly Func<IDisposable> _getDeferral;

    public MachineRequest(int actionType, int actionValue, Func<IDisposable> deferralProvider, CancellationToken cancellationToken)
    {
        ActionType = actionType;
        ActionValue = actionValue;
        CancellationToken = cancellationToken;

        _getDeferral = deferralProvider ?? throw new ArgumentNullException(nameof(deferralProvider));
    }

    public MachineRequest(ActionRequest actionRequest, Func<IDisposable> deferralProvider, CancellationToken cancellationToken)
        : this(actionRequest.ActionType, actionRequest.ActionValue, deferralProvider, cancellationToken)
    {
        ActionRequest = actionRequest;
    }

    /// <summary>
    /// The raw action request from CPC (may be null for cloud proxy path)
    /// </summary>
    public ActionRequest? ActionRequest { get; }

    /// <summary>
    /// Type of the requested action
    /// </summary>
    public int ActionType { get; }

    /// <summary>
    /// Value of the requested action
    /// </summary>
    public int ActionValue { get; }

    /// <summary>
    /// Cancellation token for this request
    /// </summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Gets the latest deferral for this request from CPC.
    ///
    /// Note: this value can change after each call to RunAsync due to the need for renewal
    /// of deferrals from CPC. The new value will be provided in the 'request' parameter
    /// on the next call to RunAsync
    /// </summary>
    public IDisposable Deferral => _getDeferral();
}
