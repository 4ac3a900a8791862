/*
 * Shows the tools from every backend as one list, keeps it current, and lets the user connect to a
 * tool or, in edit mode, delete one. OnInitialized builds the list and subscribes to each
 * backend's manual-refresh stream and tool-collection changes; each of these rebuilds the list and
 * queues a rerender. A device-watcher running flag drives IsListRefreshing, the refresh button's
 * label and a one-second rerender timer that exists only while watchers run. Clicking an item
 * starts the connect path on a background task, and Dispose removes the handlers, subscriptions
 * and timer.
 */
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Communication;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Connect;

/// <summary>
/// Derives from SubscribingComponent, whose Dispose runs last from this class's Dispose.
/// </summary>
public class ToolList : SubscribingComponent
{
    private const string ScopeAttribute = "b-ftwm4bmj50";

    private readonly bool isDisabled;

    /// <summary>
    /// SetToolsList rebuilds this from scratch; rendering filters it further, and edit-mode deletes
    /// remove items from it directly without a rebuild.
    /// </summary>
    private readonly List<IToolRepresentation> Tools = [];

    [Inject]
    private IBrameNiaBackendProvider BackendProvider { get; set; } = null!;

    [Inject]
    private ICurrentToolService CurrentToolService { get; set; } = null!;

    [Inject]
    private IDeviceWatcherProvider DeviceWatcherProvider { get; set; } = null!;

    [Inject]
    private ISettingsManager SettingsManager { get; set; } = null!;

    [Parameter]
    public bool IsEditMode { get; set; }

    /// <summary>
    /// Mirrors the last value from DeviceWatchersRunning; it picks what the button does and which
    /// empty-list message is shown.
    /// </summary>
    private bool IsListRefreshing;

    private IDisposable? deviceWatchersRunningSubscription;
    private IDisposable? manualRefreshDeviceListSubscription;

    /// <summary>
    /// Non-null only while watchers run; it rerenders every second so state changes show during the
    /// search.
    /// </summary>
    private Timer? refreshTimer;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        SetToolsList();

        // All backends' subscriptions go into one CompositeDisposable so Dispose can release them
        // with a single call.
        var manualRefreshSubscriptions = new CompositeDisposable();
        foreach (var backend in BackendProvider.BrameNiaBackends)
        {
            manualRefreshSubscriptions.Add(backend.ManualRefreshDeviceList.Subscribe(ManualRefreshDeviceList));
            ((INotifyCollectionChanged)backend.Tools).CollectionChanged += DeviceListChanged;
        }
        manualRefreshDeviceListSubscription = manualRefreshSubscriptions;

