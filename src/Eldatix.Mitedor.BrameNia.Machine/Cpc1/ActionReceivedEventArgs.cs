/*
 * Hands one incoming action request and its index to event handlers and collects their answers.
 * Handlers set IsActionTypeSupported or IsActionValueOutOfRange; if the args were built with the
 * two report delegates, the first switch of a flag to true calls the matching delegate. A handler
 * that finishes later takes a deferral with GetDeferral and disposes it when done, and internal
 * code awaits WaitForDeferralsAsync.
 */
using Nito.AsyncEx;

namespace Eldatix.Mitedor.BrameNia.Machine.Cpc1;

public class ActionReceivedEventArgs : EventArgs, IDeferralSource
{
    private readonly DeferralManager deferralManager = new();
    private readonly ReportActionValueOutOfRangeDelegate? reportActionValueOutOfRange;
    private readonly ReportSupportedActionTypeDelegate? reportSupportedActionType;
    private bool _IsActionTypeSupported;
    private bool _IsActionValueOutOfRange;

    /// <summary>
    /// Plain variant: IsAcknowledgedAction stays false and no delegates are kept, so the flag
    /// setters only store values.
    /// </summary>
    public ActionReceivedEventArgs(int index, ActionRequest actionRequest)
    {
        this.Index = index;
        this.ActionRequest = actionRequest ?? throw new ArgumentNullException(nameof(actionRequest));
        this.IsAcknowledgedAction = false;
    }

    /// <summary>
    /// Acknowledged variant: chains to the plain constructor for the actionRequest null check, then
    /// requires both delegates, throwing ArgumentNullException if either is null.
    /// </summary>
    public ActionReceivedEventArgs(int index, ActionRequest actionRequest, ReportActionValueOutOfRangeDelegate reportActionValueOutOfRangeDelegate, ReportSupportedActionTypeDelegate reportSupportedActionTypeDelegate) : this(index, actionRequest)
    {
        this.IsAcknowledgedAction = true;
        this.reportActionValueOutOfRange = reportActionValueOutOfRangeDelegate ?? throw new ArgumentNullException(nameof(reportActionValueOutOfRangeDelegate));
        this.reportSupportedActionType = reportSupportedActionTypeDelegate ?? throw new ArgumentNullException(nameof(reportSupportedActionTypeDelegate));
    }

    public int Index { get; }

    public ActionRequest ActionRequest { get; }

    public bool IsAcknowledgedAction { get; }

    public bool IsActionTypeSupported
    {
        get
        {
            return this._IsActionTypeSupported;
        }

        set
        {
            // Flags only move from false to true: assigning false, or true again, does nothing, so
            // each delegate runs at most once per instance; the null-forgiving call holds because
            // IsAcknowledgedAction is true only after the second constructor stored both
            // delegates.
            if (value && value != this._IsActionTypeSupported)
            {
                this._IsActionTypeSupported = value;
                if (this.IsAcknowledgedAction)
                {
                    this.reportSupportedActionType!();
                }
            }
        }
    }

    public bool IsActionValueOutOfRange
    {
        get
        {
            return this._IsActionValueOutOfRange;
        }

        set
        {
            // Same one-way rule, reporting through the out-of-range delegate.
            if (value && value != this._IsActionValueOutOfRange)
            {
                this._IsActionValueOutOfRange = value;
                if (this.IsAcknowledgedAction)
                {
                    this.reportActionValueOutOfRange!();
                }
            }
        }
    }

    public IDisposable GetDeferral()
    {
        return this.deferralManager.DeferralSource.GetDeferral();
    }

    /// <summary>
    /// Completes once every deferral handed out by GetDeferral has been disposed.
    /// </summary>
    internal Task WaitForDeferralsAsync()
    {
        return this.deferralManager.WaitForDeferralsAsync();
    }
}
