/*
 * Wraps an optional send delegate as a Send-classified external function. Each SendEventAsync call
 * decides whether to run the delegate or report why it cannot, times the attempt, and publishes
 * the outcome. Enablement needs both a local flag and a service-level flag, the latter set through
 * ICanSetEnabled. Any change to either flag, and every send, pushes a Unit on UpdatedObservable.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Abstractions;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;

public class SendEventFunction(bool isSupported, string? name = null, Func<int?, Task<SendEventResult>>? sendEvent = null, bool? isEnabled = true) : ICanSetEnabled, IExternalFunction
{
    private bool isServiceEnabled = true;
    private readonly bool isSupported = isSupported;
    private readonly Func<int?, Task<SendEventResult>>? sendEvent = sendEvent;
    /// <summary>
    /// Only the secondary constructor sets this. When present, IsSupported evaluates it on every
    /// read instead of using the fixed flag.
    /// </summary>
    private readonly Func<bool>? isSupportedFunction;
    private bool? isEnabled = isEnabled;
    private readonly Subject<(DateTime time, TimeSpan measuredTime, SendEventResult result)> sendEventSubject = new();
    private readonly Subject<Unit> updatedSubject = new();

    /// <summary>
    /// The false passed on is ignored by IsSupported. Note isEnabled defaults to null here rather
    /// than true, so IsEnabled stays false until set.
    /// </summary>
    public SendEventFunction(Func<bool> isSupportedFunction, string? name = null, Func<int?, Task<SendEventResult>>? sendEvent = null, bool? isEnabled = default) : this(false, name, sendEvent, isEnabled)
    {
        this.isSupportedFunction = isSupportedFunction;
    }

    bool ICanSetEnabled.IsServiceEnabled
    {
        get => isServiceEnabled;
        set
        {
            isServiceEnabled = value;
            updatedSubject.OnNext(default);
        }
    }

    public bool IsSupported => isSupportedFunction?.Invoke() ?? isSupported;

    public string? Name { get; } = name;

    public string? Id => Name;

    public ExternalFunctionClassification Classification => ExternalFunctionClassification.Send;

    public bool IsEnabled
    {
        // A null local flag counts as disabled, and both flags must be true.
        get => ((isEnabled ?? false) && isServiceEnabled);
        set
        {
            isEnabled = value;
            updatedSubject.OnNext(default);
        }
    }

    public SendEventResult? Result { get; private set; }

    public DateTime? LastSent { get; private set; }

    public TimeSpan? Duration { get; private set; }

    public IObservable<(DateTime time, TimeSpan duration, SendEventResult result)> SendEventObservable => sendEventSubject.AsObservable();

    public IObservable<Unit> UpdatedObservable => updatedSubject;

    public async Task<SendEventResult> SendEventAsync(int? channelIndex = null)
    {
        var stopWatch = Stopwatch.StartNew();

        // The checks have a precedence: a missing delegate beats NotSupported, which beats
        // Disabled. For example, an unsupported and disabled function yields NotSupported.
        if (sendEvent is null)
        {
            Result = SendEventResult.NotImplemented;
        }
        else if (IsSupported)
        {
            if (IsEnabled)
            {
                var result = await sendEvent(channelIndex);
                Result = result;
            }
            else
            {
                Result = SendEventResult.Disabled;
            }
        }
        else
        {
            Result = SendEventResult.NotSupported;
        }

        stopWatch.Stop();
        // Taken after the send finishes, so this is the completion time in UTC.
        LastSent = DateTime.UtcNow;
        Duration = stopWatch.Elapsed;

        // Emitted for every outcome, including the ones where the delegate never ran.
        sendEventSubject.OnNext((LastSent.Value, Duration.Value, Result.Value));
        updatedSubject.OnNext(default);

        return Result.Value;
    }
}
