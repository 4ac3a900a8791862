/*
 * Renders a tile where the user enters an initial measured diameter, optionally one programmed
 * diameter per pass, and tolerances, then presses Start. Every input writes straight back into the
 * shared Setup object through an event callback, and the same object is handed to the tolerance
 * selector and the reset button. On each render the Start button's disabled state is recomputed
 * from Setup's invalid-input strings and zero values. After every render the component
 * re-subscribes to Setup.StateHasChangedEvent so that changes raised elsewhere re-render it, and
 * Dispose removes that handler again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.NPass
{
    public class NPass_SetUp : ComponentBase, IDisposable
    {
        /// <summary>
        /// Added to each element this component renders, so that the styles scoped to this
        /// component match those elements.
        /// </summary>
        private const string ScopeAttribute = "b-jbfvuvyad0";

        [Parameter]
        public NPassSetup Setup { get; set; }

        /// <summary>
        /// Stays false until OnAfterRender handles the first render. It feeds IsAutoFocus on the
        /// initial-diameter field, so focus is requested only while the first render is being
        /// built.
        /// </summary>
        bool IsFirstRenderFinished { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "place-npass-setup");
            builder.AddComponentParameter(2, "InfoURL", "npass/setup");
            builder.AddComponentParameter(3, "Title", Setup.Settings.Strings.TitleSetup);
            // The Tile's body is passed as a RenderFragment, so BuildTileContent runs whenever the
            // Tile renders its child content, not here.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildTileContent);
            builder.CloseComponent();
        }

        private void BuildTileContent(RenderTreeBuilder builder)
        {
            // mode toggle
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "buttonChangeGraphMode position-absolute mt-3");
            builder.AddAttribute(7, ScopeAttribute);
            builder.OpenComponent<InputToggle>(8);
            builder.AddComponentParameter(9, "IsActive", Setup.IsWearAndOffsetSelected);
            builder.AddComponentParameter(10, "ColorOff", Color.sc_DarkGray_HEX);
            builder.AddComponentParameter(11, "ColorOn", Color.sc_LightGray_HEX);
            builder.AddComponentParameter(12, "TextStart", Setup.Settings.Strings.ProgramChange);
            builder.AddComponentParameter(13, "TextEnd", Setup.Settings.Strings.WearAndOffsetAdjustment);
            // Because the callback is created with this component as receiver, the component
            // re-renders after the flag flips, which shows or hides the per-pass inputs below.
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create(this, () =>
            {
                Setup.IsWearAndOffsetSelected = !Setup.IsWearAndOffsetSelected;
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n\n    ");

            // inputs
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "h-100 d-grid scrollable align-items-center justify-content-center");
            builder.AddAttribute(18, ScopeAttribute);
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "container d-grid align-items-center justify-content-center");
            builder.AddAttribute(21, ScopeAttribute);
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "row py-3 justify-content-center align-items-center align-self-end border-0 border-bottom border-dark");
            builder.AddAttribute(24, ScopeAttribute);
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "col-3 p-0");
            builder.AddAttribute(27, ScopeAttribute);
            builder.OpenComponent<NPass_InputField>(28);
            builder.AddComponentParameter(29, "Name", Setup.Settings.Strings.Diameter_Initial_Measured);
            builder.AddComponentParameter(30, "UnitDescription", Setup.Settings.Units.UnitString);
            builder.AddComponentParameter(31, "InputValue", Setup.InitialMeasuredDiameter);
            builder.AddComponentParameter(32, "OnValueChange", EventCallback.Factory.Create<double>(this, value =>
            {
                Setup.InitialMeasuredDiameter = value;
            }));
            builder.AddComponentParameter(33, "InvalidInputString", Setup.InvalidInitialMeasuredDiameterString);
            // True only while building the first render; later renders pass false, so the field
            // does not grab focus again.
            builder.AddComponentParameter(34, "IsAutoFocus", !IsFirstRenderFinished);
            builder.AddComponentParameter(35, "ParseErrorMessage", Setup.Settings.Strings.InputValidaton_NotValidInput);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The per-pass section appears only in wear-and-offset mode; a null Setup counts as
            // off.
            if (Setup?.IsWearAndOffsetSelected ?? false)
            {
                builder.AddMarkupContent(36, "<div class=\"row my-3 align-self-center border-2 border-bottom border-dark\" b-jbfvuvyad0></div>\n                ");
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "d-flex flex-row justify-content-center");
                builder.AddAttribute(39, ScopeAttribute);
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "col");
                builder.AddAttribute(42, ScopeAttribute);
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "row");
                builder.AddAttribute(45, ScopeAttribute);
                builder.OpenElement(46, "h6");
                builder.AddAttribute(47, "class", "mb-0 text-muted");
                builder.AddAttribute(48, ScopeAttribute);
                builder.AddContent(49, Setup.Settings.Strings.ProgrammedDiameters);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                        ");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "row");
                builder.AddAttribute(53, ScopeAttribute);
                // One input per ProgramDiameters entry, labelled with a 1-based number: index 0
                // gets Strings.Pass + " 1".
                for (int passIndex = 0; passIndex < Setup.ProgramDiameters.Count; passIndex++)
                {
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "col");
                    builder.AddAttribute(56, ScopeAttribute);
                    builder.OpenComponent<NPass_InputField>(57);
                    builder.AddComponentParameter(58, "Name", Setup.Settings.Strings.Pass + " " + (passIndex + 1).ToString());
                    builder.AddComponentParameter(59, "UnitDescription", Setup.Settings.Units.UnitString);
                    builder.AddComponentParameter(60, "InputValue", Setup.ProgramDiameters[passIndex]);
                    // The field hands this key back together with the new value through
                    // OnValueChangeWithKeyValue. The callback writes by valuePair.Key and not by
                    // passIndex, because a lambda would capture the single loop variable, which
                    // equals Count once the loop ends.
                    builder.AddComponentParameter(61, "KeyValue", passIndex);
                    builder.AddComponentParameter(62, "ParseErrorMessage", Setup.Settings.Strings.InputValidaton_NotValidInput);
                    builder.AddComponentParameter(63, "OnValueChangeWithKeyValue", EventCallback.Factory.Create<KeyValuePair<int, double>>(this, valuePair =>
                    {
                        Setup.ProgramDiameters[valuePair.Key] = valuePair.Value;
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                // Closes the row, column and flex wrapper opened for the per-pass section, in
                // reverse order.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // This divider and the tolerance selector are rendered in both modes.
            builder.AddMarkupContent(64, "<div class=\"row py-3 align-self-center border-2 border-bottom border-dark\" b-jbfvuvyad0></div>\n\n            ");
            builder.OpenComponent<NPass_ToleranceSelector>(65);
            builder.AddComponentParameter(66, "Setup", Setup);
            builder.CloseComponent();
            // Closes the container and the scrollable wrapper opened before the initial-diameter
            // row.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n\n    ");

            // buttons
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "py-3 px-4 position-absolute bottom-0 end-0");
            builder.AddAttribute(70, ScopeAttribute);
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "text-end ");
            builder.AddAttribute(73, ScopeAttribute);
            builder.OpenComponent<NPass_ResetButton>(74);
            builder.AddComponentParameter(75, "Setup", Setup);
            builder.CloseComponent();
            builder.AddMarkupContent(76, "\n            ");

            // Start is disabled if any invalid-input message is present, if a required diameter is
            // zero, or, in wear-and-offset mode, if any pass diameter is zero. Concatenating the
            // three messages treats null as empty, so "" + null + "Too large" gives a non-empty
            // string and disables the button. With a null Setup, each == 0d comparison is false.
            // The last clause reaches Setup.ProgramDiameters only after Setup was found non-null
            // with the mode on.
            bool isStartDisabled =
                !string.IsNullOrEmpty(Setup?.InvalidInitialMeasuredDiameterString + Setup?.InvalidTargetDiameterNominalString + Setup?.InvalidTargetDiameterString)
                || Setup?.InitialMeasuredDiameter == 0d
                || Setup?.TargetDiameterNominal == 0d
                || Setup?.TargetDiameter == 0d
                || ((Setup?.IsWearAndOffsetSelected ?? false) && Setup.ProgramDiameters.Any(value => value == 0d));

            builder.OpenComponent<Button>(77);
            builder.AddComponentParameter(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Start only raises Setup's finished event; what follows depends on its
                // subscribers.
                Setup.RunIsFinishedEvent();
            }));
            builder.AddComponentParameter(79, "disabled", isStartDisabled);
            builder.AddComponentParameter(80, "Color", ButtonColor.Primary);
            builder.AddComponentParameter(81, "Icon", "navigate_next");
            builder.AddComponentParameter(82, "class", "grs-5 gre-end ms-2");
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(84, Setup?.Settings.Strings.Start);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                // Setting this does not trigger a render by itself; the change reaches IsAutoFocus
                // on the next render.
                IsFirstRenderFinished = true;
            }
            base.OnAfterRender(firstRender);
        }


        protected override Task OnParametersSetAsync()
        {
            return base.OnParametersSetAsync();
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (Setup != null)
            {
                // Runs after every render, so removing before adding keeps exactly one
                // subscription of this handler instead of adding another each time.
                Setup.StateHasChangedEvent -= Setup_StateHasChanged;
                Setup.StateHasChangedEvent += Setup_StateHasChanged;
            }
            return base.OnAfterRenderAsync(firstRender);
        }

        private void Setup_StateHasChanged()
        {
            // InvokeAsync moves the re-render onto the component's renderer context, since the
            // event may be raised from other code or threads.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        public void Dispose()
        {
            if (Setup != null)
            {
                // Detaches from Setup so that a disposed component is no longer re-rendered by its
                // events.
                Setup.StateHasChangedEvent -= Setup_StateHasChanged;
            }
        }
    }
}
