/*
 * Renders a single tool entry in one of two layouts. In edit mode, clicking the row flips the
 * tool's hidden flag, and an Unpair button calls UnpairAsync without triggering the row's click.
 * In normal mode, clicking raises ItemPushed, unless Disabled. The row then shows the name, a
 * status line picked by state, an optional signal strength, a click hint and the interface icon,
 * which animates while connecting. OnInitialized subscribes to the tool's StateChanged and
 * NameChanged events so the row re-renders when they fire, and Dispose removes both handlers.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Connect;

public class ToolListItem : SubscribingComponent
{
    /// <summary>
    /// Copied from ToolRep.Icon only in OnInitialized, so later changes to Icon are not shown.
    /// </summary>
    private string deviceInterfaceIcon;

    [Parameter] public IToolRepresentation ToolRep { get; set; }
    [Parameter] public EventCallback<IToolRepresentation> ItemPushed { get; set; }
    [Parameter] public bool Active { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool IsEditModeActive { get; set; }

    /// <summary>
    /// Disabled blocks clicks in both layouts. In edit mode a null IsHidden counts as false, so the
    /// first click sets it to true. The flag is only changed in memory here, and Connect stores it
    /// when edit mode ends.
    /// </summary>
    private async Task PushedAsync()
    {
        if (Disabled) return;

        if (IsEditModeActive)
            ToolRep.Information.IsHidden = !ToolRep.Information.IsHidden.GetValueOrDefault();
        else
            await ItemPushed.InvokeAsync(ToolRep);
    }

    private void HandleToolrepStateChanged(object sender, Common.ValueChangedEventArgs<ToolRepresentationState> e)
    {
        // The re-render request goes through InvokeAsyncWithCulture rather than calling
        // StateHasChanged directly.
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Returns an empty string if the tool has never connected. In Connecting state it returns the
    /// localized state name instead of a date.
    /// </summary>
    private string GetLastConnectedString()
    {
        if (!ToolRep.Information.LastConnected.HasValue) return string.Empty;

        if (ToolRep.State == ToolRepresentationState.Connecting || ToolRep.State == ToolRepresentationState.Connecting)
            return R[ToolRep.State.ToString()];

        // Compares calendar dates in local time, not elapsed time. For example, 23:50 yesterday
        // compared with 00:10 today gives 1 day, which selects "yesterday". Both values are whole
        // dates, so TotalDays is a whole number and the int cast is exact. A future date comes out
        // negative and falls into "Today".
        var daysSinceLastConnected =
            (DateTime.Now.Date - ToolRep.Information.LastConnected.Value.ToLocalTime().Date).TotalDays;

        string connectedString;
        if (daysSinceLastConnected < 1)
            connectedString = R["DbStorableDevice_LastConnected_Today"];
        else if (daysSinceLastConnected < 2)
            connectedString = R["DbStorableDevice_LastConnected_yesterday"];
        else if (daysSinceLastConnected < 99)
            connectedString = R["DbStorableDevice_LastConnected_X_daysAgo", (int)daysSinceLastConnected];
        else
            connectedString = R["DbStorableDevice_LastConnected_MoreThan99"];

        return connectedString;
    }

    /// <summary>
    /// Same rules as GetLastConnectedString, applied to LastSeen.
    /// </summary>
    private string GetLastSeenString()
    {
        if (!ToolRep.Information.LastSeen.HasValue) return string.Empty;

        if (ToolRep.State == ToolRepresentationState.Connecting || ToolRep.State == ToolRepresentationState.Connecting)
            return R[ToolRep.State.ToString()];

        var daysSinceLastSeen = (DateTime.Now.Date - ToolRep.Information.LastSeen.Value.ToLocalTime().Date).TotalDays;

        string lastSeenString;
        if (daysSinceLastSeen < 1)
            lastSeenString = R["DbStorableDevice_LastSeen_Today"];
        else if (daysSinceLastSeen < 2)
            lastSeenString = R["DbStorableDevice_LastSeen_yesterday"];
        else if (daysSinceLastSeen < 99)
            lastSeenString = R["DbStorableDevice_LastSeen_X_daysAgo", (int)daysSinceLastSeen];
        else
            lastSeenString = R["DbStorableDevice_LastSeen_MoreThan99"];

        return lastSeenString;
    }

    private string GetSignalStrengthString()
    {
        // Compares LastSeen with UtcNow. A null LastSeen makes the lifted comparison false. A
        // reading from 6 minutes ago gives an empty string even though a strength value exists.
        if (ToolRep.SignalStrength.HasValue && ToolRep.SignalStrength != double.NegativeInfinity &&
            ToolRep.Information.LastSeen > DateTime.UtcNow.AddMinutes(-5))
            return $" ({ToolRep.SignalStrength.Value} dBm)";

        return string.Empty;
    }

    /// <summary>
    /// Holds a Material Icons ligature name, which the icon span renders as a glyph.
    /// </summary>
    private string _toolIcon = string.Empty;

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Each subscription made here is removed again in Dispose.
        ToolRep.StateChanged += HandleToolrepStateChanged;
        ToolRep.NameChanged += ToolRepresentation_NameChanged;

        deviceInterfaceIcon = ToolRep.Icon;

        // The checks use exact type equality, so a subclass of any listed type falls through to
        // "error".
        if (ToolRep.ToolType == typeof(SilentToolsPlusTool))
            _toolIcon = "silent_tools_plus";
        else if (ToolRep.ToolType == typeof(Bobben.BobbenTool))
            _toolIcon = "bobben";
        else if (ToolRep.ToolType == typeof(Jalvono.JalvonoTool))
            _toolIcon = "tool_sensored";
        else
            _toolIcon = "error";
    }

    private void ToolRepresentation_NameChanged(object sender, Common.ValueChangedEventArgs<string> e)
    {
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public override void Dispose()
    {
        // Detaches the handlers so that ToolRep no longer references this component or asks it to
        // re-render after disposal.
        ToolRep.StateChanged -= HandleToolrepStateChanged;
        ToolRep.NameChanged -= ToolRepresentation_NameChanged;

        base.Dispose();
    }

    private async Task Unpair(MouseEventArgs e)
    {
        await ToolRep.UnpairAsync();
    }

    private async Task DeleteAsync()
    {
        await ItemPushed.InvokeAsync(ToolRep);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing while no tool is set.
        if (ToolRep == null) return;

        if (IsEditModeActive)
        {
            builder.OpenElement(0, "div");
            // "visible" is added when IsHidden is false or null.
            builder.AddAttribute(1, "class", "toolItem text-light px-3 mb-05 " + (ToolRep.Information.IsHidden == true ? "" : "visible") + " " + (Active ? "active" : string.Empty));
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PushedAsync));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "toolItemContent");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "material-icons md-48 me-1 text-primary d-grid align-self-center justify-self-center");
            builder.AddContent(7, _toolIcon);
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "container edit-grid");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex flex-column");
            builder.OpenElement(12, "div");
            builder.OpenElement(13, "h4");
            builder.AddAttribute(14, "class", "m-0 text-muted");
            builder.AddContent(15, ToolRep.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(16, "div");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "text-muted");
            builder.AddContent(19, GetLastConnectedString());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "d-flex");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "me-2");
            builder.AddContent(24, (string)R["Hide"]);
            builder.CloseElement();
            if (ToolRep.Information.IsHidden == true)
                builder.AddMarkupContent(25, "<span class=\"material-icons text-muted\">check_circle</span>");
            else
                builder.AddMarkupContent(26, "<span class=\"material-icons-outlined text-muted\">circle</span>");
            builder.CloseElement();
            builder.AddMarkupContent(27, "<div></div>");
            builder.CloseElement();
            builder.OpenElement(28, "div");
            // Stops the click from reaching the row's onclick, so pressing Unpair does not also
            // toggle the hidden flag.
            builder.AddEventStopPropagationAttribute(29, "onclick", true);
            builder.OpenComponent<Button>(30);
            builder.AddComponentParameter(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Unpair));
            // Disabled unless IsPaired is exactly true; a null value counts as unpaired.
            builder.AddComponentParameter(32, "IsDisabled", ToolRep.IsPaired != true);
            builder.AddComponentParameter(33, "Icon", "remove");
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(content => content.AddContent(35, (string)R["Unpair"])));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // Returns so the normal layout is not built as well; the two layouts use separate
            // sequence numbers.
            return;
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "toolItem text-light px-3 mb-05 " + (Active ? "active" : string.Empty));
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PushedAsync));
        // PushedAsync also checks Disabled, because the handler is attached to a div.
        builder.AddAttribute(39, "disabled", Disabled);
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "toolItemContent");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "material-icons md-48 me-1 text-primary d-grid align-self-center justify-self-center");
        builder.AddContent(44, _toolIcon);
        builder.CloseElement();
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "container");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "row");
        builder.OpenElement(49, "h4");
        builder.AddAttribute(50, "class", "m-0");
        builder.AddContent(51, ToolRep.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "row");
        builder.OpenElement(54, "small");
        builder.AddAttribute(55, "class", "m-0");
        // The first matching case wins: the New badge, then the last-connected text for states
        // below Connecting + 2 that have a connection record, then last seen for Available, then
        // "Unavailable", and otherwise the localized state name.
        if (ToolRep.IsNew)
        {
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "badge bg-success");
            builder.AddContent(58, (string)R["NewsArticle_New"]);
            builder.CloseElement();
        }
        else if (ToolRep.State < ToolRepresentationState.Connecting + 2 && ToolRep.Information.LastConnected != null)
        {
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "text-muted");
            builder.AddContent(61, GetLastConnectedString());
            builder.CloseElement();
        }
        else if (ToolRep.State == ToolRepresentationState.Available)
        {
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "text-muted");
            builder.AddContent(64, GetLastSeenString());
            builder.CloseElement();
        }
        else if (ToolRep.State == ToolRepresentationState.NotConnectable)
        {
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "text-muted");
            builder.AddContent(67, (string)R["Unavailable"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "text-muted");
            builder.AddContent(70, (string)R[ToolRep.State.ToString()]);
            builder.CloseElement();
        }
        // Uses the same checks as GetSignalStrengthString except the five-minute age limit, so
        // this span can be present but empty.
        if (ToolRep.SignalStrength != null && ToolRep.SignalStrength != double.NegativeInfinity)
        {
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "text-muted");
            builder.AddContent(73, GetSignalStrengthString());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "d-grid align-items-center me-3 text-end text-muted");
        // States between Connecting and Ready show the abort hint. Other states without a listed
        // case get an empty block.
        if (ToolRep.State == ToolRepresentationState.Available)
        {
            builder.OpenElement(76, "small");
            builder.AddAttribute(77, "class", "");
            builder.AddContent(78, (string)R["Click_To_Connect"]);
            builder.CloseElement();
        }
        else if (ToolRep.State == ToolRepresentationState.Connecting || ToolRep.State == ToolRepresentationState.Connecting)
        {
            builder.OpenElement(79, "small");
            builder.AddAttribute(80, "class", "");
            builder.AddContent(81, (string)R["Click_To_Try_Again"]);
            builder.CloseElement();
        }
        else if (ToolRep.State > ToolRepresentationState.Connecting && ToolRep.State < ToolRepresentationState.Ready)
        {
            builder.OpenElement(82, "small");
            builder.AddAttribute(83, "class", "");
            builder.AddContent(84, (string)R["Click_To_Abort"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "d-flex place-items-center");
        builder.OpenElement(87, "span");
        // The animation class applies while the state is in the range from Connecting + 2 up to,
        // but not including, Ready.
        builder.AddAttribute(88, "class", "material-icons text-light " + (ToolRep.State >= ToolRepresentationState.Connecting + 2 && ToolRep.State < ToolRepresentationState.Ready ? "animate__bluetooth__connect" : ""));
        builder.AddContent(89, deviceInterfaceIcon);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
