/*
 * Shows a routed playground tile holding a camera capture modal and a button that opens it. The
 * modal is created first, and its instance is captured into Modal during rendering. The button's
 * click then calls Activate on that instance. A captured image comes back as a base64 string
 * through the modal's ExitWithImageEvent into ExitEventHandler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Eldatix.Mitedor.BrameNia.ClientBackend;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Camera;

[Route("/playground/camerapage")]
public class CameraPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tile>(0);
        builder.AddComponentParameter(1, "InfoURL", "report");
        builder.AddComponentParameter(2, "CssClass", "grs-1 gcs-1 gre-end gce-end");
        builder.AddComponentParameter(3, "Title", "I am the camera man");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            contentBuilder.OpenComponent<ModalCameraCapture>(5);
            contentBuilder.AddComponentParameter(6, "ExitWithImageEvent", EventCallback.Factory.Create<string>(this, ExitEventHandler));
            // The reference is assigned only after the modal has rendered, so the click handler
            // and any other caller must tolerate a null Modal.
            contentBuilder.AddComponentReferenceCapture(7, value => Modal = (ModalCameraCapture)value);
            contentBuilder.CloseComponent();

            contentBuilder.OpenComponent<Button>(8);
            contentBuilder.AddComponentParameter(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // The null-conditional call turns a click made before the reference is captured
                // into a no-op instead of throwing.
                Modal?.Activate();
            }));
            contentBuilder.AddComponentParameter(10, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(11, "Open camera");
            }));
            contentBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    public ModalCameraCapture? Modal { get; set; }

    private void ExitEventHandler(string base64ImageString)
    {
        // Do nothing!
    }
}
