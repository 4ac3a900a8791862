/*
 * Shows a pop-up panel with a grid of status description rows, followed by one
 * StatusNotificationViewer for each notification. After the first render it hands a
 * DotNetObjectReference, the name of Close and Id to a script function, so the script can call
 * Close back. Close only raises OnCloseEvent, which leaves closing to the parent. On disposal the
 * same reference is passed to another script function and then disposed, and the base class
 * disposal runs last.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Statusbar;

public class StatusExtendedContainer : SubscribingComponent, IAsyncDisposable
{
    /// <summary>
    /// Created once, on the first render, and kept for the component's lifetime. While it is still
    /// null, disposal makes no script call.
    /// </summary>
    private DotNetObjectReference<StatusExtendedContainer>? dotNetReference;
    [Inject]
    private IJSRuntime JS { get; set; } = default!;
    [Parameter]
    [EditorRequired]
    public List<StatusNotification> StatusNotifications { get; set; }
    [Parameter]
    [EditorRequired]
    public List<StatusDescription> StatusDescriptions { get; set; }
    /// <summary>
    /// Passed to the script together with the callback. It defaults to an empty string.
    /// </summary>
    [Parameter]
    public string Id { get; set; } = string.Empty;
    [Parameter]
    public EventCallback OnCloseEvent { get; set; }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            dotNetReference ??= DotNetObjectReference.Create(this);
            // Runs after the first render, when this component's markup exists in the page. The
            // returned task is discarded, so rendering does not wait for the script.
            _ = JS.InvokeVoidAsync("activateclickOutsideTrigger", dotNetReference, nameof(Close), Id);
        }

        base.OnAfterRender(firstRender);
    }

    /// <summary>
    /// JSInvokable lets the script call this method by the name registered above. The callback's
    /// task is discarded.
    /// </summary>
    [JSInvokable]
    public void Close()
    {
        _ = OnCloseEvent.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "statusExtendedContainer position-absolute");
        __builder.AddAttribute(2, "b-v0tv19jvd7");
        if (StatusDescriptions != null && StatusDescriptions.Count > 0)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "statusExtendedContainerItem container p-3 shadow");
            __builder.AddAttribute(5, "b-v0tv19jvd7");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "statusExtendedStatusDescription");
            __builder.AddAttribute(8, "b-v0tv19jvd7");
            // Each description yields up to three cells (title, value, icon), and each cell is
            // emitted only when its data is present.
            foreach (StatusDescription description in StatusDescriptions)
            {
                if (!string.IsNullOrEmpty(description?.Title))
                {
                    __builder.OpenElement(9, "div");
                    __builder.AddAttribute(10, "class", "d-grid align-items-center justify-self-start gcs-1 gce-2");
                    __builder.AddAttribute(11, "b-v0tv19jvd7");
                    // The title is shown through R, not as the raw string.
                    __builder.AddContent(12, R[description.Title]);
                    __builder.CloseElement();
                }

                // The value cell appears when there is message text or a number. It gets the ms-4
                // margin only when a title precedes it.
                if (!string.IsNullOrEmpty(description?.Message.Message) || description?.Number.HasValue == true)
                {
                    __builder.OpenElement(13, "div");
                    __builder.AddAttribute(14, "class", "d-grid align-items-center justify-self-end gcs-2 gce-3 " + (!string.IsNullOrEmpty(description.Title) ? "ms-4" : string.Empty));
                    __builder.AddAttribute(15, "b-v0tv19jvd7");
                    __builder.AddContent(16, StringHelpers.GetMessageText(R, description.Message.Message, description.Message.Arguments));
                    if (description.Number.HasValue)
                    {
                        // NumberFormat is applied without a format provider, so the current
                        // culture decides separators. The unit text also goes through R.
                        __builder.AddContent(17, description.Number.Value.ToString(description.NumberFormat));
                        __builder.AddMarkupContent(18, "\n                                    ");
                        __builder.AddContent(19, R[description.Unit]);
                    }

                    __builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(description?.IconName))
                {
                    __builder.OpenElement(20, "div");
                    // The margin is dropped only when the title and the message are both exactly
                    // empty strings. A null title still gets ms-3.
                    __builder.AddAttribute(21, "class", "d-grid align-items-center justify-self-end gcs-3 gce-4 " + ((description.Title == string.Empty && description.Message.Message == string.Empty) ? string.Empty : "ms-3"));
                    __builder.AddAttribute(22, "b-v0tv19jvd7");
                    __builder.OpenElement(23, "div");
                    __builder.AddAttribute(24, "class", "material-icons");
                    __builder.AddAttribute(25, "b-v0tv19jvd7");
                    __builder.AddContent(26, description.IconName);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Notifications render even when there are no descriptions. A null list renders none.
        if (StatusNotifications != null)
        {
            foreach (StatusNotification statusNotification in StatusNotifications)
            {
                __builder.OpenComponent<StatusNotificationViewer>(27);
                __builder.AddComponentParameter(28, "StatusNotification", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(statusNotification));
                __builder.CloseComponent();
            }
        }

        __builder.CloseElement();
    }
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        if (dotNetReference is not null)
        {
            // Awaited before Dispose, so the script receives the reference while it is still
            // valid.
            await JS.InvokeVoidAsync("addDisposedDotNetObject", dotNetReference);
            dotNetReference?.Dispose();
        }

        base.Dispose();
    }
}
