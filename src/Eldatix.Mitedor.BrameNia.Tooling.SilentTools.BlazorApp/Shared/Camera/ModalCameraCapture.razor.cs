/*
 * Wraps a CameraCapture component in a generic modal and locks the modal while an image upload is
 * running. CameraCapture reports through one callback: a null string means an upload has started,
 * and a non-null string is the finished base64 image. The handler and the render tree share
 * IsUploadingImage, which hides the close button and overrides light dismiss during the upload. On
 * completion the modal is closed and the image is forwarded to the parent through
 * ExitWithImageEvent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Camera;

public class ModalCameraCapture : SubscribingComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalGeneric>(0);
        builder.AddComponentParameter(1, "IsCloseButtonHidden", IsUploadingImage);
        builder.AddComponentParameter(2, "IsCancelButtonHidden", true);
        builder.AddComponentParameter(3, "IsVerifyButtonHidden", true);
        builder.AddComponentParameter(4, "IsLightDismissEnabled", true);
        builder.AddComponentParameter(5, "OverrideLightDismissEnabled", IsUploadingImage);
        builder.AddComponentParameter(6, "ModalSize", ModalSize.Default);
        builder.AddComponentParameter(7, "CssClassForModalBody", "pt-0");
        builder.AddComponentParameter(8, "CssClassForModalBackground", "rounded-5");
        builder.AddComponentParameter(9, "IsModalBodyNotUsed", true);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenElement(11, "div");
            contentBuilder.AddAttribute(12, "class", "py-2");
            contentBuilder.OpenComponent<CameraCapture>(13);
            contentBuilder.AddComponentParameter(14, "ImageIsUploadingEvent", EventCallback.Factory.Create<string>(this, ImageIsUploadingEventHandler));
            contentBuilder.CloseComponent();
            contentBuilder.CloseElement();
        }));
        // Activate and Close both go through this captured instance and do nothing until a render
        // has set it.
        builder.AddComponentReferenceCapture(15, value => Modal = (ModalGeneric)value);
        builder.CloseComponent();
    }

    public ModalGeneric? Modal { get; set; }
    private bool IsActive { get; set; }

    public void Activate()
    {
        Modal?.Activate();
    }

    public void Close()
    {
        Modal?.Close();
    }

    /// <summary>The event that will be fired if the Modal Dialog closes </summary>
    [Parameter]
    public EventCallback<string> ExitWithImageEvent { get; set; }

    /// <summary>
    /// The render tree reads this on every render, so a change only takes effect once the component
    /// rerenders.
    /// </summary>
    bool IsUploadingImage = false;
    private async void ImageIsUploadingEventHandler(string base64ImageString)
    {
        if (base64ImageString == null)
        {
            IsUploadingImage = true;
            // To trigger rerender the UI that will hide the close button
            await InvokeAsyncWithCulture(StateHasChanged);
        }
        else
        {
            // The modal is closed and the flag cleared before the parent's callback runs, so the
            // parent handles the image with this dialog already told to close.
            Close();
            IsUploadingImage = false;
            await ExitWithImageEvent.InvokeAsync(base64ImageString);
        }
    }
}
