/*
 * Renders a read-only panel of Jalvono tool details by building the Blazor render tree by hand.
 * When Information is null it shows only a localized "no data" message. Otherwise it writes five
 * labelled rows into one grid container, each through AddRow: serial number, firmware versions,
 * maximum load, maximum coolant pressure and maximum temperature. Every element carries the
 * CssScope attribute so the component's isolated styles apply.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Jalvono;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.ClientBackend.Processing;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools;

public class ToolInformation_Jalvono : Eldatix.Mitedor.BrameNia.Blazor.Components.SubscribingComponent
{
    /// <summary>
    /// Added as a bare attribute to each element so the scoped CSS selectors match it.
    /// </summary>
    private const string CssScope = "b-2xpcfnmqm6";

    [Parameter] public JalvonoToolInformation Information { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The "no data" branch uses sequence numbers 0 to 6 and the grid uses 7 onward, so the two
        // layouts never share sequence numbers when the parameter flips between null and set.
        if (Information is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "text-center h-100 w-100 d-grid justify-content-center align-content-center");
            builder.AddAttribute(2, CssScope);
            builder.OpenElement(3, "small");
            builder.AddAttribute(4, "class", "text-muted");
            builder.AddAttribute(5, CssScope);
            builder.AddContent(6, (string)R["Settings_ToolInfo_NoDataAvailable.Text"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        ToolInformation toolInformation = Information;

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-center scrollable h-100 w-100 d-grid justify-content-center align-content-center informationGrid");
        builder.AddAttribute(9, CssScope);

        // Sequence numbers 10 to 14 identify the rows. AddRow opens a region with each one, so the
        // numbers inside a row can restart at 0.
        AddRow(builder, 10, (string)R["Settings_ToolInfo_SerialNumber.Text"],
            value => value.AddContent(0, toolInformation.SerialNumber));

        AddRow(builder, 11, (string)R["Settings_ToolInfo_FirmwareVersion.Text"], value =>
        {
            // A null firmware list counts as empty, so the row still shows its label with an empty
            // value.
            foreach (FirmwareInformation firmware in toolInformation.FirmwareVersions ?? new List<FirmwareInformation>())
            {
                value.OpenElement(0, "span");
                value.AddAttribute(1, CssScope);
                value.AddContent(2, firmware.Version);
                // Each version is followed by a space, a non-breaking space and a space, so "1.2"
                // and "3.0" render with a visible gap; the last version keeps it too.
                value.AddContent(3, " \u00A0 ");
                value.CloseElement();
            }
        });

        AddRow(builder, 12, (string)R["Common_MaxLoad"], value =>
        {
            value.AddContent(0, Information.LoadMaximum);
            value.AddContent(1, " N");
        });

        AddRow(builder, 13, (string)R["Settings_ToolInfo_MaxCoolantPressure.Text"], value =>
        {
            value.AddContent(0, Information.CoolantPressureMaximum);
            value.AddContent(1, " bar");
        });

        AddRow(builder, 14, (string)R["Common_MaxTemperature"], value =>
        {
            value.AddContent(0, UnitHelper.GetUITemperature(Information.TemperatureMaximum));
            value.AddContent(1, " ");
            value.AddContent(2, UnitHelper.GetTemperatureUnit(R));
        });

        builder.CloseElement();
    }

    /// <summary>
    /// Writes three sibling small elements (label, colon, value) straight into the current parent
    /// with no wrapper, so the parent grid places them. AddContent runs the value fragment in its
    /// own nested region, so its numbers starting at 0 do not clash with these.
    /// </summary>
    private static void AddRow(RenderTreeBuilder builder, int sequence, string label, RenderFragment value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "small");
        builder.AddAttribute(1, "class", "setDescription text-muted text-end");
        builder.AddAttribute(2, CssScope);
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "small");
        builder.AddAttribute(5, CssScope);
        builder.AddContent(6, ":");
        builder.CloseElement();
        builder.OpenElement(7, "small");
        builder.AddAttribute(8, "class", "setUnit text-start");
        builder.AddAttribute(9, CssScope);
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
