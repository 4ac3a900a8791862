/*
 * Shows one data stream as an icon picked from its data type, its name, its latest value with
 * three decimals and its unit. OnInitialized subscribes to the stream's values, storing each one
 * in dataValue, and to its update notifications. Both paths only request a re-render, so
 * BuildRenderTree reads everything apart from the value live from DataStream.
 */
using System.Reactive;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;
using Eldatix.Mitedor.Common.Localization;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity;

public class ReceiveDataStreamComponent : SubscribingComponent
{
    [Parameter]
    public required ReceiveDataStreamInfo DataStream { get; set; }

    /// <summary>
    /// Latest value from DataSource; it stays 0 until the first value arrives, so the row shows
    /// 0.000 until then.
    /// </summary>
    private double dataValue;

    protected override void OnInitialized()
    {
        DataStream.DataSource.Subscribe(OnDataReceived, CancelSubscriptionToken);
        DataStream.UpdatedObservable.Subscribe(OnUpdated, CancelSubscriptionToken);
    }
    
    void OnDataReceived(double value)
    {
        dataValue = value;
        InvokeAsyncWithCulture(StateHasChanged);
    }
    
    void OnUpdated(Unit _)
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "me-1 d-flex");

        string streamDataType = DataStream.StreamDataType.ToString();
        // The icon is chosen by the prefix of the data type's string form; the first matching
        // prefix wins and anything else falls back to a question mark icon.
        if (streamDataType.StartsWith("MachineLinear"))
            builder.AddMarkupContent(3, "<span class=\"material-icons md-light md-inactive md-18 me-1\">arrow_right_alt</span>");
        else if (streamDataType.StartsWith("MachineRotary"))
            builder.AddMarkupContent(4, "<span class=\"material-icons md-light md-inactive md-18 me-1\">rotate_right</span>");
        else if (streamDataType.StartsWith("MachineLoad"))
            builder.AddMarkupContent(5, "<span class=\"material-icons md-light md-inactive md-18 me-1\">front_loader</span>");
        else if (streamDataType.StartsWith("MachineFeed"))
            builder.AddMarkupContent(6, "<span class=\"material-icons md-light md-inactive md-18 me-1\">fastfood</span>");
        else
            builder.AddMarkupContent(7, "<span class=\"material-icons md-light md-inactive md-18 me-1\">question_mark</span>");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ms-1");
        builder.AddContent(11, DataStream.Name);
        builder.CloseElement();
        // Closes the outer flex span, so the icon and the name share one grid cell.
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "mx-1 text-end");
        // F3 rounds to three decimals, e.g. 12.34567 becomes 12.346, using the decimal separator
        // of the UI culture.
        builder.AddContent(16, dataValue.ToString("F3", AppCultureProp.UICulture));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "ms-1");
        builder.AddContent(21, DataStream.Unit);
        builder.CloseElement();
    }
}
