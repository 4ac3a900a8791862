/*
 * Renders one machine axis as a grid row: an icon and the name chosen by axis type, then either
 * the latest position or the latest speed according to the axis's configured output mode, then
 * load, torque and power readouts for each motor. OnInitialized subscribes to the axis's position,
 * speed and mode sources and stores each pushed value in a field that BuildRenderTree reads. The
 * subscriptions are tied to CancelSubscriptionToken from the base component. Only the mode
 * callback asks for a re-render, and it does so through InvokeAsyncWithCulture.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Machine.Specification;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Model;
using Eldatix.Mitedor.BrameNia.Machine.Specification.Cpc1;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground;
public class MachineAxis : SubscribingComponent
{
    /// <summary>
    /// Its sources are read once, in OnInitialized, so they must be set before the first render.
    /// </summary>
    [Parameter]
    public required Axis Axis { get; set; }
    /// <summary>
    /// Collects any attributes passed to the component that match no declared parameter.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? AdditionalParameters { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every axis type other than Linear is drawn as rotary.
        var isLinear = Axis.AxisType == AxisType.Linear;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-grid axis-grid");
        builder.AddAttribute(2, "b-wxcdrh8233");
        builder.OpenElement(3, "span");
        // A linear axis gives the class string "d-flex  linear " and any other type gives "d-flex
        // rotary ".
        builder.AddAttribute(4, "class", "d-flex " + (isLinear ? " linear " : " rotary "));
        builder.AddAttribute(5, "b-wxcdrh8233");
        // Each branch has its own sequence number, so Blazor's diff treats the two icons as
        // different content.
        if (isLinear)
            builder.AddMarkupContent(6, "<span class=\"material-icons md-light md-inactive md-18 me-1\" b-wxcdrh8233>arrow_right_alt</span>");
        else
            builder.AddMarkupContent(7, "<span class=\"material-icons  md-light md-inactive md-18 me-1\" b-wxcdrh8233>rotate_right</span>");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "b-wxcdrh8233");
        builder.AddContent(10, Axis.Name);
        builder.CloseElement();
        builder.CloseElement();

        // This reads the configured Axis.Mode, not currentMode, and any mode other than Position
        // shows speed.
        if (Axis.Mode == PositionOrSpeedOutputMode.Position)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "monospace text-end");
            builder.AddAttribute(13, "b-wxcdrh8233");
            // A position that has not arrived yet shows as empty text, and F3 keeps three
            // decimals, so 12.34567 shows as "12.346".
            builder.AddContent(14, position.HasValue ? position.Value.ToString("F3") : string.Empty);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "monospace text-end text-success");
            builder.AddAttribute(17, "b-wxcdrh8233");
            // Speed uses the same three-decimal format as position and is coloured with
            // text-success.
            builder.AddContent(18, speed.HasValue ? speed.Value.ToString("F3") : string.Empty);
            builder.CloseElement();
        }

        // Each motor gets one span that holds only the readouts it reports.
        foreach (Motor motor in Axis.Motors)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "b-wxcdrh8233");
            if (motor.HasLoad)
            {
                builder.AddMarkupContent(21, "<span b-wxcdrh8233>L:</span>\r\n                ");
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "monospace text-end");
                builder.AddAttribute(24, "b-wxcdrh8233");
                // If LoadSource or its Output is null, nothing is written, and F1 turns 3.14159
                // into "3.1".
                builder.AddContent(25, motor.LoadSource?.Output?.ToString("F1"));
                builder.CloseElement();
            }
            if (motor.HasTorque)
            {
                builder.AddMarkupContent(26, "<span b-wxcdrh8233>T:</span>\r\n                ");
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "monospace text-end");
                builder.AddAttribute(29, "b-wxcdrh8233");
                builder.AddContent(30, motor.TorqueSource?.Output?.ToString("F1"));
                builder.CloseElement();
            }
            if (motor.HasPower)
            {
                builder.AddMarkupContent(31, "<span b-wxcdrh8233>P:</span>\r\n                ");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "monospace text-end");
                builder.AddAttribute(34, "b-wxcdrh8233");
                builder.AddContent(35, motor.PowerSource?.Output?.ToString("F1"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }


    #region Lifecycle
    protected override void OnInitialized()
    {
        base.OnInitialized();
        if (Axis.PositionSource is not null)
            Axis.PositionSource.Subscribe(p => position = p, CancelSubscriptionToken);
        if (Axis.SpeedSource is not null)
            Axis.SpeedSource.Subscribe(s => speed = s, CancelSubscriptionToken);
        if (Axis.ModeSource is not null)
            Axis.ModeSource.Subscribe(mode =>
            {
                currentMode = mode;
                // The update is dispatched through InvokeAsyncWithCulture rather than called
                // directly from the subscription callback.
                InvokeAsyncWithCulture(StateHasChanged);
            }, CancelSubscriptionToken);
    }
    private void UpdatePosition(double? newPosition)
    {
        // Assigns only when the new value differs, and nulls compare as equal to each other.
        if (position != newPosition) position = newPosition;
    }
    private void UpdateSpeed(double? newSpeed)
    {
        if (speed != newSpeed) speed = newSpeed;
    }

    /// <summary>
    /// These fields keep the last value pushed by each source and stay null until the first value
    /// arrives.
    /// </summary>
    private double? position;
    private double? speed;
    private PositionOrSpeedOutputMode? currentMode;
    #endregion
}
