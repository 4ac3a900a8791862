using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;

/// <summary>
/// Monitors the source for measured data to determine whether the triggering condition for action should be enabled.
/// </summary>
public class EdgeActionTrigger: ActionTriggerBase<double>, IDisposable
{
    private readonly Func<double, bool> CompareToThreshold;
    private bool previousComparisonResult;

    public EdgeActionTrigger(IObservable<double> source, Edge edge, double threshold, Func<int?, Task> actionSender)
        : this(source, edge, new Constant<double>(threshold), actionSender) { }

    public EdgeActionTrigger(IObservable<double> source, Edge edge, ISingleDataSource<double> threshold, Func<int?, Task> actionSender)
        : base(source, actionSender)
    {
        Edge = edge;
        Threshold = threshold;
        CompareToThreshold = edge switch
        {
            Edge.Rising => RisingEdgeCompare,
            Edge.Falling => FallingEdgeCompare,
            _ => throw new ArgumentOutOfRangeException(nameof(edge))
        };
    }

    /// <summary>
    /// Whether the trigger is on the rising or falling edge
    /// </summary>
    public Edge Edge { get; }

    /// <summary>
    /// The threshold that the value must fall under or cross to trigger or untrigger the source
    /// </summary>
    public ISingleDataSource<double> Threshold { get; set; }
    public double Hysteresis { get; set; }

    protected override async Task HandleNextAsync(double value)
    {
        var result = Compare(value);

        switch (result, IsTriggered)
        {
            case (true, false):
                await SendActionAsync();
                IsTriggered = true;
                break;

            case (false, true):
                IsTriggered = false;
                break;

            default:
                // Trigger state is unchanged, nothing to do.
                break;
        }
    }

    protected override void Disable()
    {
        base.Disable();
        IsTriggered = false;
    }

    private bool Compare(double value)
    {
        previousComparisonResult = CompareToThreshold(value);
        return previousComparisonResult;
    }
    private bool FallingEdgeCompare(double value) => value <= Threshold.Output || (previousComparisonResult && value <= Threshold.Output + Hysteresis);
    private bool RisingEdgeCompare(double value) => value >= Threshold.Output || (previousComparisonResult && value >= Threshold.Output - Hysteresis);
}
