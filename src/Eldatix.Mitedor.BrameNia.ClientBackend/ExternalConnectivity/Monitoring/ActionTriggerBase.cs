using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Monitoring;

/// <summary>
/// Monitors the source for measured data to determine whether the triggering condition for action should be enabled.
/// </summary>
/// <typeparam name="T">The type of observable data.</typeparam>
public abstract class ActionTriggerBase<T>: IDisposable
{
    private IDisposable? sourceSubscription;

    private readonly DataSource<bool> _IsTriggeredSource = new();
    private bool _IsEnabled;

    /// <summary>
    /// Creates a new instance of the trigger
    /// </summary>
    /// <param name="source">The measurement data source which contains values</param>
    /// <param name="actionSender">The action to call when the trigger is activated</param>
    /// <exception cref="ArgumentNullException"></exception>
    public ActionTriggerBase(IObservable<T> source, Func<int?, Task> actionSender)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        ActionSender = actionSender ?? throw new ArgumentNullException(nameof(actionSender));
        sourceSubscription = Source
            .Where(_ => IsEnabled)
            .Select(value => Observable.FromAsync(async () =>
            {
                try
                {
                    await SourceOnNextAsync(value).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (Log.CheckLogLevel(LogLevel.Error))
                        Log.Write(LogLevel.Error, "Action trigger failed to handle a value: {0}", ex);
                }
            }))
            .Concat()
            .Subscribe();
    }

    private IObservable<T> Source { get; }
    private Func<int?,Task> ActionSender { get; }

    /// <summary>
    /// The action identifier to use
    /// </summary>
    public int ActionType { get; }

    /// <summary>
    /// The action class to use
    /// </summary>
    public ActionClass ActionClass { get; }

    /// <summary>
    /// Whether the action is enabled in general
    /// </summary>
    public bool IsEnabled
    {
        get => _IsEnabled;

        set
        {
            if (value != _IsEnabled)
            {
                _IsEnabled = value;
                if (value)
                    Enable();
                else
                    Disable();
            }
        }
    }

    /// <summary>
    /// Whether the requirement for triggering the action are being met
    /// </summary>
    public bool IsTriggered
    {
        get => _IsTriggeredSource.Output;
        protected set => _IsTriggeredSource.AddData(value);
    }

    /// <summary>
    /// A data source that holds the Output value of the IsTriggered flag.
    /// </summary>
    /// <see cref="IsTriggered"/>
    public ISingleDataSource<bool> IsTriggeredSource => _IsTriggeredSource;

    /// <summary>
    /// Sends given action to the machine and waits for response.
    /// </summary>
    protected async Task SendActionAsync(int actionValue = 0, int? channelIndex = null)
    {
        await ActionSender(channelIndex);
    }

    private async Task SourceOnNextAsync(T value)
    {
        if (!IsEnabled) return;

        await HandleNextAsync(value);
    }

    /// <summary>
    /// Handles the next value in the source.
    /// </summary>
    /// <param name="value">The value in the source.</param>
    protected abstract Task HandleNextAsync(T value);

    /// <summary>
    /// Enables monitoring.
    /// </summary>
    protected virtual void Enable() { }

    /// <summary>
    /// Disables monitoring.
    /// </summary>
    protected virtual void Disable() { }

    #region IDisposable Support
    private bool disposedValue;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                sourceSubscription?.Dispose();
                sourceSubscription = null;
            }
        
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
