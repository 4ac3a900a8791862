/*
 * Renders a dialog only while IsActive is true. It wraps a Modal component and fills its content
 * with an optional title header, an optional close button, the caller's ChildContent and a footer
 * with cancel and verify buttons. The close button, the cancel button, the verify button and a
 * background click with light dismiss enabled all go through ExitAndVerify. That method clears
 * IsActive and raises ExitEvent, passing true only for verify. Code holding a reference opens or
 * closes the dialog through Activate and Close, and empty button texts are filled from R during
 * initialization.
 */
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

public class ModalGeneric : SubscribingComponent
{
    [Parameter]
    public string TextTitle { get; set; } = string.Empty;
    [Parameter]
    public string TextButtonCancel { get; set; } = string.Empty;
    [Parameter]
    public string TextButtonVerify { get; set; } = string.Empty;
    /// <summary>
    /// Not a [Parameter], so a parent render never sets it. It changes only through Activate, Close
    /// and ExitAndVerify, and while it is false BuildRenderTree emits nothing at all.
    /// </summary>
    public bool IsActive { get; set; }
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    [Parameter]
    public string IconButtonCancel { get; set; } = string.Empty;
    [Parameter]
    public string IconButtonVerify { get; set; } = string.Empty;
    [Parameter]
    public string CssClass { get; set; } = string.Empty;
    [Parameter]
    public string CssClassForModalBackground { get; set; } = string.Empty;
    [Parameter]
    public string CssClassForModalBody { get; set; } = string.Empty;
    [Parameter]
    public bool IsCloseButtonHidden { get; set; }
    [Parameter]
    public bool IsVerifyButtonDisabled { get; set; }
    [Parameter]
    public bool IsVerifyButtonHidden { get; set; }
    [Parameter]
    public bool IsCancelButtonHidden { get; set; }

    [Parameter]
    public bool IsModalBodyNotUsed { get; set; }
    [Parameter]
    public bool IsVerifyButtonColoredAsDanger { get; set; }
    [Parameter]
    public string BackgroundCssClass { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a background click closes the dialog as a cancel unless the caller
    /// turns this off. The value is also passed on to Modal.
    /// </summary>
    [Parameter]
    public bool IsLightDismissEnabled { get; set; } = true;
    [Parameter]
    public bool OverrideLightDismissEnabled { get; set; }
    [Parameter]
    public bool IsLight { get; set; }
    [Parameter]
    public EventCallback<bool> ExitEvent { get; set; }
    [Parameter]
    public ModalSize ModalSize { get; set; }

    /// <summary>
    /// isVerified is true only from the verify button, so the ExitEvent handler can tell a confirm
    /// from a cancel, close or background dismiss. These handlers are built with
    /// EventCallback.Factory.Create(this, …), so the component rerenders after the handler and the
    /// cleared IsActive hides the dialog.
    /// </summary>
    private void ExitAndVerify(bool isVerified)
    {
        IsActive = false;
        ExitEvent.InvokeAsync(isVerified);
    }

    /// <summary>
    /// With IsLightDismissEnabled false the click is ignored. Otherwise it acts like cancel and
    /// raises ExitEvent with false.
    /// </summary>
    private void BackgroundClickHandler()
    {
        if (IsLightDismissEnabled)
        {
            ExitAndVerify(false);
        }
    }

    /// <summary>
    /// IsActive is not a parameter, so the rerender has to be requested here, dispatched through
    /// InvokeAsyncWithCulture. Close mirrors this with IsActive false.
    /// </summary>
    public void Activate()
    {
        IsActive = true;
        //Exists in case of external activation
        InvokeAsyncWithCulture(StateHasChanged);
    }

    public void Close()
    {
        IsActive = false;
        //Exists in case of external close
        InvokeAsyncWithCulture(StateHasChanged);
    }

    /// <summary>
    /// Fills only texts left null or empty, so caller-supplied text wins, and verify falls back to
    /// the Button_Save entry. This runs once, so if a parent later passes an empty text again, the
    /// button shows it empty.
    /// </summary>
    protected override void OnInitialized()
    {
        if (string.IsNullOrEmpty(TextButtonCancel))
        {
            TextButtonCancel = (string)R["Button_Cancel"];
        }

        if (string.IsNullOrEmpty(TextButtonVerify))
        {
            TextButtonVerify = (string)R["Button_Save"];
        }

        base.OnInitialized();
    }

    /// <summary>
    /// Each sequence number is a constant tied to one source position, which Blazor's diffing
    /// relies on. Keep them stable when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsActive)
        {
            return;
        }

        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "BackgroundClickEvent", EventCallback.Factory.Create(this, BackgroundClickHandler));
        builder.AddComponentParameter(2, "IsLightDismissEnabled", IsLightDismissEnabled);
        builder.AddComponentParameter(3, "OverrideLightDismissEnabled", OverrideLightDismissEnabled);
        builder.AddComponentParameter(4, "ModalSize", ModalSize);
        builder.AddComponentParameter(5, "BackgroundCssClass", BackgroundCssClass);
        builder.AddComponentParameter(6, "CssClassForModalBackground", CssClassForModalBackground);
        builder.AddComponentParameter(7, "IsLight", IsLight);
        builder.AddComponentParameter(8, "CssClass", CssClass);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            if (!string.IsNullOrEmpty(TextTitle))
            {
                content.OpenElement(10, "div");
                content.AddAttribute(11, "class", "modal-header");
                content.OpenElement(13, "h5");
                // Adds the me-4 margin only when the close button is rendered alongside the title.
                // With the close button hidden, the class string ends in a trailing space.
                content.AddAttribute(14, "class", "modal-title lh-1 text-uppercase " + (IsCloseButtonHidden ? string.Empty : "me-4"));
                content.AddContent(16, TextTitle);
                content.CloseElement();
                content.CloseElement();
            }

