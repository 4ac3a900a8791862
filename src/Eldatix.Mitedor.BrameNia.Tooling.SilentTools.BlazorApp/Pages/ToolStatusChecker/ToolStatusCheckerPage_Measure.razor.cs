/*
 * Runs one step of a tool status check. On first render it starts the check on ToolCheck and
 * subscribes to two streams: the approved-hit counter and the raw hit stream. As hits arrive it
 * redraws three panels: a direction dial, a hit counter with a last-hit graph, and a force bar.
 * When the approved count reaches HitAmount it stops the check, waits one second and moves the
 * parent Multipage to its next step. JavaScript reports container resizes back through a
 * DotNetObjectReference, and these rescale the SVG dial. Every update reaches the screen by
 * calling StateHasChanged through InvokeAsyncWithCulture.
 */
using System.Reactive.Disposables;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Form;
using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Report;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.LocalGraph;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// Silent Tools tool check measurement page component
    /// </summary>
    public class ToolStatusCheckerPage_Measure : SubscribingComponent, IDisposable
    {
        [Inject]
        public required ToolCheckModule ToolCheck { get; set; }

        [Inject]
        public ICurrentToolService CurrentToolService { get; set; }

        [Inject]
        public INotificationService NotificationService { get; set; }

        [Inject]
        public IJSRuntime JS { get; set; }

        [CascadingParameter]
        public Multipage Parent { get; set; }
        private ElementReference DirectionGraphContainer;
        /// <summary>
        /// Number of approved hits needed before the page stops the check by itself; it is read
        /// from ToolCheckSettings on each use.
        /// </summary>
        public static int HitAmount => ToolCheckSettings.HitAmount;
        private bool isAnyHit = false;
        /// <summary>
        /// Created once on first render and handed to JavaScript so it can call UpdateCircleSize;
        /// released in Dispose.
        /// </summary>
        private DotNetObjectReference<ToolStatusCheckerPage_Measure> dotNetReference;

        private string circleToleranceString = string.Empty;
        private string circleHitDirectionString = string.Empty;

        /// <summary>
        /// Must match the id attribute set on the dial container in BuildRenderTree, because the
        /// same string is passed to observeContainerSize.
        /// </summary>
        private string DirectionGraphContainerId = "directionGraphContainer";
        /// <summary>
        /// Pixel size of the dial until JavaScript reports a real width; it drives the svg width
        /// and height, the circle geometry and both arc path strings.
        /// </summary>
        private int circleSize = 160;
        private int circleStrokeWidth = 4;
        private bool IsStarted = false;
        private int hitCount = 0;

        /// <summary>
        /// Upper end of the amplitude scale that the force bar maps onto 0–100 percent, with
        /// ToolCheckSettings.TriggerLevel as the lower end.
        /// </summary>
        double hitAmplitudeMaxValue = 180;

        IDisposable? subscriptions;
        /// <summary>
        /// Holds both subscriptions made in StartCheckAsync so StopCheckAsync and Dispose can drop
        /// them with one call.
        /// </summary>
        IDisposable? toolCheckSubscriptions;
        protected override void OnInitialized()
        {


            base.OnInitialized();
            // Next stays disabled on this step; the page advances itself through GoToNext once
            // enough approved hits arrive.
            Parent?.ButtonNextDisable();

            Parent?.FooterShow();

            // Builds the tolerance arc at the default size so the first render already has a path,
            // before JavaScript reports the container width.
            UpdateCircleToleranceString();

            ToolCheck.StateChangedEvent += ToolCheck_StateChangedEvent;
        }

        private void ToolCheck_StateChangedEvent(object? sender, EventArgs e)
        {
            // StateChangedEvent is raised by ToolCheck, so the re-render is sent through
            // InvokeAsyncWithCulture instead of calling StateHasChanged directly from the handler.
            InvokeAsyncWithCulture((Action)StateHasChanged);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // The check starts only after the first render, then the resize observer is
                // registered; later renders skip both.
                await StartCheckAsync();
                if (JS != null)
                {
                    dotNetReference ??= DotNetObjectReference.Create(this);
                    // Passes the reference, the callback name and the container id, so JavaScript
                    // can call UpdateCircleSize whenever the container changes size.
                    await JS.InvokeVoidAsync("observeContainerSize", dotNetReference, nameof(UpdateCircleSize), DirectionGraphContainerId);
                }
            }
        }

        [JSInvokable]
        public async void UpdateCircleSize()
        {
            if(JS is null) return;

            // Asks JavaScript for the widest edge of the captured container; -1 is treated as no
            // usable measurement.
            int outerCircleWidth = await JS.InvokeAsync<int>("getElementsWidestEdgeSizeByElementRef", DirectionGraphContainer);

            // Rebuilds both arcs and re-renders only when the size really changed. For example, a
            // report of 240 sets the svg to 240px, and the circle centre and radius follow in
            // BuildRenderTree.
            if(outerCircleWidth != -1 && circleSize != outerCircleWidth)
            {
                circleSize = outerCircleWidth;
                UpdateCircleToleranceString();
                UpdateCircleHitDirectionString();
                await InvokeAsyncWithCulture((Action)StateHasChanged);
            }
        }

        private void UpdateCircleToleranceString()
        {
            // The tolerance arc covers AngleSpan around AngleCenter, scaled to the current
            // circleSize and stroke width.
            circleToleranceString = SvgStringGenerator.GetArcDString_TargetAngle(circleSize, circleStrokeWidth, ToolCheck.AngleCenter, ToolCheck.AngleSpan);
        }

        private void UpdateCircleHitDirectionString()
        {
            // Passes circleStrokeWidth in the span position that the tolerance arc fills with
            // AngleSpan, so the hit marker is a short arc of fixed size at LastHitAngle.
            circleHitDirectionString = SvgStringGenerator.GetArcDString_TargetAngle(circleSize, circleStrokeWidth, ToolCheck.LastHitAngle, circleStrokeWidth);
        }

        /// <summary>
        /// CSS background class for the hit counter circle; any status not listed, including
        /// uninitialised ones, falls back to bg-dark.
        /// </summary>
        private string HitStatusColor
        {
            get
            {
                return ToolCheck.HitStatus switch
                {
                    ToolCheckHitStatus.HitDetected => "bg-hitDetected",
                    ToolCheckHitStatus.HitApproved => "bg-success",
                    ToolCheckHitStatus.HitNotApproved => "bg-danger",
                    ToolCheckHitStatus.Ready => "bg-primary",
                    _ => "bg-dark",
                };
            }
        }

        private string HitStatusString
        {
            get
            {
                return ToolCheck.HitStatus switch
                {
                    ToolCheckHitStatus.HitDetected => R["Measurement_HitDetected"],
                    ToolCheckHitStatus.HitApproved => R["Measurement_WithinTolerance"],
                    ToolCheckHitStatus.HitNotApproved => R["Measurement_NotWithinTolerance"],
                    ToolCheckHitStatus.Ready => R["StatusEnum_READY"],
                    _ => R["Common_NotReady"],
                };
            }
        }

        /// <summary>
        /// Only a hit outside the tolerance on either side gives text under the dial; every other
        /// status leaves the line empty.
        /// </summary>
        private string HitDirectionStatusString
        {
            get
            {
                return ToolCheck.HitDirectionStatus switch
                {
                    ToolCheckHitDirectionStatus.HitDetected =>  string.Empty,
                    ToolCheckHitDirectionStatus.WithinTolerance => string.Empty,
                    ToolCheckHitDirectionStatus.CCW_FromTolerance => R["Measurement_CCWFromTolerance"],
                    ToolCheckHitDirectionStatus.CW_FromTolerance => R["Measurement_CWFromTolerance"],
                    ToolCheckHitDirectionStatus.Ready => string.Empty,
                    _ => string.Empty,
                };
            }
        }

        /// <summary>
        /// Only force above or below tolerance gives text under the bar; every other status leaves
        /// it empty.
        /// </summary>
        private string HitForceStatusString
        {
            get
            {
                return ToolCheck.HitForceStatus switch
                {
                    ToolCheckHitForceStatus.HitDetected => string.Empty,
                    ToolCheckHitForceStatus.WithinTolerance => string.Empty,
                    ToolCheckHitForceStatus.OverTolerance => R["Measurement_TooHard"],
                    ToolCheckHitForceStatus.UnderTolerance => R["Measurement_TooWeak"],
                    ToolCheckHitForceStatus.Ready => string.Empty,
                    _ => string.Empty,
                };
            }
        }

        /// <summary>
        /// Bottom offset of the accepted band: MinimumAmplitude mapped from the
        /// TriggerLevel…hitAmplitudeMaxValue scale onto 0–100. Invariant "F3" keeps a '.' decimal
        /// separator in the CSS whatever the UI culture.
        /// </summary>
        private string hitAmplitudeMinAcceptedValueString
        {
            get
            {
                return NumberOperations.Map(ToolCheckSettings.MinimumAmplitude, ToolCheckSettings.TriggerLevel, hitAmplitudeMaxValue, 0, 100).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Band height as a percentage: the mapped maximum minus the mapped minimum, so the band
        /// runs from MinimumAmplitude up to MaximumAmplitude on the same scale as the indicator.
        /// </summary>
        private string hitAmplitudeAcceptedValueRangeString
        {
            get
            {
                return (NumberOperations.Map(ToolCheckSettings.MaximumAmplitude, ToolCheckSettings.TriggerLevel, hitAmplitudeMaxValue, 0, 100) 
                    - NumberOperations.Map(ToolCheckSettings.MinimumAmplitude, ToolCheckSettings.TriggerLevel, hitAmplitudeMaxValue, 0, 100)).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Indicator position for the last hit: its amplitude mapped onto the same 0–100 scale,
        /// then passed through SetBetween with bounds 0 and 100 before formatting.
        /// </summary>
        private string hitForceString
        {
            get
            {
                return NumberOperations.SetBetween(NumberOperations.Map(ToolCheck.LastHitAmplitude, ToolCheckSettings.TriggerLevel, hitAmplitudeMaxValue, 0, 100), 0, 100).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The module is started before subscribing, and hitCount is reset after subscribing;
        /// IsStarted turns the spinner on in the next render.
        /// </summary>
        private async Task StartCheckAsync()
        {
            await ToolCheck.StartToolCheckAsync();

            toolCheckSubscriptions = new CompositeDisposable(
                ToolCheck.CurrentMeasurement.HitDetectedNumber.Subscribe(ApprovedHitDetected_OnNext),
                ToolCheck.HitDetected.Subscribe(HitDetected_OnNext)
            );

            hitCount = 0;
            IsStarted = true;
            await InvokeAsyncWithCulture((Action)StateHasChanged);
        }

        /// <summary>
        /// IsStarted is cleared first so the spinner stops, then the subscriptions are disposed so
        /// no late hit callback changes hitCount or the graph during the one-second wait.
        /// </summary>
        private async Task StopCheckAsync()
        {

            IsStarted = false;

            toolCheckSubscriptions?.Dispose();

            // give a delay for any unknown delay coming from backend that will attempt to write on UI.
            await Task.Delay(1000);

            // Stops the module and only then hands control to the parent, so the next step begins
            // after the check has ended.
            await ToolCheck.StopToolCheckAsync(false);
            Parent?.GoToNext();
        }

        /// <summary>
        /// Receives the running count of approved hits. The count is rendered first, so with
        /// HitAmount 5 the fifth hit shows 5/5 before StopCheckAsync runs; "&gt;=" also stops on
        /// any count beyond the target.
        /// </summary>
        private async void ApprovedHitDetected_OnNext(int count)
        {
            hitCount = count;

            await InvokeAsyncWithCulture((Action)StateHasChanged);

            if (hitCount >= HitAmount)
            {
                await StopCheckAsync();
            }

            await InvokeAsyncWithCulture((Action)StateHasChanged);
        }

        /// <summary>
        /// Handles each raw hit, whatever its count argument, and marks that a hit has been seen so
        /// the dial marker, arrow and force indicator start to render.
        /// </summary>
        private async void HitDetected_OnNext(int count)
        {
            this.isAnyHit = true;

            // The point count comes from channel 0, so LastHitSamples[1] must hold at least as
            // many samples; each index becomes a point one millisecond apart.
            ResampledPoint[] points = new ResampledPoint[ToolCheck.LastHitSamples[0].Length];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new ResampledPoint(TimeSpan.FromMilliseconds(i), 2);
                points[i].Data[0] = ToolCheck.LastHitSamples[0][i];
                points[i].Data[1] = ToolCheck.LastHitSamples[1][i];
            }
            // A new ResampledLineData per hit; because BuildRenderTree keys the graph on DataLast,
            // each hit replaces the graph component instead of updating it.
            DataLast = new ResampledLineData(points, dataSeriesMetadataLast);

            UpdateCircleHitDirectionString();

            await InvokeAsyncWithCulture((Action)StateHasChanged);
        }

        #region Graph
        /// <summary>
        /// Series indices 0 and 1 match Data[0] and Data[1] filled from the two sample channels in
        /// HitDetected_OnNext.
        /// </summary>
        readonly DataseriesMetadata[] dataSeriesMetadataLast =
        [
            new DataseriesMetadata(0, "X Last", new ReportColor(115, 100, 75)),
            new DataseriesMetadata(1, "Y Last", new ReportColor(160, 140, 100))
        ];
        /// <summary>
        /// Stays null until the first hit, so the graph is first rendered with no data.
        /// </summary>
        public ResampledLineData? DataLast { get; set; }
        #endregion

        public async override void Dispose()
        {
            if (JS is not null)
            {
                // The JavaScript call is not awaited; the reference is disposed right after.
                _ = JS.InvokeVoidAsync("addDisposedDotNetObject", dotNetReference);
            }
            dotNetReference?.Dispose();

            if (ToolCheck != null)
            {
                ToolCheck.StateChangedEvent -= ToolCheck_StateChangedEvent;
                // Because of this await, disposal of the subscriptions and base.Dispose run only
                // after the LED call completes.
                await ToolCheck.SetLedColorAsync(ColorName.Off);
            }
            subscriptions?.Dispose();
            toolCheckSubscriptions?.Dispose();

            base.Dispose();
        }

        #region Layout
        /// <summary>
        /// Sequence numbers are fixed literals grouped by panel (0–3 frame, 10–48 direction, 60–92
        /// measurements, 100–122 force). The renderer diffs by these numbers, so each source
        /// position must keep its own constant value, including inside the conditional blocks.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<HelpSlideStandAlone>(0);
            builder.AddComponentParameter(1, "InfoURL", "toolcheck/measure");
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "toolCheckerPage w-100 h-100 pb-3");

            // Direction
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "left");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "titleGraphStatusContainer");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "d-grid justify-content-center");
            builder.OpenElement(16, "b");
            AddLabelWithInfo(builder, 17, "toolcheck/info/measure/direction", R["Measurement_Direction"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "id", DirectionGraphContainerId);
            builder.AddAttribute(22, "class", "position-relative m-auto directionGraphContainer");
            // Captures the container that UpdateCircleSize measures through JavaScript.
            builder.AddElementReferenceCapture(23, value => DirectionGraphContainer = value);

            builder.OpenElement(24, "svg");
            builder.AddAttribute(25, "class", "position-absolute");
            builder.AddAttribute(26, "style", $"width: {circleSize}px; height: {circleSize}px; ");

            builder.OpenElement(27, "circle");
            builder.AddAttribute(28, "class", "hitDirectionBackground");
            builder.AddAttribute(29, "cx", (object)(circleSize / 2d));
            builder.AddAttribute(30, "cy", (object)(circleSize / 2d));
            // The radius subtracts half the stroke so the ring stays inside the svg box: size 160
            // with stroke 4 gives centre 80 and radius 78.
            builder.AddAttribute(31, "r", (object)(circleSize / 2d - circleStrokeWidth / 2d));
            builder.AddAttribute(32, "stroke-width", $"{circleStrokeWidth}px");
            builder.CloseElement();

            builder.OpenElement(33, "path");
            builder.AddAttribute(34, "class", "directionTolerance");
            // The tolerance arc stays green until the first hit, then turns green or red according
            // to IsLastHitAngleApproved.
            builder.AddAttribute(35, "fill", "var(" + (!isAnyHit || ToolCheck.IsLastHitAngleApproved ? "--bs-success" : "--bs-danger") + ")");
            builder.AddAttribute(36, "d", circleToleranceString);
            builder.CloseElement();

            // The hit marker is drawn only after a hit has been seen and its arc path has been
            // built.
            if (!string.IsNullOrEmpty(circleHitDirectionString) && isAnyHit)
            {
                builder.OpenElement(37, "path");
                builder.AddAttribute(38, "class", "directionHit");
                builder.AddAttribute(39, "d", circleHitDirectionString);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(circleHitDirectionString) && isAnyHit)
            {
                // The angle is reduced modulo 360 and written with invariant "F5" for the CSS
                // rotate; C# keeps the sign, so -30 stays -30 degrees.
                string angle = (ToolCheck.LastHitAngle % 360d).ToString("F5", System.Globalization.CultureInfo.InvariantCulture);
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", " position-absolute hitDirectionArrowContainer");
                builder.AddAttribute(42, "style", "transform: translate(-50%, -50%) rotate(" + angle + "deg);");
                builder.AddMarkupContent(43, "<span class=\"material-icons\">arrow_downward</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "d-grid justify-content-center");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "text-muted text-center");
            builder.AddContent(48, HitDirectionStatusString);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Measurements
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "center");
            builder.AddMarkupContent(62, "<div class=\"do-not-remove\"></div>");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "titleGraphStatusContainer align-content-center justify-content-center");
            builder.OpenElement(65, "b");
            AddLabelWithInfo(builder, 66, "toolcheck/info/measure/measurements", R["Measurement_Measurements"]);
            builder.CloseElement();

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "text-center");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "hitOutputContainer m-auto " + HitStatusColor);
            builder.OpenElement(71, "div");
            // Spinner animates only between StartCheckAsync and StopCheckAsync.
            builder.AddAttribute(72, "class", "spinner " + (IsStarted ? "active" : string.Empty));
            builder.CloseElement();
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "d-grid text-dark hitOutputTextPlacement");
            builder.AddMarkupContent(75, "<div class=\"dot-not-remove\"></div>");
            builder.OpenElement(76, "h1");
            builder.AddAttribute(77, "class", "m-0");
            // Shows progress such as "3/5", with the target taken from HitAmount.
            builder.AddContent(78, hitCount);
            builder.AddContent(79, "/");
            builder.AddContent(80, HitAmount);
            builder.CloseElement();
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "w-100 text-center text-dark small");
            builder.AddContent(83, R["Common_Hits"].ToString().ToLower());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "text-muted text-center");
            builder.AddContent(86, (string)R[HitStatusString]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "d-grid align-content-start justify-content-center");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "graphContainer");
            builder.OpenComponent<GraphResampledLine>(91);
            builder.AddComponentParameter(92, "Data", DataLast);
            // Keying on the data instance makes the renderer rebuild GraphResampledLine for each
            // new hit.
            builder.SetKey(DataLast);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Force
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "right");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "titleGraphStatusContainer");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "d-grid justify-content-center");
            builder.OpenElement(106, "b");
            AddLabelWithInfo(builder, 107, "toolcheck/info/measure/force", R["Measurement_Force"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "amplitudeGraphContainer");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "amplitudeGraph position-relative h-100");
            builder.OpenElement(112, "div");
            // Same colour rule as the direction arc: green before any hit, then green or red
            // according to IsLastHitAmplitudeApproved.
            builder.AddAttribute(113, "class", "graphBgWithinTolerance " + (!isAnyHit || ToolCheck.IsLastHitAmplitudeApproved ? "bg-success" : "bg-danger"));
            // Both percentages come from the shared mapping, so the band sits between the mapped
            // minimum and maximum amplitudes.
            builder.AddAttribute(114, "style", "height: " + hitAmplitudeAcceptedValueRangeString + "%; bottom: " + hitAmplitudeMinAcceptedValueString + "%");
            builder.CloseElement();
            // The indicator line appears only once a hit has produced a LastHitAmplitude to show.
            if (isAnyHit)
            {
                builder.OpenElement(115, "div");
                builder.AddAttribute(116, "class", "graphIndicator position-absolute");
                builder.AddAttribute(117, "style", "bottom: " + hitForceString + "%;");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "d-grid justify-content-center");
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "text-muted text-center");
            builder.AddContent(122, HitForceStatusString);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps the label in a region so its inner sequence numbers 0–6 do not clash with the
        /// caller's numbering; callers pass 17, 66 and 107.
        /// </summary>
        private static void AddLabelWithInfo(RenderTreeBuilder builder, int sequence, string filePath, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<LabelWithInfo>(0);
            builder.AddComponentParameter(1, "FilePath", filePath);
            builder.AddComponentParameter(2, "Text", text);
            builder.AddComponentParameter(3, "IsFullWidth", false);
            builder.AddComponentParameter(4, "IsCenter", true);
            builder.AddComponentParameter(5, "IsTextMuted", false);
            builder.AddComponentParameter(6, "IsTextUppercase", true);
            builder.CloseComponent();
            builder.CloseRegion();
        }
        #endregion
    }
}
