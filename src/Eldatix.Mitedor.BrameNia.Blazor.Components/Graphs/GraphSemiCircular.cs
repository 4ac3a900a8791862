/*
 * Renders a value between MinValue and MaxValue as a 270-degree SVG ring gauge, with an optional
 * marker arc, a title, the formatted value with its unit, and a range legend. Setting Value or
 * running OnParametersSet clamps the value into the range and converts it to a 0–1 fraction.
 * BuildRenderTree turns that fraction into CSS dash lengths for two circles that share one
 * circumference. The first render shows only a spinner. After it, OnAfterRenderAsync loads a
 * JavaScript module, sets up the container by its random id and re-renders to show the gauge, and
 * DisposeAsync later tears that setup down.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Math;
using System;
using System.Globalization;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs;

public class GraphSemiCircular : SubscribingComponent, IAsyncDisposable
{
    /// <summary>
    /// Added as an attribute to every element built below, so stylesheet rules that select on it
    /// apply to this component's markup.
    /// </summary>
    private const string ScopeAttribute = "b-ecgj6ci8v9";
    /// <summary>
    /// Both line-break strings only add whitespace between the declarations inside the style
    /// attribute values.
    /// </summary>
    private static readonly string RingLineBreak = "\r\n" + new string(' ', 32);
    private static readonly string MarkerLineBreak = "\r\n" + new string(' ', 36);

    private double _Value;
    private double _PercentageValue;

    /// <summary>
    /// double.MinValue marks "no override": while it stays at that value the heading shows Value;
    /// any other value is shown in its place.
    /// </summary>
    [Parameter] public double ValueDisplayOverride { get; set; } = double.MinValue;
    [Parameter] public double Value
    {
        get
        {
            return this._Value;
        }
        set
        {
            // Before the first render every assignment is taken. After it, a change smaller than
            // the fourth decimal is ignored, so no re-render is requested. For example, 12.34561
            // after 12.34564 is dropped.
            if (!hasRendered || Math.Round(value, 4) != Math.Round(_Value, 4))
            {
                this._Value = value;
                // Clamps into [MinValue, MaxValue] before mapping, so a value outside the range
                // gives a fraction at the range's end. The MinValue and MaxValue used are the ones
                // set at this moment; OnParametersSet repeats the same calculation once all
                // parameters are in place.
                this.PercentageValue = NumberOperations.Map(NumberOperations.SetBetween(value, MinValue, MaxValue), MinValue, MaxValue, 0, 1);
                InvokeAsyncWithCulture(StateHasChanged);
            }
        }
    }
    private double PercentageValue
    {
        get
        {
            return _PercentageValue;
        }
        set
        {
            _PercentageValue = value;
        }
    }
    /// <summary>
    /// Setting the minimum reassigns MaxValue to itself, which re-runs the MaxValue setter's check
    /// against the new minimum. The rule "max is above min" therefore holds whichever of the two is
    /// set last.
    /// </summary>
    [Parameter] public double MinValue
    {
        get { return _MinValue; }
        set
        {
            _MinValue = value;
            MaxValue = MaxValue;
        }
    }
    public double _MinValue { get; set; }
    [Parameter] public double MaxValue
    {
        get
        {
            return _MaxValue;
        }
        set
        {
            // A maximum at or below the minimum is pushed just above it, so the range never has
            // zero or negative width when mapping. With MinValue 500 and MaxValue 500 it becomes
            // 500.0005. With MinValue 0 it becomes 0.000001.
            var workMaxValue = value;

            if (workMaxValue <= MinValue)
            {
                workMaxValue = MinValue + Math.Max(Math.Abs(0.000001 * MinValue), 0.000001);
            }
            _MaxValue = workMaxValue;
        }
    }
    /// <summary>
    /// Starts at 1, so with the default minimum of 0 the range is 0–1.
    /// </summary>
    public double _MaxValue { get; set; } = 1;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public bool IsLimitDisplayedAsDisabled { get; set; } = false;
    [Parameter] public double StrokeWidth { get; set; } = 0.25;
    [Parameter] public string ValueFormat { get; set; } = "F1";
    [Parameter] public string Unit { get; set; } = string.Empty;
    private string unitString
    {
        get
        {
            if (IsWhitespaceBeforeUnit) return " " + Unit;
            return Unit;
        }
    }
    [Parameter] public string Color { get; set; } = "pink";
    [Parameter] public int AnimationTransitionDuration { get; set; } = 60;
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool? IsAnimationActive { get; set; }
    [Parameter] public double Scale { get; set; } = 0.935;
    [Parameter] public bool IsWhitespaceBeforeUnit { get; set; } = true;
    [Parameter] public double MarkerValue { get; set; } = 0;
    [Parameter] public bool IsMarkerValueHidden { get; set; } = false;
    [Parameter] public string? MarkerDescription { get; set; } = null;
    [Parameter] public bool IsMaxValueLegendShown { get; set; } = false;
    [Parameter] public bool IsMinMaxValueLegendShown { get; set; } = false;
    [Parameter] public string? LegendValueFormat { get; set; } = null;
    [Parameter] public bool IsMarkerActive { get; set; } = false;
    [Parameter] public string? CssClass { get; set; }

    /// <summary>
    /// The current users graphics preference for the animation.
    /// </summary>
    [CascadingParameter(Name = "GraphicsPerformance")] public PerformanceLevel? GraphicsPerformance { get; set; }

    /// <summary>
    /// Marker position as a fraction of the range, clamped to [0, 2] in OnParametersSet. Values
    /// above 1 mean the marker lies beyond MaxValue.
    /// </summary>
    double _markerValue;
    private IJSObjectReference? jsModule;
    /// <summary>
    /// Chosen once per instance. It is the element id the JavaScript module receives, and the base
    /// of the _svgsizelimiter and _svgcontainer ids.
    /// </summary>
    private string GraphContainerId = RandomString(30);
    /// <summary>
    /// Stays false until OnAfterRenderAsync has finished the JavaScript setup. Until then the
    /// content is hidden and the spinner is shown.
    /// </summary>
    private bool hasRendered;
    private bool isMarkerOverflow;

    /// <summary>
    /// Empty unless animation is active, so the dash and rotation changes then apply without a
    /// transition.
    /// </summary>
    private string TransitionStyle
    {
        get
        {
            return isAnimationActive ? "transition: " + AnimationTransitionDuration.ToString() + "ms ease-out;" : "";
        }
    }

    /// <summary>
    /// Subtracting half the stroke width from a 50% radius keeps the whole stroke inside the SVG
    /// box. The invariant culture makes sure CSS always gets '.' as the decimal separator.
    /// </summary>
    private static string GetRadius(double strokeWidth)
    {
        return "calc(50% - (" + strokeWidth.ToString(CultureInfo.InvariantCulture) + "em / 2))";
    }

    private static string GetStrokeWidth(double strokeWidth)
    {
        return strokeWidth.ToString(CultureInfo.InvariantCulture) + "em";
    }

    /// <summary>
    /// Sets the dash pattern to one full circumference (approximated with 3.14), then offsets it so
    /// only offsetPercentage × 0.75 percent of the circle stays visible. For example, offset 25
    /// gives a dashoffset of C/100 × (100 − 18.75), which shows 18.75% of the circle, a quarter of
    /// the 270-degree sweep. hasLeadingLineBreak only adds whitespace in front.
    /// </summary>
    private string GetRingStyle(double offsetPercentage, string lineBreak, bool hasLeadingLineBreak)
    {
        var strokeWidth = StrokeWidth.ToString(CultureInfo.InvariantCulture);
        return (hasLeadingLineBreak ? lineBreak : string.Empty)
            + TransitionStyle
            + lineBreak + "stroke-dasharray: calc((50% - (" + strokeWidth + "em / 2)) * 2 * 3.14);"
            + lineBreak + "stroke-dashoffset: calc(((50% - (" + strokeWidth + "em / 2))* 2 * 3.14) / 100 * (100 - "
            + offsetPercentage.ToString("F1", CultureInfo.InvariantCulture) + " * 0.75));";
    }

    /// <summary>
    /// Rotates a very short dash to the marker position. It turns 2.7 degrees per percent starting
    /// at 135 degrees, so _markerValue 0 gives 135deg, 0.5 gives 270deg and 1 gives 405deg. That is
    /// the same 270-degree sweep the rings use.
    /// </summary>
    private string GetMarkerStyle()
    {
        var rotation = (135d + 2.7 * (100d * _markerValue)).ToString(CultureInfo.InvariantCulture);
        // The marker dash is computed with 30% of the stroke width. Its visible length is 0.5 ×
        // 0.75 = 0.375% of that circumference.
        var markerStrokeWidth = (StrokeWidth * 0.3).ToString(CultureInfo.InvariantCulture);
        return TransitionStyle
            + MarkerLineBreak + "transform: rotate(" + rotation + "deg);"
            + MarkerLineBreak + "stroke-dasharray: calc((50% - (" + markerStrokeWidth + "em / 2)) * 2 * 3.14);"
            + MarkerLineBreak + "stroke-dashoffset: calc(((50% - (" + markerStrokeWidth + "em / 2))* 2 * 3.14) / 100 * (100 - 0.5 * 0.75)); ";
    }

    /// <summary>
    /// Sequence numbers are fixed per source position. Each branch uses its own numbers, so the
    /// diff can match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Adds Bootstrap's d-none to content elements until the first-render JavaScript setup is
        // done.
        var hiddenUntilRendered = hasRendered ? string.Empty : "d-none";
        // A title takes precedence: no top margin with a title, otherwise mt-2 when a marker is
        // active and mt-1 when it is not.
        var valueMarginClass = !string.IsNullOrEmpty(Title) ? "mt-0" : IsMarkerActive ? "mt-2" : "mt-1";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass + "  graph-container text-center position-relative");
        builder.AddAttribute(2, "id", GraphContainerId);
        builder.AddAttribute(3, ScopeAttribute);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "spinner-border " + (hasRendered ? "d-none" : string.Empty));
        builder.AddAttribute(6, "role", "status");
        builder.AddAttribute(7, ScopeAttribute);
        builder.AddMarkupContent(8, "<span class=\"visually-hidden\" " + ScopeAttribute + ">Loading...</span>");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(9, "h4");
            builder.AddAttribute(10, "class", "m-0 text-muted " + hiddenUntilRendered);
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddContent(12, Title);
            builder.CloseElement();
        }

        if (ValueDisplayOverride != double.MinValue)
        {
            builder.OpenElement(13, "h1");
            builder.AddAttribute(14, "class", "mb-0 " + valueMarginClass + " " + hiddenUntilRendered);
            builder.AddAttribute(15, ScopeAttribute);
            // ToString(ValueFormat) uses the current culture, unlike the CSS values, which are
            // formatted with the invariant culture.
            builder.AddContent(16, ValueDisplayOverride.ToString(ValueFormat));
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, ScopeAttribute);
            builder.AddContent(19, unitString);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(20, "h1");
            builder.AddAttribute(21, "class", "mb-0 " + valueMarginClass + " " + hiddenUntilRendered);
            builder.AddAttribute(22, ScopeAttribute);
            builder.AddContent(23, Value.ToString(ValueFormat));
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, ScopeAttribute);
            builder.AddContent(26, unitString);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The line appears when there is a description or an active marker. The marker value and
        // unit are added only when the marker is active and IsMarkerValueHidden is false.
        if (IsMarkerActive || !string.IsNullOrEmpty(MarkerDescription))
        {
            builder.OpenElement(27, "small");
            builder.AddAttribute(28, "class", hiddenUntilRendered + " text-muted");
            builder.AddAttribute(29, ScopeAttribute);
            builder.AddContent(30, MarkerDescription);
            if (IsMarkerActive)
            {
                if (!string.IsNullOrEmpty(MarkerDescription))
                {
                    // A non-breaking space separates the description from the marker value only
                    // when both are shown.
                    builder.AddMarkupContent(31, "<span " + ScopeAttribute + ">&nbsp;</span>");
                }
                if (!IsMarkerValueHidden)
                {
                    builder.AddContent(32, MarkerValue.ToString(ValueFormat));
                    builder.OpenElement(33, "span");
                    builder.AddAttribute(34, ScopeAttribute);
                    builder.AddContent(35, unitString);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // The max-only legend wins when both legend flags are set. Both legends wait for
        // hasRendered. This one prints a literal 0 as its lower bound and formats with
        // ValueFormat.
        if (IsMaxValueLegendShown && hasRendered)
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "small text-muted");
            builder.AddAttribute(38, ScopeAttribute);
            builder.AddContent(39, R["Graph_Range"]);
            builder.AddContent(40, ": 0-");
            builder.AddContent(41, MaxValue.ToString(ValueFormat));
            builder.AddContent(42, " ");
            builder.AddContent(43, unitString);
            builder.CloseElement();
        }
        else if (IsMinMaxValueLegendShown && hasRendered)
        {
            // Both bounds use LegendValueFormat when it is given, falling back to ValueFormat.
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "small text-muted");
            builder.AddAttribute(46, ScopeAttribute);
            builder.AddContent(47, R["Graph_Range"]);
            builder.AddContent(48, ": ");
            builder.AddContent(49, MinValue.ToString(LegendValueFormat ?? ValueFormat));
            builder.AddContent(50, " - ");
            builder.AddContent(51, MaxValue.ToString(LegendValueFormat ?? ValueFormat));
            builder.AddContent(52, " ");
            builder.AddContent(53, unitString);
            builder.CloseElement();
        }

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "position-absolute " + hiddenUntilRendered);
        builder.AddAttribute(56, ScopeAttribute);

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "id", GraphContainerId + "_svgsizelimiter");
        builder.AddAttribute(59, "class", "position-relative overflow-hidden");
        builder.AddAttribute(60, ScopeAttribute);

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "id", GraphContainerId + "_svgcontainer");
        builder.AddAttribute(63, "class", "position-absolute top-0 left-0");
        builder.AddAttribute(64, ScopeAttribute);

        builder.OpenElement(65, "svg");
        builder.AddAttribute(66, "class", "progress-ring");
        builder.AddAttribute(67, "width", "100%");
        builder.AddAttribute(68, "height", "100%");
        builder.AddAttribute(69, ScopeAttribute);

        builder.OpenElement(70, "circle");
        builder.AddAttribute(71, "class", "progress-ring__background");
        // Gets the complementary offset 100 − P×100. With the filled ring's P×100, the two visible
        // arcs add up to 75% of the circle. For P = 0.25 they are 56.25% and 18.75%.
        builder.AddAttribute(72, "style", GetRingStyle(100d - PercentageValue * 100d, RingLineBreak, true));
        builder.AddAttribute(73, "cx", "50%");
        builder.AddAttribute(74, "cy", "50%");
        builder.AddAttribute(75, "r", GetRadius(StrokeWidth));
        builder.AddAttribute(76, "stroke", "black");
        builder.AddAttribute(77, "stroke-width", GetStrokeWidth(StrokeWidth));
        builder.AddAttribute(78, "fill", "transparent");
        builder.AddAttribute(79, ScopeAttribute);
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n                    ");

        builder.OpenElement(81, "circle");
        builder.AddAttribute(82, "class", "progress-ring__actual-position");
        builder.AddAttribute(83, "style", GetRingStyle(PercentageValue * 100d, RingLineBreak, true));
        builder.AddAttribute(84, "cx", "50%");
        builder.AddAttribute(85, "cy", "50%");
        builder.AddAttribute(86, "r", GetRadius(StrokeWidth));
        builder.AddAttribute(87, "stroke", Color);
        builder.AddAttribute(88, "stroke-width", GetStrokeWidth(StrokeWidth));
        builder.AddAttribute(89, "fill", "transparent");
        builder.AddAttribute(90, ScopeAttribute);
        builder.CloseElement();

        // The marker is left out when its rounded position exceeds 1, that is, when it lies beyond
        // MaxValue.
        if (IsMarkerActive && !isMarkerOverflow)
        {
            // The two limit circles share the same dash style. A dark stroke is drawn first and a
            // translucent white one over it.
            builder.OpenElement(91, "circle");
            builder.AddAttribute(92, "class", "progress-ring__upperLimit");
            builder.AddAttribute(93, "cx", "50%");
            builder.AddAttribute(94, "cy", "50%");
            builder.AddAttribute(95, "r", GetRadius(StrokeWidth));
            builder.AddAttribute(96, "stroke", "rgba(0, 0, 0, 0.8)");
            builder.AddAttribute(97, "stroke-width", GetStrokeWidth(StrokeWidth));
            builder.AddAttribute(98, "fill", "transparent");
            builder.AddAttribute(99, "style", GetRingStyle(100d - _markerValue * 100d, MarkerLineBreak, false));
            builder.AddAttribute(100, ScopeAttribute);
            builder.CloseElement();

            builder.OpenElement(101, "circle");
            builder.AddAttribute(102, "class", "progress-ring__upperLimit");
            builder.AddAttribute(103, "cx", "50%");
            builder.AddAttribute(104, "cy", "50%");
            builder.AddAttribute(105, "r", GetRadius(StrokeWidth));
            builder.AddAttribute(106, "stroke", "rgba(255, 255, 255, 0.4)");
            builder.AddAttribute(107, "stroke-width", GetStrokeWidth(StrokeWidth));
            builder.AddAttribute(108, "fill", "transparent");
            builder.AddAttribute(109, "style", GetRingStyle(100d - _markerValue * 100d, MarkerLineBreak, false));
            builder.AddAttribute(110, ScopeAttribute);
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                    ");

            builder.OpenElement(112, "circle");
            builder.AddAttribute(113, "class", "progress-ring__marker");
            builder.AddAttribute(114, "cx", "50%");
            builder.AddAttribute(115, "cy", "50%");
            // Adding 0.3em to the stroke width makes the marker circle's radius 0.15em smaller and
            // its stroke wider than the rings'.
            builder.AddAttribute(116, "r", GetRadius(StrokeWidth + 0.3));
            builder.AddAttribute(117, "stroke", IsLimitDisplayedAsDisabled ? "var(--bs-gray-600)" : "white");
            builder.AddAttribute(118, "stroke-width", GetStrokeWidth(StrokeWidth + 0.3));
            builder.AddAttribute(119, "fill", "transparent");
            builder.AddAttribute(120, "style", GetMarkerStyle());
            builder.AddAttribute(121, ScopeAttribute);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs only once. It imports the module, hands it the container id and Scale, and then marks
    /// the component as rendered. StateHasChanged triggers the second render, which hides the
    /// spinner and shows the gauge and legends.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            jsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Eldatix.Mitedor.BrameNia.Blazor.Components/Graphs/GraphSemiCircular.razor.js");

            await jsModule.InvokeVoidAsync("InitiateCircularGraph", GraphContainerId, Scale);
            hasRendered = true;
            StateHasChanged();
        }
    }

    bool isAnimationActive;
    private static string RandomString(int length)
    {
        return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz", length)
            .Select(s => s[new Random().Next(s.Length)]).ToArray());
    }
    /// <summary>
    /// jsModule is still null if the first render never completed; in that case only base.Dispose
    /// runs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (jsModule != null)
        {
            try
            {
                // Asks the module to release what it set up for this container id before the
                // module reference itself is disposed.
                await jsModule.InvokeVoidAsync("DisposeCircularGraphResize", GraphContainerId);
                await jsModule.DisposeAsync();
            }
            catch (JSDisconnectedException ex)
            {
                // Disconnect and JavaScript errors during teardown are logged at Information
                // level, when that level is enabled, and not rethrown. base.Dispose is called in
                // every case.
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Information))
                {
                    Common.Logging.Log.Write(Common.Logging.LogLevel.Information, "JSDisconnectedException during DisposeAsync: {0}", ex.Message);
                }
            }
            catch (JSException ex)
            {
                if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Information))
                {
                    Common.Logging.Log.Write(Common.Logging.LogLevel.Information, "JSException during DisposeAsync: {0}", ex.Message);
                }
            }
        }
        base.Dispose();
    }

    protected override void OnParametersSet()
    {
        // Maps the marker into the 0–1 range and clamps it to [0, 2]. A marker below MinValue is
        // drawn at the start, and one beyond MaxValue keeps a value above 1.
        _markerValue = NumberOperations.SetBetween(NumberOperations.Map(MarkerValue, MinValue, MaxValue, 0, 1), 0, 2);
        // Rounding to four decimals tolerates tiny excess. A mapped 1.00004 still draws the
        // marker, while 1.0001 hides it.
        isMarkerOverflow = Math.Round(_markerValue, 4) > 1;

        // An explicit IsAnimationActive always wins. Otherwise a cascaded GraphicsPerformance of
        // Medium or higher turns animation on. If both are null, the previous setting is kept,
        // which starts as false.
        if (IsAnimationActive != null)
        {
            isAnimationActive = IsAnimationActive.Value;
        }
        else
        {
            if (GraphicsPerformance != null)
            {
                if (GraphicsPerformance >= PerformanceLevel.Medium)
                {
                    isAnimationActive = true;
                }
                else
                {
                    isAnimationActive = false;
                }
            }
        }
        // Recomputed here with the final MinValue and MaxValue, because the Value setter may have
        // run before either was assigned, or Value may not have changed at all.
        PercentageValue = NumberOperations.Map(NumberOperations.SetBetween(Value, MinValue, MaxValue), MinValue, MaxValue, 0, 1);

        base.OnParametersSet();
    }
}
