/*
 * Watches a connected tool's X-axis force during the backlash step and tells the parent when the
 * operator has pushed hard enough. On each parameter update, SubscribeData tries to subscribe once
 * to the tool's force and load streams. Each force sample refines a baseline, the average absolute
 * force of the first 30 samples. A sample above that baseline by forceIncrease clears isNotReady
 * and raises isNotReadyChanged.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.DeflectionCalibration;

public partial class EliminateBacklash : SubscribingComponent
{
    /// <summary>
    /// Flag if settings is complited by PT. 
    /// Call IsNotReadyChanged when settings are changed.
    /// </summary>
    [Parameter]
    public bool isNotReady { get; set; }

    /// <summary>
    /// Event to let parent class know when changing isNotReady.
    /// </summary>
    [Parameter]
    public EventCallback<bool> isNotReadyChanged { get; set; }

    /// <summary>
    /// Connected tool representation
    /// </summary>
    [Parameter]
    public IToolRepresentation Tool { get; set; }

    /// <summary>
    /// Max deflection in [mm]
    /// </summary>
    [Parameter]
    public double TargetDeflection { get; set; }

    /// <summary>
    /// Margin above the averaged baseline that a sample's absolute force must exceed before the
    /// step counts as done.
    /// </summary>
    private double forceIncrease = 100;
    private double Force = 0;
    private double initialForce = 0;
    private double counter = 0;
    private bool isSubscribed = false;
    private double Load { get; set; }

    private void Force_OnNext(double force)
    {
        Force = force;
        var f = Math.Abs(force);
        if (counter < 30)
        {
            counter++;
            // Running mean. For example, an average of 10 over 2 samples and a new reading of 16
            // gives (16 + 10 * 2) / 3 = 12. After 30 samples the baseline stops changing.
            initialForce = (f + initialForce * (counter - 1)) / counter;
        }

        if (isNotReady && f > (initialForce + forceIncrease))
        {
            isNotReady = false;
            // Dispatched through InvokeAsync so the parent callback runs on the renderer's context
            // rather than the stream's thread.
            InvokeAsync(() => { return isNotReadyChanged.InvokeAsync(); });
        }
        RunStateHasChanged();
    }


    private void RunStateHasChanged() => InvokeAsyncWithCulture(StateHasChanged);

    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        SubscribeData();
    }

    private void SubscribeData()
    {
        // OnParametersSet calls this on every parameter update, so the flag prevents a second
        // subscription. If the tool is not ready yet, a later parameter update retries.
        if (isSubscribed)
        {
            return;
        }

        var streamingData = (Tool as ILoadSource)?.StreamingData;

        if (Tool.State != ToolRepresentationState.Ready ||
        streamingData is null)
        {
            Log.Write(LogLevel.Warning, "No streaming data for connected tool");
            return;
        }

        streamingData.ForceX.Subscribe(Force_OnNext, CancelSubscriptionToken);
        streamingData.Load.Subscribe(load => Load = load, CancelSubscriptionToken);
        isSubscribed = true;
    }
}
