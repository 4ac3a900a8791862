/*
 * Renders a full-screen dialog overlay that wraps caller content in nested dialog and content
 * divs. OnParametersSet decides whether animation runs, taking the cascaded flag first and the
 * graphics level second, and stores the result in a field. BuildRenderTree reads that field to add
 * a no-animation class. Clicks on the outer layer go to HandleLightDismiss, which raises
 * BackgroundClickEvent. The inner dialog div stops click propagation, so clicks inside the content
 * never count as background clicks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

public class Modal : ComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    [Parameter]
    public EventCallback BackgroundClickEvent { get; set; }
    [Parameter]
    public ModalSize ModalSize { get; set; }
    [Parameter]
    public string CssClass { get; set; }
    [Parameter]
    public string CssClassForModalBackground { get; set; }
    [Parameter]
    public string BackgroundCssClass { get; set; }
    [Parameter]
    public bool OverrideLightDismissEnabled { get; set; }
    [Parameter]
    public bool IsLight { get; set; }
    [CascadingParameter]
    public bool? IsAnimationActive { get; set; }
    [CascadingParameter(Name = "GraphicsPerformance")]
    public PerformanceLevel? GraphicsPerformance { get; set; }

    /// <summary>
    /// Keeps its last value when neither cascaded source is present, so with no cascade at all it
    /// stays false and the no-animation class is applied.
    /// </summary>
    private bool isAnimationActive;

    [Parameter]
    public bool IsLightDismissEnabled { get; set; } = true;

    private void HandleLightDismiss()
    {
        // The handler is attached only when IsLightDismissEnabled is true, and
        // OverrideLightDismissEnabled can still suppress the callback while the handler stays
        // attached.
        if (IsLightDismissEnabled && !OverrideLightDismissEnabled)
        {
            BackgroundClickEvent.InvokeAsync();
        }
    }

    protected override void OnParametersSet()
    {
        if (IsAnimationActive is { } isAnimationActive)
        {
            this.isAnimationActive = isAnimationActive;
        }
        else if (GraphicsPerformance is { } performance)
        {
            this.isAnimationActive = performance >= PerformanceLevel.High;
        }

        base.OnParametersSet();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var noAnimationClass = !isAnimationActive ? " no-animation " : "";
        // Blur depends on GraphicsPerformance directly, not on the animation field, and a null
        // level compares false, so it gets no blur.
        var backgroundClass = "modal "
            + (GraphicsPerformance >= PerformanceLevel.High ? "blur" : string.Empty)
            + " " + BackgroundCssClass
            + " " + (IsLight ? "light" : string.Empty)
            + " " + noAnimationClass;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", backgroundClass);
        builder.AddAttribute(2, "tabindex", "-1");
        if (IsLightDismissEnabled)
        {
            // Sequence number 3 is used only in this branch, so the attributes that follow keep
            // their numbers whether or not the handler is added.
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLightDismiss));
        }
        builder.AddAttribute(4, "style", "display: block");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "role", "dialog");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", CssClass + " modal-dialog modal-dialog-centered " + ModalSizeToString.GetString(ModalSize) + " ");
        builder.AddEventStopPropagationAttribute(10, "onclick", true);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "modal-content " + CssClassForModalBackground + " " + noAnimationClass + " p-0 text-light position-relative");
        builder.AddContent(15, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
