/*
 * Blazor component code-behind that takes accelerometer app settings from its parent and makes a
 * per-instance identifier.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono;

public partial class AccelerometerAppSettingsEditor : ComponentBase
{
    [Parameter]
    public AccelerometerAppSettings Settings { get; set; } = default!;

    /// <summary>
    /// Each instance gets a fresh 32-hex-digit GUID string without dashes.
    /// </summary>
    private string uId = Guid.NewGuid().ToString("N");
}