        // StartWith seeds the stream with the current Output so IsListRefreshing is set at once,
        // and DistinctUntilChanged passes a repeated value, such as the seed followed by the same
        // value from the stream, to the handler only once.
        deviceWatchersRunningSubscription = DeviceWatcherProvider.DeviceWatchersRunning
            .StartWith(DeviceWatcherProvider.DeviceWatchersRunning.Output)
            .DistinctUntilChanged()
            .Subscribe(DeviceWatchersRunning_OnNext);
        HandleToolStateChanged();
    }

    /// <summary>
    /// Lets a parent force a rebuild; like the event handlers below, it queues the rerender through
    /// InvokeAsyncWithCulture instead of calling StateHasChanged directly.
    /// </summary>
    public void RefreshList()
    {
        SetToolsList();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void DeviceWatchersRunning_OnNext(bool isDeviceWatchersRunning)
    {
        IsListRefreshing = isDeviceWatchersRunning;
        if (isDeviceWatchersRunning)
        {
            // First fires after one second and then every second; the callback only queues a
            // rerender.
            refreshTimer = new System.Threading.Timer(_ => InvokeAsyncWithCulture(StateHasChanged), null, 1000, 1000);
        }
        else
        {
            refreshTimer?.Dispose();
            refreshTimer = null;
        }

        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void ToggleDeviceWatcherRunning()
    {
        // While watchers run, the button stops them; otherwise it starts a device-list refresh.
        if (IsListRefreshing)
        {
            DeviceWatcherProvider.StopDeviceWatchers();
        }
        else
        {
            DeviceWatcherProvider.RefreshDeviceList();
        }
    }

    private async Task ChangeConnectionState(IToolRepresentation tool)
    {
        // Only tools that are available or whose last attempt failed start a connection, and
        // watchers are stopped before connecting.
        if (tool.State is ToolRepresentationState.Available or ToolRepresentationState.ConnectionFailed or ToolRepresentationState.Available)
        {
            DeviceWatcherProvider.StopDeviceWatchers();
            try
            {
                await ConnectAsync(tool);
            }
            catch (OperationCanceledException)
            {
                // A cancelled connect is logged and swallowed, so the final state below is still
                // logged.
                if (Log.CheckLogLevel(LogLevel.Information))
                {
                    Log.Write(LogLevel.Information, $"ToolList: ConnectAsync was cancelled!");
                }
            }
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Connect function finished: {0}", tool.State);
            }
        }
        else if (tool.State is < ToolRepresentationState.Ready and not ToolRepresentationState.ConnectionFailed)
        {
            // Any state below Ready other than ConnectionFailed and Available cancels the connect;
            // Ready and higher states do nothing.
            tool.CancelConnect();
        }
    }

    private async Task ConnectAsync(IToolRepresentation tool)
    {
        // True only when the session setting exists and holds a boxed true; a missing key or any
        // other value gives false.
        tool.IsSkipFirmwareCheck = SettingsManager.CustomSessionOnlySettings.TryGetValue("IsSkipFirmwareCheck", out var o) && o is true;

        var state = await tool.ConnectAsync();

        // While a connect ends in UpdatingFirmware it is repeated recursively, and each pass reads
        // the skip-firmware setting again.
        if (state == ToolRepresentationState.UpdatingFirmware)
        {
            await ConnectAsync(tool);
        }
    }

    private async Task CurrentTool(IToolRepresentation tool)
    {
        // Set before connecting so the render marks this tool as active while it connects.
        CurrentToolService.CurrentTool = tool;
        await ChangeConnectionState(CurrentToolService.CurrentTool);
    }

    private void ManualRefreshDeviceList(Unit unit)
    {
        SetToolsList();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void DeviceListChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SetToolsList();
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void SetToolsList()
    {
        // Example: A (new, never connected), B (not new, last connected later), C (not new, last
        // connected earlier) sort to A, B, C, since new tools come first and newer dates next,
        // with no date last; the first tool with a LastConnected value, B, is then moved to the
        // front, giving B, A, C.
        Tools.Clear();
        Tools.AddRange(
            BackendProvider.BrameNiaBackends.SelectMany(b => b.Tools)
                .OrderByDescending(t => t.IsNew)
                .ThenByDescending(a => a.Information.LastConnected));

        // Find first connected tool representation
        var toolAnnotation = Tools.FirstOrDefault(t => t.Information.LastConnected.HasValue);
        if (toolAnnotation != null)
        {
            // If it is any, move it to be first
            Tools.Remove(toolAnnotation);
            Tools.Insert(0, toolAnnotation);
        }
    }

    private void DeviceInformationUpdated(object? sender, InformationUpdatedEventArgs e)
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public override void Dispose()
    {
        // The timer is stopped first so it queues no more rerenders; the collection handlers are
        // removed so the backends no longer call into this component.
        refreshTimer?.Dispose();
        refreshTimer = null;

        foreach (var backend in BackendProvider.BrameNiaBackends)
        {
            ((INotifyCollectionChanged)backend.Tools).CollectionChanged -= DeviceListChanged;
        }
        deviceWatchersRunningSubscription?.Dispose();

        manualRefreshDeviceListSubscription?.Dispose();

        base.Dispose();
    }

    private void HandleToolStateChanged()
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    private void OnItemClicked(IToolRepresentation tool)
    {
        if (IsEditMode)
        {
            foreach (var backend in BackendProvider.BrameNiaBackends)
            {
                // The item's backend is found by matching Information.Id; only the first match is
                // deleted from that backend's database, and the loop then stops.
                var databaseTool = backend.Tools.Where(t => t.Information.Id == tool.Information.Id).FirstOrDefault();
                if (databaseTool is not null)
                {
                    backend.ToolInformationDatabaseService.Delete(databaseTool.Information);
                    // Removed from the local list directly; the EventCallback created for this
                    // component rerenders after the handler returns.
                    Tools.Remove(tool);
                    break;
                }
            }
        }
        else
        {
            // The connect runs on a thread-pool task and is not awaited, so the click handler
            // returns at once.
            _ = Task.Run(() => CurrentTool(tool));
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, as render-tree diffing needs; reusing or
        // reordering them would break diffing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-dark toolList-list d-grid align-content-center overflow-hidden h-100");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "text-muted text-end toolListToolContainer py-2");
        builder.AddAttribute(5, ScopeAttribute);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-grid listHeaderContainer");
        builder.AddAttribute(8, ScopeAttribute);
        builder.AddMarkupContent(9, "<div class=\"REMOVE WHEN ADDING SELECT\" b-ftwm4bmj50></div>\r\n            <div class=\"do not remove\" b-ftwm4bmj50></div>");
        // The refresh or stop button appears only outside edit mode; its label and icon rotation
        // follow IsListRefreshing.
        if (!IsEditMode)
        {
            builder.OpenComponent<Button>(10);
            builder.AddComponentParameter(11, "class", "btn-sm");
            builder.AddComponentParameter(12, "IsEnabledOnIsWorking", true);
            builder.AddComponentParameter(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDeviceWatcherRunning));
            builder.AddComponentParameter(14, "IsIconRotating", IsListRefreshing);
            builder.AddComponentParameter(15, "Icon", "refresh");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(17, (string)(IsListRefreshing ? R["ToolListRefreshButton_Stop"] : R["ToolListRefreshButton_Refresh"]));
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Emptiness is judged on the unfiltered Tools, so a list whose items are all filtered out
        // below renders an empty scroll area instead of these messages.
        if (Tools.Count == 0)
        {
            builder.AddMarkupContent(18, "<hr class=\"toolItem text-light mt-2 px-0 mb-1\" b-ftwm4bmj50>\r\n    ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "toolItem text-light px-3 mb-1");
            builder.AddAttribute(21, ScopeAttribute);
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "toolItemContent");
            builder.AddAttribute(24, ScopeAttribute);
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "container d-grid justify-content-center");
            builder.AddAttribute(27, ScopeAttribute);
            // While watchers run, a searching message and spinner show; otherwise a no-tools
            // message with a hint to refresh.
            if (IsListRefreshing)
            {
                builder.OpenElement(28, "small");
                builder.AddAttribute(29, "class", "text-light small m-3 d-grid justify-content-center");
                builder.AddAttribute(30, ScopeAttribute);
                builder.AddContent(31, (string)R["Searching_for_tools"]);
                builder.CloseElement();
                builder.AddMarkupContent(32, "\r\n                ");
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "d-grid justify-content-center");
                builder.AddAttribute(35, ScopeAttribute);
                builder.OpenComponent<Loading_Large>(36);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "text-lite m-3 mb-1 d-grid justify-content-center");
                builder.AddAttribute(39, ScopeAttribute);
                builder.AddContent(40, (string)R["No_tools_found"]);
                builder.CloseElement();
                builder.AddMarkupContent(41, "\r\n                ");
                builder.OpenElement(42, "small");
                builder.AddAttribute(43, "class", "text-muted small mx-3 d-grid justify-content-center");
                builder.AddAttribute(44, ScopeAttribute);
                builder.AddContent(45, (string)R["Push_the_refresh_button_to_try_again"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "h-100 scrollable");
            builder.AddAttribute(48, ScopeAttribute);
            // Outside edit mode, only tools above NotConnectable that are not hidden are shown;
            // edit mode shows every tool.
            var visibleTools = Tools
                .Where(t => t.State > ToolRepresentationState.NotConnectable || IsEditMode)
                .Where(t => !t.Information.IsHidden.GetValueOrDefault() || IsEditMode)
                .ToList();
            foreach (var tool in visibleTools)
            {
                builder.OpenComponent<ToolListItem>(49);
                builder.AddComponentParameter(50, "ToolRep", tool);
                builder.AddComponentParameter(51, "IsEditModeActive", IsEditMode);
                builder.AddComponentParameter(52, "ItemPushed", EventCallback.Factory.Create<IToolRepresentation>(this, t => OnItemClicked(t)));
                builder.AddComponentParameter(53, "Active", tool == CurrentToolService.CurrentTool);
                builder.AddComponentParameter(54, "Disabled", isDisabled && tool.State < ToolRepresentationState.Connecting);
                // Keyed by the tool object so each item keeps its component instance when a
                // rebuild changes the order.
                builder.SetKey(tool);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
