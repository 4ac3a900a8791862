/*
 * Turns a stream of temperature readings from the current tool's chosen sensor into a stability
 * verdict and a drawn trend curve for one page of a multipage tool check. Each reading goes
 * through the Temperature setter, which first runs a derivative-based prediction over a long
 * history and then a block-averaged trend estimate. That estimate sets the predicted temperature,
 * the trend flags and the curve position through TemperatureDifference. The result enables or
 * disables the parent's next button and asks for a re-render, and BuildRenderTree then reads these
 * shared fields to draw the spinners, the SVG curve, the status circle and the texts.
 */
using System.Collections.Generic;
using System.Linq;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System;
using static Eldatix.Mitedor.Common.Math.NumberOperations;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    public class ToolStatusCheckerPage_Temperature : SubscribingComponent
    {
        /// <summary>
        /// Receives a next-button enable or disable after every reading; the null-conditional calls
        /// let the page run without a cascading Multipage.
        /// </summary>
        [CascadingParameter] public Shared.Multipage.Multipage Parent { get; set; }
        [Inject] private ISettingsManager settingsManager { get; set; }
        [Inject] private ICurrentToolService CurrentToolService { get; set; }

        private const string DoNotRemoveMarkup = "<div class=\"DoNotRemove\"></div>";
        private const string SpinnerMarkup = "<div class=\"spinner-grow mx-1 text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>";

        private double _temperature;
        /// <summary>
        /// Each assignment runs CalculateTempData and then AddTemperatureData, in that order; the
        /// render shows _temperature as the current value.
        /// </summary>
        private double Temperature
        {
            get => _temperature;
            set
            {
                _temperature = value;
                CalculateTempData(value);
                AddTemperatureData(value);
            }
        }

        /// <summary>
        /// Starts at 50, the neutral middle of the 0 to 100 curve range, which the setter would
        /// record as a trend entry of 0.
        /// </summary>
        private double _temperatureDiff = 50;
        private double TemperatureDifference
        {
            get => _temperatureDiff;
            set
            {
                _temperatureDiff = value;
                // Stores 50 minus the value, so a value of 30 records +20 and a value of 70
                // records -20; only the last 10 entries are kept.
                temperatureDiffHistory.Add((value - 50) * -1);
                if (temperatureDiffHistory.Count > 10)
                {
                    temperatureDiffHistory.RemoveAt(0);
                }

                // A single entry cannot be split into two halves, so the trend flags keep their
                // previous values until there are two.
                if (temperatureDiffHistory.Count < 2) return;

                // Integer division splits the history: with 10 entries the first 5 are compared to
                // the last 5, and with 3 entries the first 1 is compared to the last 2.
                var weight = temperatureDiffHistory.Count / 2;
                var firstTwoItems = temperatureDiffHistory.Slice(0, weight);
                var lastTwoItems = temperatureDiffHistory.Skip(weight);
                var firstTwoAverage = firstTwoItems.Average();
                var lastTwoAverage = lastTwoItems.Average();

                isTempTrendRaising = false;
                isTempTrendFalling = false;
                // A flag is set only when the overall average and the half-to-half change agree in
                // sign by more than 1. For example, history [2, 4] averages 3 and 4 > 2 + 1, so
                // the trend is raising.
                if (temperatureDiffHistory.Average() > 0)
                {
                    isTempTrendRaising = lastTwoAverage > firstTwoAverage + 1 ? true : false;
                }
                else if (temperatureDiffHistory.Average() < 0)
                {
                    isTempTrendFalling = lastTwoAverage < firstTwoAverage - 1 ? true : false;
                }
            }
        }

        private bool isTempTrendRaising = false;
        private bool isTempTrendFalling = false;
        /// <summary>
        /// Lower bound on the absolute averaged second derivative; below it the time until flat is
        /// taken as predictionTime instead of dividing by a near-zero value.
        /// </summary>
        private double terskel = 0.0022;
        private int predictionTime = 20;
        private List<double> tempHistory = new List<double>();
        private List<double> secondDerivativeHistory = new List<double>();
        private ToolCheckTemperatureState temperatureTrend = new ToolCheckTemperatureState();
        /// <summary>
        /// Inclusive bounds that the predicted temperature must fall within before the page counts
        /// as within tolerance.
        /// </summary>
        private static int tempMin = 15;
        private static int tempMax = 45;
        /// <summary>
        /// Multiplies the block-average trend to extrapolate the predicted temperature in
        /// AddTemperatureData.
        /// </summary>
        private static double tempPredictionScaleValue = 60;
        private double predictedTemperature = 0.0;
        private double? NewPredictedTemperature;
        private bool isTemperatureWithinTolerance = false;

        private double combinedPredictedTemperature
        {
            get => predictedTemperature;
        }

        private double currentTimeUntilFlatFirstDerivative;
        private double currentAbsSecondDerivativeAverage;

        private List<double> temperatureDiffHistory = new List<double>();
        private List<double> realTimeTempBuffer = new List<double>();
        private List<double> realTimeTempForMovingAverage = new List<double>();
        private (double? previousValue, double? currentValue) temperaturePreviousAndCurrent;
        private List<double> varianceHistory = new List<double>();
        private List<double> longVsShortHistoryList = new List<double>();
        private double currentTemperatureTrend;
        double smallAverage = 0.0;

        private void CalculateTempData(double temp)
        {

            tempHistory.Add(temp);
            // Caps the history at the newest 400 readings.
            if (tempHistory.Count > 400)
            {
                tempHistory.RemoveAt(0);
            }

            // Step 0, basic values
            double SECONDS_BETWEEN_TEMPERATURE_MEASUREMENTS_FOR_PROTOTYPE = 12.5;
            var historyLength = tempHistory.Count;
            var AVERAGE_LENGTH = 24;
            var DISTANCE_BACK = 12;
            // Works out to (1 / 12.5) * 12 = 0.96, so a difference of 0.48 between two averaged
            // windows gives a first derivative of 0.5.
            var FIRST_DERIVATIVE_NORMALIZER = (1.0 / SECONDS_BETWEEN_TEMPERATURE_MEASUREMENTS_FOR_PROTOTYPE) * DISTANCE_BACK;

            // Needs 24 + 12 * 4 = 72 readings. With exactly 72, the four 24-reading windows start
            // at indexes 12, 24, 36 and 48, each 12 readings after the one before.
            if (tempHistory.Count < AVERAGE_LENGTH + DISTANCE_BACK * 4) return;

            // Step 1, First Derivative
            (double first, double second, double third, double fourth) averagedTemps = (
                tempHistory.Slice(historyLength - AVERAGE_LENGTH - (DISTANCE_BACK * 3), AVERAGE_LENGTH).Average(), // earliest
                tempHistory.Slice(historyLength - AVERAGE_LENGTH - (DISTANCE_BACK * 2), AVERAGE_LENGTH).Average(),
                tempHistory.Slice(historyLength - AVERAGE_LENGTH - DISTANCE_BACK, AVERAGE_LENGTH).Average(),
                tempHistory.Slice(historyLength - AVERAGE_LENGTH, AVERAGE_LENGTH).Average() // latest
            );

            (double first, double second) firstDerivativeAverages = (
                (averagedTemps.second - averagedTemps.first) / FIRST_DERIVATIVE_NORMALIZER, // earliest
                (averagedTemps.fourth - averagedTemps.third) / FIRST_DERIVATIVE_NORMALIZER  // latest
            );

            // Step 2, Second Derivative

            double secondDerivative = (firstDerivativeAverages.second - firstDerivativeAverages.first) / (FIRST_DERIVATIVE_NORMALIZER * 2);

            // When the second derivative has the same sign as the latest slope, or either is zero,
            // the last stored value is repeated instead of the new one. Only values that oppose
            // the slope, meaning it is flattening, enter the history.
            if (secondDerivative * firstDerivativeAverages.second >= 0)
            {
                if (secondDerivativeHistory.Count > 0)
                {
                    secondDerivativeHistory.Add(secondDerivativeHistory.Last());
                }
            }
            else
            {
                secondDerivativeHistory.Add(secondDerivative);
            }

            // Keeps at most 12 second-derivative values for the average.
            if (secondDerivativeHistory.Count > DISTANCE_BACK)
            {
                secondDerivativeHistory.RemoveAt(0);
            }

            // No prediction is possible until at least one opposing second derivative has been
            // seen.
            if (secondDerivativeHistory.Count == 0) return;

            // Step 3, Predicted Temperature
            var averagedSecondDerivative = secondDerivativeHistory.Average();
            double timeUntilFlatFirstDerivative;
            if (Math.Abs(averagedSecondDerivative) < terskel)
            {
                timeUntilFlatFirstDerivative = predictionTime;
            }
            else
            {
                // Solves slope + t * curvature = 0 for t, the time at which the slope reaches
                // zero. For example, a slope of 0.5 and an averaged second derivative of -0.05
                // give t = 10, and the prediction becomes the latest window average plus 10 * 0.5,
                // that is, 5 degrees above it.
                timeUntilFlatFirstDerivative = (-1 * firstDerivativeAverages.second) / averagedSecondDerivative;
            }

            // Step 4, Publish the new Predicted Temperature
            NewPredictedTemperature = averagedTemps.fourth + (timeUntilFlatFirstDerivative * firstDerivativeAverages.second);


            // Debug values
            currentTimeUntilFlatFirstDerivative = timeUntilFlatFirstDerivative;
            currentAbsSecondDerivativeAverage = Math.Abs(averagedSecondDerivative);
        }

        private void AddTemperatureData(double temp)
        {
            realTimeTempBuffer.Add(temp);
            realTimeTempForMovingAverage.Add(temp);
            // Readings are grouped into blocks of four; on the fourth reading the block average
            // becomes the current value and the old current value becomes the previous one.
            if (realTimeTempBuffer.Count > 3)
            {

                if (varianceHistory.Count > 40)
                {
                    varianceHistory.RemoveAt(0);
                }
                temperaturePreviousAndCurrent.previousValue = temperaturePreviousAndCurrent.currentValue;
                temperaturePreviousAndCurrent.currentValue = realTimeTempBuffer.Average();
                realTimeTempBuffer.Clear();

                // The first completed block has no previous value, so the first difference is
                // added only after the second block.
                if (temperaturePreviousAndCurrent.previousValue != null && temperaturePreviousAndCurrent.currentValue != null)
                {
                    varianceHistory.Add((temperaturePreviousAndCurrent.currentValue - temperaturePreviousAndCurrent.previousValue) ?? 0);
                }

                // Together with the trim above, this keeps varianceHistory at no more than 40
                // block-to-block differences.
                if (varianceHistory.Count > 40)
                {
                    varianceHistory.RemoveAt(0);
                }

                if (varianceHistory.Count > 0)
                {
                    var temperatureVariance = varianceHistory.Average();

                    // The average block difference picks the state: above 0.017 trending up, below
                    // -0.017 trending down, an absolute value above 0.011 mostly stable, and
                    // anything else stable.
                    if (temperatureVariance > 0.017)
                    {
                        temperatureTrend = ToolCheckTemperatureState.TrendingUpp;
                    }
                    else if (temperatureVariance < -0.017)
                    {
                        temperatureTrend = ToolCheckTemperatureState.TrendingDown;
                    }
                    else if (Math.Abs(temperatureVariance) > 0.011)
                    {
                        temperatureTrend = ToolCheckTemperatureState.MostlyStabile;
                    }
                    else
                    {
                        temperatureTrend = ToolCheckTemperatureState.Stabile;
                    }


                    int smallIndex = 4;
                    if (varianceHistory.Count > smallIndex)
                    {
                        smallAverage = varianceHistory.Skip(varianceHistory.Count - smallIndex).Average();

                        // Percentage by which the long average differs from the average of the
                        // last four differences. For example, a long average of 0.01 and a short
                        // one of -0.02 give (0.03 / 0.01) * 100 = 300.
                        var longVsShort = ((temperatureVariance - smallAverage) / temperatureVariance) * 100;
                        longVsShortHistoryList.Add(longVsShort);
                        if (longVsShortHistoryList.Count > smallIndex)
                        {
                            longVsShortHistoryList.RemoveAt(0);
                        }

                        var longVsShortAverage = longVsShortHistoryList.Average();

                        // A sustained gap over 300 across the last four ratios discards all but
                        // the newest four differences, so the trend follows the recent direction
                        // instead of older blocks.
                        if (longVsShortAverage > 300)
                        {
                            varianceHistory.RemoveRange(0, varianceHistory.Count - smallIndex);
                            temperatureVariance = smallAverage;
                        }

                    }

                    // Scales the averaged block difference by 10 and passes it to Map with -4, 4,
                    // 100, 0 and then SetBetween(0, 100) to get the curve end height; the setter
                    // also updates the raising and falling flags.
                    TemperatureDifference = ((temperatureVariance * 10).Map(-4, 4, 100, 0)).SetBetween(0, 100);
                    if (temperatureTrend == ToolCheckTemperatureState.Undefined) TemperatureDifference = 50;
                    // Kept for the prediction below, which runs on every reading and not only when
                    // a block completes.
                    currentTemperatureTrend = temperatureVariance;
                }

            }

            // Extrapolates from the last block average. For example, a block average of 30 and a
            // trend of 0.05 give 30 + 0.05 * 60 = 33; before the first block completes, the base
            // is 0.
            predictedTemperature = temperaturePreviousAndCurrent.currentValue.GetValueOrDefault() + (currentTemperatureTrend * tempPredictionScaleValue);


            // Within tolerance requires no raising or falling flag and a prediction between 15 and
            // 45 inclusive.
            isTemperatureWithinTolerance = !isTempTrendRaising && !isTempTrendFalling && (combinedPredictedTemperature >= tempMin) && (combinedPredictedTemperature <= tempMax) ? true : false;

            if (isTemperatureWithinTolerance)
            {
                Parent?.ButtonNextEnable();
            }
            else
            {
                Parent?.ButtonNextDisable();
            }

            // Passes StateHasChanged through InvokeAsyncWithCulture so that the reading, which
            // arrives from the subscription, causes a re-render.
            InvokeAsyncWithCulture(StateHasChanged);

        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Subscribes once, after base initialization, so that readings start flowing into the
            // Temperature setter.
            SubscribeData();
        }

        private void SubscribeData()
        {

            // Only a tool that implements IToolCheckSource supplies readings; for any other tool
            // the page never receives data and stays at its initial values.
            if (CurrentToolService.CurrentTool is Eldatix.Mitedor.BrameNia.ClientBackend.ToolCheck.IToolCheckSource currentTool)
            {
                // ElementAt throws ArgumentOutOfRangeException when TemperatureSensorIndex is past
                // the end of the sources; the base class's CancelSubscriptionToken ends the
                // subscription.
                currentTool.TemperatureSource.GetAllSources().ElementAt(currentTool.TemperatureSensorIndex).Source.Subscribe(Temperature_OnNext, CancelSubscriptionToken);
            }

        }

        private void Temperature_OnNext(double temperature)
        {
            Temperature = temperature;
        }

        /// <summary>
        /// Sequence numbers are fixed constants, so the diff stays stable between renders;
        /// conditional parts such as the spinners and the predicted value reuse their own numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            //Add InfoButton

            builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown.HelpSlideStandAlone>(0);
            builder.AddComponentParameter(1, nameof(Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown.HelpSlideStandAlone.InfoURL), "toolcheck/temperature");
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "PageGrid h-100");
            builder.AddMarkupContent(5, DoNotRemoveMarkup);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "ContentGrid");
            builder.AddMarkupContent(8, DoNotRemoveMarkup);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "GraphGrid");
            builder.AddMarkupContent(11, "<div class=\"IconContainer\"><span class=\"material-icons md-48 text-primary d-grid align-self-center justify-self-end\">bobben</span></div>");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "GraphContainer position-relative");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "temperatureWithinToleranceSection");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "temperatureSpinner me-3");
            // Three spinners appear for the stable, trending-up and trending-down states, and none
            // appear for Undefined or mostly stable.
            if (temperatureTrend != ToolCheckTemperatureState.Undefined && temperatureTrend != ToolCheckTemperatureState.MostlyStabile)
            {
                for (var i = 0; i < 3; i++)
                {
                    // The same sequence number 18 is used for each spinner in the loop; only the
                    // last one is emitted without a trailing newline.
                    builder.AddMarkupContent(18, i < 2 ? SpinnerMarkup + "\n" : SpinnerMarkup);
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // The horizontal control-point offset is derived from TemperatureDifference, so the
            // curve's bend changes together with its end height.
            var curveOffset = Math.Abs(TemperatureDifference.Map(0, 100, 50, -50));

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "id", "svgPathContainer");
            builder.AddAttribute(21, "class", "z-1");
            builder.AddAttribute(22, "style", "height:500px;");
            builder.OpenElement(23, "svg");
            builder.AddAttribute(24, "width", "100%");
            builder.AddAttribute(25, "height", "100%");
            builder.AddAttribute(26, "viewBox", "0 0 100 100");
            builder.AddAttribute(27, "preserveAspectRatio", "none");
            builder.AddAttribute(28, "style", "background-color: transparent;");
            builder.AddMarkupContent(29,
                "<defs><radialGradient id=\"grad1\" cx=\"50%\" cy=\"50%\" r=\"50%\" fx=\"50%\" fy=\"50%\">" +
                "<stop offset=\"75%\" style=\"stop-color:var(--bs-light); stop-opacity:1\"></stop>" +
                "<stop offset=\"100%\" style=\"stop-color:var(--bs-light); stop-opacity:0\"></stop>" +
                "</radialGradient></defs>");
            builder.OpenElement(30, "mask");
            builder.AddAttribute(31, "id", "myClip");
            builder.OpenElement(32, "path");
            builder.AddAttribute(33, "id", "temperaturePath");
            // Cubic Bezier path from (0, 50) to (100, TemperatureDifference) in a 0 to 100 viewBox
            // with y pointing down, so a lower value ends the curve higher. Invariant formatting
            // keeps the decimal point a dot, which path data requires under any culture.
            builder.AddAttribute(34, "d", FormattableString.Invariant($"M 0 50 C {curveOffset} 50, {100 - curveOffset} {TemperatureDifference}, 100 {TemperatureDifference}"));
            builder.AddAttribute(35, "stroke", "var(--bs-primary)");
            builder.AddAttribute(36, "fill", "transparent");
            builder.AddAttribute(37, "stroke-width", "1");
            builder.CloseElement();
            builder.CloseElement();
            // The gradient-filled ellipse is visible only where the masked path is drawn, which
            // gives the curve its fading stroke.
            builder.AddMarkupContent(38, "<ellipse mask=\"url(#myClip)\" cx=\"0\" cy=\"50\" rx=\"100\" ry=\"100\" fill=\"url(#grad1)\"></ellipse>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "StatusContainer");
            builder.OpenElement(41, "div");
            // The circle color follows the tolerance flag, and its content is a spinner while a
            // raising or falling flag is set; otherwise it shows the predicted temperature.
            builder.AddAttribute(42, "class", "statusCircle align-self-center " + (isTemperatureWithinTolerance ? "bg-primary" : "bg-danger"));
            if (isTempTrendRaising || isTempTrendFalling)
            {
                builder.AddMarkupContent(43, "<span class=\"spinner-grow text-dark\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></span>");
            }
            else
            {
                builder.OpenElement(44, "h5");
                builder.AddAttribute(45, "class", "m-0 text-dark");
                builder.OpenElement(46, "span");
                // The predicted value passes through UnitHelper.GetUITemperature and is formatted
                // with no decimals under the invariant culture.
                builder.AddContent(47, UnitHelper.GetUITemperature(combinedPredictedTemperature).ToString("F0", System.Globalization.CultureInfo.InvariantCulture));
                builder.CloseElement();
                builder.AddMarkupContent(48, " ");
                builder.OpenElement(49, "span");
                builder.AddContent(50, UnitHelper.GetTemperatureUnit(R));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "TextContainer");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "TextGrid");

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "TemperatureOutput ps-2 ms-1");
            builder.OpenElement(57, "h2");
            builder.AddAttribute(58, "class", "m-0 mt-1");
            builder.AddAttribute(59, "style", "line-height: 0.75em;");
            // The current reading uses one decimal, unlike the whole-number predicted value.
            builder.AddContent(60, UnitHelper.GetUITemperature(Temperature).ToString("F1", System.Globalization.CultureInfo.InvariantCulture));
            builder.AddMarkupContent(61, " ");
            builder.OpenElement(62, "span");
            builder.AddContent(63, UnitHelper.GetTemperatureUnit(R));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(64, "small");
            builder.AddAttribute(65, "class", "small text-muted");
            builder.AddContent(66, (string)R["Temperature_Current"]);
            builder.CloseElement();
            builder.CloseElement();

            // The order of checks matters: within tolerance wins, then waiting for a trend to
            // settle, then too high or too low; if none applies, the text stays null and the bold
            // div is left empty.
            string statusText =
                isTemperatureWithinTolerance ? (string)R["Temperature_WithinTolerance"] :
                isTempTrendRaising || isTempTrendFalling ? (string)R["Temperature_WaitToStabilize"] :
                combinedPredictedTemperature > tempMax ? (string)R["Temperature_IsTooHigh"] :
                combinedPredictedTemperature < tempMin ? (string)R["Temperature_IsTooLow"] : null;

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "fw-bold");
            if (statusText != null)
            {
                builder.OpenElement(69, "small");
                builder.AddAttribute(70, "class", "small text-muted");
                builder.AddContent(71, statusText);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "StatusOutput text-end pe-3 text-muted");
            builder.OpenElement(74, "small");
            builder.AddContent(75, (string)R["Temperature_Predicted"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(76, DoNotRemoveMarkup);
            builder.CloseElement();
        }
    }
}
