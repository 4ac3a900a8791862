/*
 * Shows one device's signal strength in a list item, reading it only from radio devices and
 * showing zero for any other device or none. On each parameter set, the update-event handler moves
 * from the previously held device to the new one. Each update refreshes the value and re-renders,
 * and disposal detaches the last handler.
 */
using Microsoft.AspNetCore.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.SignalStrength;

public partial class ConnectableDeviceListItem : Eldatix.Mitedor.BrameNia.Blazor.Components.SubscribingComponent
{
    private double signalStrengthValue;

    /// <summary>
    /// Holds the device the handler is attached to, so it can still be detached after Device is
    /// replaced.
    /// </summary>
    private Eldatix.Mitedor.Common.Communication.ConnectableDevice subscribedDevice;

    [Parameter]
    public Eldatix.Mitedor.Common.Communication.ConnectableDevice Device { get; set; }

    private bool IsEnabled {
        get; set;
    }

    protected override void OnParametersSet() {
        base.OnParametersSet();

        // Detaching first keeps a repeated parameter set with the same device from attaching the
        // handler twice.
        if (subscribedDevice is not null) {
            subscribedDevice.InformationUpdated -= Device_InformationUpdated;
        }
        subscribedDevice = Device;

        if (Device is not null) {
            IsEnabled = true;
            signalStrengthValue = (Device as Eldatix.Mitedor.Common.Communication.RadioConnectableDevice)?.SignalStrength ?? 0;
            Device.InformationUpdated += Device_InformationUpdated;
        } else {
            IsEnabled = false;
            signalStrengthValue = 0;
        }
    }

    private void Device_InformationUpdated(object sender, Eldatix.Mitedor.Common.Communication.InformationUpdatedEventArgs e) {
        // Reads Device rather than sender, so the value comes from the current parameter.
        signalStrengthValue = (Device as Eldatix.Mitedor.Common.Communication.RadioConnectableDevice)?.SignalStrength ?? 0;
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public override void Dispose() {
        if (subscribedDevice is not null) {
            subscribedDevice.InformationUpdated -= Device_InformationUpdated;
            // Clearing the field keeps a second Dispose call from detaching again.
            subscribedDevice = null;
        }

        base.Dispose();
    }
}
