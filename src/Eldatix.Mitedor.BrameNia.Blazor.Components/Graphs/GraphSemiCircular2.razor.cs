/*
 * Draws a gauge as SVG: a full background arc, a coloured arc of the same path whose visible
 * length follows the current value, and an optional value label. RecalculateSetup does all the
 * work. It runs on initialization and on every parameter set. Each time, it resets the current
 * value and range from the Initial* parameters, recomputes the arc geometry and view box, and
 * re-subscribes to ValueObservable. Incoming values only change the dash length and trigger a
 * re-render. BuildRenderTree reads the cached strings and numbers, and Dispose releases the
 * subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common.Math;
using System;
using System.Globalization;
using System.Reactive.Linq;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Graphs
{
    public class GraphSemiCircular2 : SubscribingComponent
    {
        #region Fields

        [Parameter]
        public double InitialValue { get; set; }

        [Parameter]
        public double InitialMinValue { get; set; }

        /// <summary>
        /// With the default minimum of 0, this gives a value range of 0 to 1.
        /// </summary>
        [Parameter] 
        public double InitialMaxValue { get; set; } = 1;

        [Parameter]
        public IObservable<double>? ValueObservable {get;set;}

        [Parameter]
        public double StrokeWidth { get; set; } = 1;

        [Parameter]
        public double FontSize { get; set; } = 1;

        /// <summary>
        /// RecalculateSetup clamps this to 0..360; the remaining degrees form a gap centred at the
        /// bottom, so 270 leaves a 90 degree opening.
        /// </summary>
        [Parameter]
        public double TotalArcDegrees { get; set; } = 270;

        [Parameter]
        public string Unit { get; set; } = string.Empty;

        [Parameter]
        public string NumberFormat { get; set; } = "F2";

        [Parameter]
        public string Color { get; set; } = ColorGenerator.GenerateDistinctColors(1,0.7,0.5, 0)[0];

        [Parameter]
        public string BackColor { get; set; } = "black";

        [Parameter]
        public bool IsValueTextVisible { get; set; } = true;

        /// <summary>
        /// Low and Medium throttle incoming values; High or no cascaded value passes every value
        /// through.
        /// </summary>
        [CascadingParameter(Name ="GraphicsPerformance")]
        public PerformanceLevel? GraphicsPerformance { get; set; }

        private string path = string.Empty;

        private double currentValue;
        private double currentMinValue;
        private double currentMaxValue;

        private double viewBoxStartX;
        private double viewBoxStartY;

        private double viewBoxWidth;
        private double viewBoxHeight;

        /// <summary>
        /// Used as the gap of the dash pattern, so only one dash of the current length is ever
        /// visible on the path.
        /// </summary>
        private double strokeDashArrayMaxLength;
        private double strokeDashArrayCurrentValue;

        private double textX;
        private double textY;
        private double textFontSize;

        private IDisposable? valueSubscription;

        /// <summary>
        /// Length of the arc along the stroke centre line, which the value fraction is scaled
        /// against.
        /// </summary>
        private double totalLength;
        #endregion


        private string GetViewBoxString()
{
            return $"{viewBoxStartX.ToString(CultureInfo.InvariantCulture)} " +
                $"{viewBoxStartY.ToString(CultureInfo.InvariantCulture)} " +
                $"{viewBoxWidth.ToString(CultureInfo.InvariantCulture)} " +
                $"{viewBoxHeight.ToString(CultureInfo.InvariantCulture)}";
        }

        private string GetStrokeWidthString()
        {
            return StrokeWidth.ToString(CultureInfo.InvariantCulture);
        }

        private string GetStrokeDashArrayString()
        {
            return strokeDashArrayCurrentValue.ToString(CultureInfo.InvariantCulture) + " " + strokeDashArrayMaxLength.ToString(CultureInfo.InvariantCulture);
        }

        private string GetValueString()
        {
            // Uses the UI culture for the label, and TrimEnd drops the trailing space when Unit is
            // empty.
            return (currentValue.ToString(NumberFormat, AppCultureProp.UICulture) + " " + Unit).TrimEnd();
        }

        private string GetTextFontSizeString()
        {
            // Formatted with NumberFormat, so the default "F2" and a FontSize of 1 give "1.00px".
            return textFontSize.ToString(NumberFormat, CultureInfo.InvariantCulture) + "px";
        }

        /// <summary>
        /// Recalculate the arc path, the values that must not be recalculated every frame
        /// </summary>
        private void RecalculateSetup()
        {
            if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Debug))
            {
                Common.Logging.Log.Write(Common.Logging.LogLevel.Debug, "Graph semi circular 2 {0}", nameof(RecalculateSetup));
            }
            currentMinValue = InitialMinValue;
            currentMaxValue = InitialMaxValue;
            currentValue = InitialValue;

            textFontSize = FontSize;
            // r = 50 places the circle in a 100 by 100 box. The stroke centre line is pulled in by
            // half the stroke so its outer edge touches the box; StrokeWidth 10 gives strokeRadius
            // 45.
            double arcDegrees = NumberOperations.SetBetween(TotalArcDegrees, 0d, 360d);
            double r = 50;
            double strokeRadius = r - StrokeWidth / 2;
            bool largeArcFlag = arcDegrees >= 180d;

            // Half of the bottom gap, measured from straight down to each endpoint; 270 degrees
            // gives 45.
            double bottomDegreesTotal = (360 - arcDegrees) / 2;
            int lenSignModifier = 1;
            if(!largeArcFlag)
            {
                lenSignModifier *= -1;
            }

            // For 270 degrees and strokeRadius 45: 45 * 2 * pi * 0.75 ≈ 212.06.
            totalLength = strokeRadius * 2 * Math.PI * (arcDegrees) / 360d;

            // The endpoints are symmetric about x = 50. For 45 degrees and strokeRadius 45: startX
            // ≈ 18.18, endX ≈ 81.82, and both sit at y ≈ 81.82, below the centre because SVG y
            // grows downward.
            double startX = r - (Math.Sin(bottomDegreesTotal * Math.PI / 180) * strokeRadius);
            double endX = r + (Math.Sin(bottomDegreesTotal * Math.PI / 180) * strokeRadius);

            // At 360 degrees the endpoints coincide, and SVG skips an arc whose endpoints are
            // identical, so they are nudged apart.
            if (bottomDegreesTotal == 0)
            {// start draw min and end draw max
                startX -= 0.00001; //avoid { 360, 360} degress error, close the circle
                endX += 0.00001;
            }

            // An arc of 180 degrees or more passes the leftmost and rightmost points of the
            // circle, so the full width is used; a smaller arc only spans its chord plus the
            // stroke's horizontal reach at the ends.
            if (largeArcFlag) 
            {
                viewBoxStartX = 0;
                viewBoxWidth = r * 2;
            }
            else
            {
                viewBoxStartX = startX - (StrokeWidth/2) * Math.Sin(bottomDegreesTotal * Math.PI / 180);
                viewBoxWidth = (endX - startX) + StrokeWidth * Math.Sin(bottomDegreesTotal * Math.PI / 180);
            }

            // viewBoxStartY stays 0, so the box starts at the top of the circle. The sign modifier
            // picks the outer stroke edge below the centre for large arcs and the inner edge for
            // small ones. For 270 degrees and stroke 10: 50 + 50 * 0.7071 ≈ 85.36.
            viewBoxHeight = r + (strokeRadius + StrokeWidth / 2 * lenSignModifier) * Math.Cos(bottomDegreesTotal * Math.PI / 180);
            double starty = r + strokeRadius * Math.Cos(bottomDegreesTotal * Math.PI / 180);

            textX = r;
            // The label goes at the circle centre when at least one font size of room remains
            // below it; otherwise it is centred vertically in the box.
            if (viewBoxHeight > r + textFontSize)
            {
                textY = r;
            }
            else
            {
                textY = viewBoxHeight / 2;
            }

            strokeDashArrayMaxLength = totalLength;
            // The value is clamped into min..max, turned into a fraction and scaled to the arc.
            // Min 0, max 100, value 25 and length 212.06 give a dash of about 53.01.
            strokeDashArrayCurrentValue = NumberOperations.SetBetween(totalLength * (NumberOperations.SetBetween(currentValue, currentMinValue, currentMaxValue) - currentMinValue) / (currentMaxValue - currentMinValue), 0d, totalLength);

            // Sweep flag 1 draws clockwise in SVG coordinates, from the bottom-left endpoint over
            // the top, so the value arc fills from the left.
            path = $"M {startX.ToString(CultureInfo.InvariantCulture)} {starty.ToString(CultureInfo.InvariantCulture)} " +
                $"A {strokeRadius.ToString(CultureInfo.InvariantCulture)} {strokeRadius.ToString(CultureInfo.InvariantCulture)} " +
                $"0 {(largeArcFlag ? 1 : 0)} " +
                $"1 {endX.ToString(CultureInfo.InvariantCulture)} {starty.ToString(CultureInfo.InvariantCulture)}";

            // This runs on every parameter set, so the previous subscription must be released
            // first; otherwise old observables would keep writing the value.
            valueSubscription?.Dispose();
            var sampleSource = ValueObservable;
            // Sample emits only the latest value once per interval, at most 15 or 30 updates per
            // second.
            switch (GraphicsPerformance) {
                case PerformanceLevel.Low:
                    sampleSource = sampleSource?.Sample(TimeSpan.FromSeconds(1.0 / 15));
                    break;
                case PerformanceLevel.Medium:
                    sampleSource = sampleSource?.Sample(TimeSpan.FromSeconds(1.0 / 30));
                    break;
                case PerformanceLevel.High:
                    break;
            };
            // Only the value and dash length change here, reusing totalLength and the range cached
            // above. The re-render goes through InvokeAsyncWithCulture because the observable may
            // emit outside the renderer's context.
            valueSubscription = sampleSource?.Subscribe(newValue => {
                    currentValue = newValue;
                    strokeDashArrayCurrentValue = NumberOperations.SetBetween(totalLength * (NumberOperations.SetBetween(currentValue, currentMinValue, currentMaxValue) - currentMinValue) / (currentMaxValue - currentMinValue), 0d, totalLength);
                    InvokeAsyncWithCulture(StateHasChanged);
                });
        }

        protected override void OnInitialized()
        {
            if (Common.Logging.Log.CheckLogLevel(Common.Logging.LogLevel.Debug))
            {
                Common.Logging.Log.Write(Common.Logging.LogLevel.Debug, "Graph semi circular 2 {0}", nameof(OnInitialized));
            }
            // Blazor calls OnParametersSet after OnInitialized, so the setup runs twice on first
            // render.
            RecalculateSetup();            

            base.OnInitialized();
        }

        protected override void OnParametersSet()
        {
            RecalculateSetup();

            base.OnParametersSet();
        }

        public override void Dispose()
        {
            valueSubscription?.Dispose();
            base.Dispose();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "semiCircularGraph-container border border-0 border-primary");

            builder.OpenElement(2, "svg");
            builder.AddAttribute(3, "viewBox", GetViewBoxString());
            builder.AddAttribute(4, "width", "100%");
            builder.AddAttribute(5, "height", "100%");
            builder.AddAttribute(6, "preserveAspectRatio", "xMidYMid meet");

            // Background arc
            builder.OpenElement(7, "path");
            // The background and value arcs share the same path, so the value arc draws exactly
            // over the background.
            builder.AddAttribute(8, "d", path);
            builder.AddAttribute(9, "fill", "none");
            builder.AddAttribute(10, "stroke", "black");
            builder.AddAttribute(11, "stroke-width", GetStrokeWidthString());
            builder.CloseElement();

            // Value arc
            builder.OpenElement(13, "path");
            builder.AddAttribute(14, "d", path);
            builder.AddAttribute(15, "fill", "none");
            builder.AddAttribute(16, "stroke", Color);
            builder.AddAttribute(17, "stroke-width", GetStrokeWidthString());
            // The dash pattern of current length followed by a full-length gap shows only the
            // leading part of the arc.
            builder.AddAttribute(18, "stroke-dasharray", GetStrokeDashArrayString());
            builder.CloseElement();

            if (IsValueTextVisible)
            {
                builder.OpenElement(19, "text");
                builder.AddAttribute(20, "fill", "white");
                builder.AddAttribute(21, "x", textX);
                builder.AddAttribute(22, "y", textY);
                builder.AddAttribute(23, "font-size", GetTextFontSizeString());
                // Middle anchoring plus central baseline centres the label on textX, textY.
                builder.AddAttribute(24, "text-anchor", "middle");
                builder.AddAttribute(25, "alignment-baseline", "central");
                builder.AddContent(26, GetValueString());
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
