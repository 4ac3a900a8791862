/*
 * Blazor form for a sensor's streaming parameters: initialization first reads the start-stream
 * parameters from the sensor, then each parameter set copies the sensor's settings into the model
 * and binds it to a new EditContext. ValidSaveAsync writes the model back to the sensor and tells
 * the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using Eldatix.Mitedor.Common.Extensions;
using System;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono;

public partial class StreamingParametersJalvono : Blazor.Components.SubscribingComponent
{    
    private Microsoft.AspNetCore.Components.Forms.EditContext? editContext;
    
    [Parameter] required public JalvonoSensor Jalvono { get; set; }

    [Parameter] public Action? FormFinished { get; set; }

    private bool isCommonSettings = true;

    private readonly StreamingParametersJalvonoModel model = new StreamingParametersJalvonoModel();
    
    protected override async Task OnInitializedAsync()
    {
        // Blazor awaits this before calling OnParametersSet, so the copy there sees the freshly
        // read values.
        await Jalvono.ReadAndSetStartStreamParametersAsync();

        await base.OnInitializedAsync();

        return;
    }

    protected override void OnParametersSet()
    {
        model.CopySettingsFromSensor(Jalvono);

        // Each parameter set builds a new context, dropping earlier validation state.
        editContext = new Microsoft.AspNetCore.Components.Forms.EditContext(model);
        editContext.SetFieldCssClassProvider(new Blazor.Components.BootstrapFieldClassProvider());
        // Re-renders on every field edit so the field CSS classes refresh.
        editContext.OnFieldChanged += (_, eventArgs) => { StateHasChanged(); };

        base.OnParametersSet();
    }

    private async Task ValidSaveAsync()
    {
        await model.SaveAsync(Jalvono, isCommonSettings);

        // Runs only after the save has completed; skipped when no callback is set.
        FormFinished?.Invoke();
    }
}
