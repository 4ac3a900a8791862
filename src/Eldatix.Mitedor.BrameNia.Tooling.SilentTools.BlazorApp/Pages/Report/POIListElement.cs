/*
 * Renders one point-of-interest row with three columns: display name, timestamp text and an
 * auto-detection icon. OnParametersSet computes the timestamp and a default color before
 * rendering, and BuildRenderTree uses them with the point's source to pick the row's text color
 * and whether the icon shows. Mouse events on the row pass the point's Id to the parent's
 * callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;

public class POIListElement : SubscribingComponent
{
    /// <summary>
    /// Added as a bare attribute on each rendered element.
    /// </summary>
    private const string CssScope = "b-xal5jdvrir";

    [Parameter] public PointOfInterest? PointOfInterest { get; set; }
    [Parameter] public EventCallback<Guid?> OnClick { get; set; }
    [Parameter] public EventCallback<Guid?> OnMouseOver { get; set; }
    [Parameter] public EventCallback<Guid?> OnMouseLeave { get; set; }
    [Parameter] public ReportColor Color { get; set; }

    /// <summary>
    /// Filled in OnParametersSet so rendering does not format the timestamp again.
    /// </summary>
    private string timestamp = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var source = PointOfInterest?.Source;

        // Only manually added points get colored text. Other sources, including a null point, get
        // an empty style.
        var rowStyle = source is PointOfInterestSource.ManuallyAddedAfter or PointOfInterestSource.ManuallyAddedLive
            ? string.Format("color: rgb({0}, {1}, {2});", Color?.R, Color?.G, Color?.B)
            : string.Empty;

        // The sequence numbers are fixed literals that Blazor uses to match elements between
        // renders, so each must stay unique and in the same place in the code.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row py-1");
        builder.AddAttribute(2, "style", rowStyle);
        // The Id passed on is null when no point is set.
        builder.AddAttribute(3, "onmouseover",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMouseOver.InvokeAsync(PointOfInterest?.Id)));
        builder.AddAttribute(4, "onmouseleave",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMouseLeave.InvokeAsync(PointOfInterest?.Id)));
        builder.AddAttribute(5, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClick.InvokeAsync(PointOfInterest?.Id)));
        builder.AddAttribute(6, CssScope);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "col d-flex justify-content-start align-items-center");
        builder.AddAttribute(9, CssScope);
        builder.AddContent(10, GetPoiDisplayName(PointOfInterest));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col-auto d-flex justify-content-center align-items-center");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, timestamp);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "col-2 d-flex justify-content-center align-items-center");
        builder.AddAttribute(19, CssScope);

        // A null source also matches this test, so a row without a point still shows the icon.
        if (source is not (PointOfInterestSource.ManuallyAddedLive or PointOfInterestSource.ManuallyAddedAfter or PointOfInterestSource.ExternalServiceEvents))
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "material-icons md-18 text-gray");
            builder.AddAttribute(22, "style",
                "color: rgb(" + Color?.R + ", " + Color?.G + ", " + Color?.B + ");");
            builder.AddAttribute(23, CssScope);
            builder.AddMarkupContent(24, "\r\n                motion_photos_auto\r\n            ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        timestamp = PointOfInterest?.Timestamp?.TimeSpanWithTotalHoursToString() ?? string.Empty;
        // If no color is given, it falls back to opaque red.
        Color ??= new ReportColor(255, 0, 0, 1);
    }

    public string GetPoiDisplayName(PointOfInterest? pointOfInterest)
    {
        if (pointOfInterest is null) return string.Empty;

        // Automatically detected points show a name found by TypeId in the key-phrase table. If
        // there is no TypeId or no entry, the name is empty.
        if (pointOfInterest.Source is PointOfInterestSource.DetectedAutomaticallyLive or PointOfInterestSource.DetectedAutomaticallyAfter)
        {
            if (pointOfInterest is { TypeId: not null } && ToolingPointOfInterestGuids.PointOfInterestKeyPhrase
                    .TryGetValue((Guid)pointOfInterest.TypeId,
                        out var translationValue))
            {
                return R[translationValue];
            }

            return string.Empty;
        }

        // All other sources show the point's own Name.
        return pointOfInterest.Name;
    }
}