            if (!IsCloseButtonHidden)
            {
                content.OpenComponent<ButtonClose>(17);
                content.AddComponentParameter(18, "OnClickEvent", EventCallback.Factory.Create(this, () => ExitAndVerify(false)));
                content.CloseComponent();
            }

            // With IsModalBodyNotUsed, ChildContent is inserted directly without the modal-body
            // div, so CssClassForModalBody then has no effect.
            if (IsModalBodyNotUsed)
            {
                content.AddContent(19, ChildContent);
            }
            else
            {
                content.OpenElement(20, "div");
                content.AddAttribute(21, "class", "modal-body " + CssClassForModalBody);
                content.AddContent(23, ChildContent);
                content.CloseElement();
            }

            // The footer div is left out only when both buttons are hidden. When either is shown,
            // it holds the visible ones, cancel first.
            if (!IsVerifyButtonHidden || !IsCancelButtonHidden)
            {
                content.OpenElement(24, "div");
                content.AddAttribute(25, "class", "modal-footer");

                if (!IsCancelButtonHidden)
                {
                    content.OpenComponent<Button>(27);
                    content.AddComponentParameter(28, "Icon", IconButtonCancel);
                    content.AddComponentParameter(29, "Color", ButtonColor.Secondary);
                    content.AddComponentParameter(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExitAndVerify(false)));
                    content.AddAttribute(31, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(32, TextButtonCancel)));
                    content.CloseComponent();
                }

                if (!IsVerifyButtonHidden)
                {
                    content.OpenComponent<Button>(33);
                    content.AddComponentParameter(34, "Icon", IconButtonVerify);
                    content.AddComponentParameter(35, "IsDisabled", IsVerifyButtonDisabled);
                    // Shown as Danger when IsVerifyButtonColoredAsDanger is set, and Primary
                    // otherwise. IsVerifyButtonDisabled only disables the button, and a click
                    // while enabled calls ExitAndVerify(true).
                    content.AddComponentParameter(36, "Color", IsVerifyButtonColoredAsDanger ? ButtonColor.Danger : ButtonColor.Primary);
                    content.AddComponentParameter(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExitAndVerify(true)));
                    content.AddAttribute(38, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(39, TextButtonVerify)));
                    content.CloseComponent();
                }

                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }
}
