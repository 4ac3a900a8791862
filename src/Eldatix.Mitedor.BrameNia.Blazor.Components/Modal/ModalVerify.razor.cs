/*
 * Wraps ModalGeneric as a confirmation dialog with a title, a description paragraph, and cancel
 * and verify buttons. OnParametersSet fills an empty title or button text with fallbacks from R
 * before BuildRenderTree passes them on. ModalGeneric reports the user's choice through
 * ExitAndVerify, which clears IsActive and forwards the boolean to ExitEvent. Callers open the
 * dialog through Activate, which relies on the reference captured during rendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

public class ModalVerify : SubscribingComponent
{
    [Parameter]
    public string TextTitle { get; set; }
    [Parameter]
    public string TextDescription { get; set; }
    [Parameter]
    public string TextButtonCancel { get; set; }
    [Parameter]
    public string TextButtonVerify { get; set; }
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    [Parameter]
    public EventCallback<bool> ExitEvent { get; set; }
    [Parameter]
    public string IconButtonCancel { get; set; } = "close";
    [Parameter]
    public string IconButtonVerify { get; set; } = "checkmark";
    [Parameter]
    public bool IsCloseButtonVisable { get; set; } = true;
    [Parameter]
    public bool IsWarning { get; set; }
    [Parameter]
    public ModalSize ModalSize { get; set; } = ModalSize.Default;

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it stays null until the first
    /// render completes.
    /// </summary>
    private ModalGeneric ModalRef { get; set; }
    public bool IsActive { get; set; }

    private void ExitAndVerify(bool isVerified)
    {
        IsActive = false;
        ExitEvent.InvokeAsync(isVerified);
    }

    public void Activate()
    {
        // Before the first render ModalRef is null, and the call does nothing.
        ModalRef?.Activate();
    }

    protected override void OnParametersSet()
    {
        // Fallbacks run after the base call and only for null or empty values. The parent
        // reassigns its values on each of its renders, so an empty value receives the fallback
        // again each time.
        base.OnParametersSet();

        if (string.IsNullOrEmpty(TextButtonCancel))
        {
            TextButtonCancel = (string)R["Button_Cancel"];
        }

        if (string.IsNullOrEmpty(TextButtonVerify))
        {
            TextButtonVerify = (string)R["Button_OK"];
        }

        if (string.IsNullOrEmpty(TextTitle))
        {
            TextTitle = (string)R["Common_PleaseVerify"];
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalGeneric>(0);
        builder.AddComponentParameter(1, "TextTitle", TextTitle);
        builder.AddComponentParameter(2, "ExitEvent", EventCallback.Factory.Create<bool>(this, ExitAndVerify));
        // ModalGeneric takes the inverse flag, so IsCloseButtonVisable true becomes
        // IsCloseButtonHidden false.
        builder.AddComponentParameter(3, "IsCloseButtonHidden", !IsCloseButtonVisable);
        builder.AddComponentParameter(4, "IsVerifyButtonColoredAsDanger", true);
        builder.AddComponentParameter(5, "TextButtonCancel", TextButtonCancel);
        builder.AddComponentParameter(6, "TextButtonVerify", TextButtonVerify);
        builder.AddComponentParameter(7, "IconButtonCancel", "close");
        builder.AddComponentParameter(8, "IconButtonVerify", "checkmark");
        builder.AddComponentParameter(9, "ModalSize", ModalSize);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(11, "p");
            content.AddAttribute(12, "class", "p-0 m-0 text-start text-muted");
            content.AddContent(14, TextDescription);
            content.CloseElement();
        }));
        // The captured instance is what Activate forwards to.
        builder.AddComponentReferenceCapture(15, value => ModalRef = (ModalGeneric)value);
        builder.CloseComponent();
    }
}
