/*
 * Splits a two-part grid between DataLeft and DataRight in proportion to their item counts. It
 * turns those shares into CSS fr sizes each time parameters are set. UpdateGUI lets outside code
 * request a rerender through the culture-aware invoke.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;

using System.Collections.Generic;

using Microsoft.AspNetCore.Components;

using Eldatix.Mitedor.BrameNia.Blazor.Components;

public partial class DevGraphSimplePointLine: SubscribingComponent
{
    [Parameter]
    public double ValueMin { get; set; }
    [Parameter]
    public double ValueMax { get; set; } = 100;
    [Parameter]
    public double Value { get; set; } = 100;

    [Parameter]
    public List<double> DataLeft { get; set; }
    [Parameter]
    public List<(double, double, double)> DataRight { get; set; }

    [Parameter]
    public string GridTemplateColumns { get; set; } = string.Empty;
    private string leftSize = string.Empty;
    private string rightSize = string.Empty;

    private double ValueRange => ValueMax - ValueMin;

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Both lists are needed; if either is null, the sizes from the previous parameter set
        // stay.
        if(DataLeft != null && DataRight != null)
        {
            double left = DataLeft.Count;
            double right = DataRight.Count;

            // The shares add up to 100: with 3 left and 1 right items, left becomes 75 and right
            // 25, giving "75fr" and "25fr".
            double leftValue = (100.0 / (left + right)) * left;
            double rightValue = (100.0 / (left + right)) * right;

            leftSize = leftValue.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "fr";
            rightSize = rightValue.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "fr";
        }
    }

    public void UpdateGUI() => InvokeAsyncWithCulture(StateHasChanged);
}
