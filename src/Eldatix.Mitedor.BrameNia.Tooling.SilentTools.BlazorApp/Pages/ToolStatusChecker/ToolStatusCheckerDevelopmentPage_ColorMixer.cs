/*
 * Lets a user set an LED color with red, green, blue, alpha and gamma sliders or preset buttons,
 * shows it in a preview box, and sends it to the current tool's LED when that tool is a
 * BobbenRepresentation. Each of the five slider properties has a setter that calls
 * UpdateBobbenColor. That method recomputes the bytes r, g and b, either gamma-corrected or taken
 * directly, and forwards them to the LED unless blockColorUpdate is set. SetColorFromButtons
 * raises that flag around its property writes, so the labels follow a preset while ToolCheck
 * drives the LED. OnInitialized picks up the tool, OnAfterRender blanks the LED on first render,
 * and Dispose hands the LED back to ToolCheck's primary color.
 */
#nullable disable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.Common.Math;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Bobben;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;
using System;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    /// <summary>
    /// The render tree is built by hand, so every attribute, element and region needs its own fixed
    /// sequence number for Blazor's diffing.
    /// </summary>
    public class ToolStatusCheckerDevelopmentPage_ColorMixer : SubscribingComponent
    {
        /// <summary>
        /// Chooses how UpdateBobbenColor derives r, g and b. Flipping it with the Correct/Direct
        /// button does not recompute them; the change only shows on the next slider or preset
        /// change.
        /// </summary>
        private bool UseCorrectedColorValues = true;

        #region Currents

        /// <summary>
        /// The double fields hold the raw slider positions used by the preview box. Their setters
        /// push every change straight to UpdateBobbenColor.
        /// </summary>
        private double _r; // value range is 0 to 255
        private double R
        {
            get => _r;
            set
            {
                _r = value;
                UpdateBobbenColor();
            }
        }
        /// <summary>
        /// The byte fields r, g and b hold the values computed for the LED. The labels show them
        /// beside the raw slider values.
        /// </summary>
        private byte r;
        private double _g; // value range is 0 to 255
        private double G
        {
            get => _g;
            set
            {
                _g = value;
                UpdateBobbenColor();
            }
        }
        private byte g;

        private double _b; // value range is 0 to 255
        private double B
        {
            get => _b;
            set
            {
                _b = value;
                UpdateBobbenColor();
            }
        }
        private byte b;

        /// <summary>
        /// Starts at 1 so the first colour is fully opaque. The setter clamps to 0..1 before
        /// recomputing.
        /// </summary>
        private double _a = 1; // value range is 0 to 1
        private double A
        {
            get => _a;
            set
            {
                _a = NumberOperations.SetBetween(value, 0, 1);
                UpdateBobbenColor();
            }
        }

        /// <summary>
        /// When true, the preview box is painted plain white instead of the mixed colour. The LED
        /// output is unaffected.
        /// </summary>
        private bool StayWhite = false;

        #endregion Currents

        #region Bobben

        /// <summary>
        /// Stays null when the current tool is not a BobbenRepresentation, so every LED call on it
        /// is null-guarded.
        /// </summary>
        private BobbenRepresentation Bobben;

        /// <summary>
        /// Reads and writes a static value on the BobbenRepresentation type, not on the Bobben
        /// instance, so the gamma is shared state.
        /// </summary>
        private double Gamma
        {
            get => BobbenRepresentation.Gamma;
            set
            {
                BobbenRepresentation.Gamma = value;
                UpdateBobbenColor();
            }
        }

        /// <summary>
        /// Upper bounds for each channel's corrected output, passed to GetGammaCorrectedColor as
        /// maxColorValueOutput.
        /// </summary>
        private int rMax => BobbenRepresentation.R_Max;
        private int gMax => BobbenRepresentation.G_Max;
        private int bMax => BobbenRepresentation.B_Max;

        /// <summary>
        /// blockColorUpdate lets the setters refresh r, g and b without sending anything to the
        /// LED. blockSetBobbColorDirectly only skips the send.
        /// </summary>
        private bool blockColorUpdate = false;
        private bool blockSetBobbColorDirectly = false;

        private bool IsCompareModeActive { get; set; }

        #endregion Bobben

        #region Layout

        /// <summary>
        /// Added as an empty attribute to every element so that the component's scoped CSS
        /// selectors match.
        /// </summary>
        private const string CssScope = "b-hek5q2i7aj";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-grid w-100 h-100");
            builder.AddAttribute(2, "style", "grid-template-columns: 2fr 3fr; place-items: center;");
            builder.AddAttribute(3, CssScope);

            // slider column
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, CssScope);
            // The RGB sliders pass their computed byte so the label shows both values. The alpha
            // and gamma sliders pass null and show only their raw value.
            AddSlider(builder, 6, "R", "Red - ", R, r, "0", "255", null, value => R = value);
            AddSlider(builder, 7, "G", "Green - ", G, g, "0", "255", null, value => G = value);
            AddSlider(builder, 8, "B", "Blue - ", B, b, "0", "255", null, value => B = value);
            AddSlider(builder, 9, "A", "Alpha - ", A, null, "0", "1", "0.01", value => A = value);
            builder.OpenElement(10, "hr");
            builder.AddAttribute(11, CssScope);
            builder.CloseElement();
            // Range 1..3 in steps of 0.1. Each step changes the static gamma and recomputes the
            // colour.
            AddSlider(builder, 12, "gamma", "Gamma: - ", Gamma, null, "1", "3", "0.1", value => Gamma = value);
            builder.CloseElement();

            // output column
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "w-100 outputContainer p-3");
            builder.AddAttribute(22, CssScope);

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "buttonContainer");
            builder.AddAttribute(25, CssScope);
            // Iterates the enum names and parses each one back, so the button text is the name and
            // the click gets the matching enum value.
            foreach (var colorName in Enum.GetNames<ColorName>())
            {
                if (Enum.TryParse<ColorName>(colorName, out var colorEnum))
                {
                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, CssScope);
                    builder.OpenComponent<Button>(28);
                    // colorEnum is declared inside the loop, so each button's lambda captures its
                    // own colour.
                    builder.AddComponentParameter(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        SetColorFromButtons(colorEnum);
                    }));
                    builder.AddAttribute(30, "ChildContent", (RenderFragment)(content => content.AddContent(31, colorName)));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "m-auto");
            // InvariantCulture keeps a '.' decimal separator. A culture using ',' would break the
            // CSS rgba() arguments, since alpha is fractional. The preview uses the raw R, G, B
            // and A, not the corrected bytes.
            builder.AddAttribute(34, "style", StayWhite
                ? "width: 100%; height: 20em; background-color: rgb(255, 255, 255);"
                : "width: 100%; height: 20em; background-color: rgba("
                    + R.ToString(CultureInfo.InvariantCulture) + ", "
                    + G.ToString(CultureInfo.InvariantCulture) + ", "
                    + B.ToString(CultureInfo.InvariantCulture) + ", "
                    + A.ToString(CultureInfo.InvariantCulture) + ");");
            builder.AddAttribute(35, CssScope);
            builder.CloseElement();

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, CssScope);
            builder.OpenComponent<Button>(38);
            builder.AddComponentParameter(39, "IsLeftMarginNeeded", false);
            builder.AddComponentParameter(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                StayWhite = !StayWhite;
            }));
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(content => content.AddContent(42, StayWhite ? "White" : "Color")));
            builder.CloseComponent();
            builder.AddMarkupContent(43, " ");
            builder.OpenComponent<Button>(44);
            builder.AddComponentParameter(45, "IsLeftMarginNeeded", true);
            builder.AddComponentParameter(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                UseCorrectedColorValues = !UseCorrectedColorValues;
            }));
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(content => content.AddContent(48, UseCorrectedColorValues ? "Correct" : "Direct")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// renders a label with the current value(s) and a range input bound to the given setter.
        /// </summary>
        private void AddSlider(RenderTreeBuilder builder, int region, string id, string caption, double value, byte? correctedValue, string min, string max, string step, Action<double> setValue)
        {
            // Opening a region gives each slider its own sequence-number space, so the inner
            // numbers 0 to 17 can repeat across the five calls.
            builder.OpenRegion(region);

            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", id);
            builder.AddAttribute(2, "class", "form-label bg-dark px-1");
            builder.AddAttribute(3, CssScope);
            builder.AddContent(4, caption);
            builder.AddContent(5, (object)value);
            if (correctedValue.HasValue)
            {
                builder.AddContent(6, " - ");
                builder.AddContent(7, (object)correctedValue.Value);
            }
            builder.CloseElement();

            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "range");
            builder.AddAttribute(10, "min", min);
            builder.AddAttribute(11, "max", max);
            // When step is null, the attribute is omitted and the browser's default range step of
            // 1 applies. The RGB sliders therefore produce whole numbers.
            if (step != null)
            {
                builder.AddAttribute(12, "step", step);
            }
            builder.AddAttribute(13, "class", "form-range");
            builder.AddAttribute(14, "id", id);
            builder.AddAttribute(15, "value", BindConverter.FormatValue(value, (CultureInfo)null));
            // Binds on oninput rather than onchange, so setValue and the LED update run on every
            // drag movement. SetUpdatesAttributeName tells the renderer that this event updates
            // the value attribute.
            builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, setValue, value, (CultureInfo)null));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(17, CssScope);
            builder.CloseElement();

            builder.CloseRegion();
        }

        #endregion Layout

        #region Override Methods

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The parent multipage is optional. Without it, the footer and next button are simply
            // not touched.
            Parent?.FooterShow();
            Parent?.ButtonNextShow();
            Parent?.ButtonNextEnable();

            if (CurrentToolService.CurrentTool is BobbenRepresentation bobben)
            {
                Bobben = bobben;
            }
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            // Runs after every render, not only the first one.
            ToolCheck.ResetReference();

            // On first render, angle-driven colouring is switched off so it cannot overwrite the
            // mixer's colour. The LED starts at black.
            if (firstRender && Bobben != null)
            {
                Bobben.IsColorChangingOnToolAngle = false;
                Bobben.SetLedRGBColorAsync(0, 0, 0);
            }
        }

        #endregion Override Methods

        #region Field Operations

        private void UpdateBobbenColor()
        {
            // In corrected mode, R is remapped onto 0..255·A and then gamma-corrected. In direct
            // mode, R is rounded into a byte and alpha is applied later at send time.
            if (UseCorrectedColorValues) r = GetGammaCorrectedColor(NumberOperations.Map(R, 0, 255, 0, 255 * A), rMax, Gamma); else r = Convert.ToByte(R);
            if (UseCorrectedColorValues) g = GetGammaCorrectedColor(NumberOperations.Map(G, 0, 255, 0, 255 * A), gMax, Gamma); else g = Convert.ToByte(G);
            if (UseCorrectedColorValues) b = GetGammaCorrectedColor(NumberOperations.Map(B, 0, 255, 0, 255 * A), bMax, Gamma); else b = Convert.ToByte(B);

            // The bytes are still refreshed for the labels while a preset is applied. Only the LED
            // send is skipped.
            if (blockColorUpdate)
            {
                return;
            }

            if (!blockSetBobbColorDirectly)
            {
                // In corrected mode, alpha is already folded into r, g and b, so they go out on
                // the full 0..255 range. In direct mode, they are scaled onto 0..255·A here
                // instead.
                Bobben?.SetLedRGBColorAsync(Convert.ToByte(NumberOperations.Map(Convert.ToDouble(r), 0, 255, 0, UseCorrectedColorValues ? 255 : 255 * A)),
                                            Convert.ToByte(NumberOperations.Map(Convert.ToDouble(g), 0, 255, 0, UseCorrectedColorValues ? 255 : 255 * A)),
                                            Convert.ToByte(NumberOperations.Map(Convert.ToDouble(b), 0, 255, 0, UseCorrectedColorValues ? 255 : 255 * A)));
            }
        }

        [Parameter] 
        public EventCallback<RecordingIndex> OnSelectEvent { get; set; }

        #endregion Field Operations

        /// <summary>
        /// converts the 0-255 color to correct gamma value.
        /// </summary>
        /// <param name="color"></param>
        /// <param name="maxColorValueOutput"></param>
        /// <returns></returns>
        private byte GetGammaCorrectedColor(double color, int? maxColorValueOutput = null, double? gamma = null)
        {
            // Normalises to 0..1, raises it to the gamma and scales by the channel maximum. For
            // example, color 127.5 with gamma 2 gives 0.5² = 0.25 of the maximum. A null maximum
            // makes the product null.
            var newValue = Math.Pow(color / 255, gamma ?? Gamma) * maxColorValueOutput;
            // A null product falls back to the upper end of BobbenLedValueRange. Convert.ToByte
            // rounds halves to even and throws OverflowException outside 0..255.
            return Convert.ToByte(newValue ?? BobbenRepresentation.BobbenLedValueRange.Item2);
        }

        /// <summary>
        /// Applies a preset colour. ToolCheck sets the LED, while the property writes only move the
        /// sliders and labels.
        /// </summary>
        private void SetColorFromButtons(ColorName color)
        {
            blockColorUpdate = true;
            // Set before the ToolCheck call so the preset is sent fully opaque, and while updates
            // are blocked so it does not reach the LED.
            A = 1;

            ToolCheck?.SetLedColorAsync(color, A);

            // Enum values above 900 are set to the extremes of BobbenLedValueRange for a single
            // channel. Other values take their RGB triple from GetRgbColors.
            if ((int)color > 900)
            {
                blockSetBobbColorDirectly = true;
                switch (color)
                {
                    case ColorName.Red:
                        R = BobbenRepresentation.BobbenLedValueRange.Item2;
                        G = BobbenRepresentation.BobbenLedValueRange.Item1;
                        B = BobbenRepresentation.BobbenLedValueRange.Item1;
                        break;
                    case ColorName.Green:
                        R = BobbenRepresentation.BobbenLedValueRange.Item1;
                        G = BobbenRepresentation.BobbenLedValueRange.Item2;
                        B = BobbenRepresentation.BobbenLedValueRange.Item1;
                        break;
                    case ColorName.Blue:
                        R = BobbenRepresentation.BobbenLedValueRange.Item1;
                        G = BobbenRepresentation.BobbenLedValueRange.Item1;
                        B = BobbenRepresentation.BobbenLedValueRange.Item2;
                        break;
                }
                blockSetBobbColorDirectly = false;
            }
            else
            {
                var color_rgb = BobbenRepresentation.GetRgbColors(color);
                R = color_rgb.Item1;
                G = color_rgb.Item2;
                B = color_rgb.Item3;
            }

            // Clearing the flag does not resend. The next slider change sends the computed colour
            // to the LED again.
            blockColorUpdate = false;
        }

        #region Not wanted methods
        private System.Threading.Timer LedTimer;
        private byte colorValue;
        /// <summary>
        /// Has a TimerCallback signature. Each call steps blue by one, wrapping from 255 to 0 in
        /// the default unchecked context, and pushes it through the B setter.
        /// </summary>
        private void RefreshDisplay(object data)
        {
            colorValue++;
            B = colorValue;
        }

        public override void Dispose()
        {
            // Returns the LED to the tool's primary colour before the timer and the base
            // subscriptions are disposed.
            ToolCheck.SetToPrimaryColor();
            LedTimer?.Dispose();
            base.Dispose();
        }

        #region DI Properties

        [Inject] private ICurrentToolService CurrentToolService { get; set; }
        [Inject] private ToolStatusCheck.ToolCheckModule ToolCheck { get; set; }

        #endregion DI Properties

        [CascadingParameter] public Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage.Multipage Parent { get; set; }

        #endregion Not wanted methods
    }
}
