/*
 * Renders one status notification as a card. The card has an optional icon column, a content
 * column with the title, the message and an optional action button, and an optional close button
 * in the top-right corner. Where the title goes depends on IsConnectionStatus: ordinary
 * notifications show it as a heading, while connection statuses show it inline beside the button.
 * The action button calls the notification's ButtonClicked with the injected client's ScopeId, and
 * the close button calls Dismiss. Neither click propagates to ancestor elements.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Statusbar;

public class StatusNotificationViewer : SubscribingComponent
{
    [Parameter]
    [EditorRequired]
    public required StatusNotification StatusNotification { get; set; }

    [Inject]
    public required ClientScope Client { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "statusExtendedContainerItem position-relative container container-sm p-0 shadow");
        __builder.AddAttribute(2, "b-hfq4dsjiaj");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "row m-0");
        __builder.AddAttribute(5, "b-hfq4dsjiaj");
        // The icon column is emitted only for a non-empty IconName. IconCss is appended as an
        // extra class.
        if (!string.IsNullOrEmpty(StatusNotification.IconName))
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "col-auto d-flex place-items-center statusNoteficationIconContainer");
            __builder.AddAttribute(8, "b-hfq4dsjiaj");
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "material-icons " + StatusNotification.IconCss);
            __builder.AddAttribute(11, "b-hfq4dsjiaj");
            __builder.AddContent(12, StatusNotification.IconName);
            __builder.CloseElement();
            __builder.CloseElement();
        }


        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "col p-3");
        __builder.AddAttribute(15, "b-hfq4dsjiaj");
        // Connection statuses skip the heading because their title is shown next to the button
        // instead.
        if (!string.IsNullOrEmpty(StatusNotification.Title) && !StatusNotification.IsConnectionStatus)
        {
            __builder.OpenElement(16, "h6");
            __builder.AddAttribute(17, "class", "pe-5");
            __builder.AddAttribute(18, "b-hfq4dsjiaj");
            __builder.AddContent(19, R[StatusNotification.Title]);
            __builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(StatusNotification.Text.Message))
        {
            __builder.OpenElement(20, "p");
            __builder.AddAttribute(21, "class", "mb-0");
            __builder.AddAttribute(22, "b-hfq4dsjiaj");
            // The message text is built from Message and its Arguments by StringHelpers, not shown
            // raw.
            __builder.AddContent(23, StringHelpers.GetMessageText(R, StatusNotification.Text.Message, StatusNotification.Text.Arguments));
            __builder.CloseElement();
        }

        // The button row appears when either a button icon or a button text is set. It drops the
        // top margin (mt-0) when no message precedes it.
        if (!string.IsNullOrEmpty(StatusNotification.ButtonIconName) || !string.IsNullOrEmpty(StatusNotification.ButtonText))
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "d-flex justify-content-end align-items-center " + (string.IsNullOrEmpty(StatusNotification.Text.Message) ? "mt-0" : "mt-1"));
            __builder.AddAttribute(26, "b-hfq4dsjiaj");
            // Because this sits inside the button row, a connection status with a title but no
            // button icon or text shows no title at all.
            if (!string.IsNullOrEmpty(StatusNotification.Title) && StatusNotification.IsConnectionStatus)
            {
                __builder.OpenElement(27, "span");
                __builder.AddAttribute(28, "class", "me-2");
                __builder.AddAttribute(29, "b-hfq4dsjiaj");
                __builder.AddContent(30, R[StatusNotification.Title]);
                __builder.CloseElement();
            }

            __builder.OpenElement(31, "button");
            __builder.AddAttribute(32, "class", "btn btn-secondary d-flex place-items-center");
            __builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Microsoft.AspNetCore.Components.Web.MouseEventArgs _) =>
            {
                ButtonClicked();
            }));
            // Stops the click from reaching click handlers on ancestor elements, so pressing the
            // button triggers only ButtonClicked.
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 34, "onclick", value: true);
            __builder.AddAttribute(35, "b-hfq4dsjiaj");
            if (!string.IsNullOrEmpty(StatusNotification.ButtonIconName))
            {
                __builder.OpenElement(36, "span");
                // The icon gets right spacing only when text follows it. An icon-only button gets
                // me-0.
                __builder.AddAttribute(37, "class", "material-icons " + (string.IsNullOrEmpty(StatusNotification.ButtonText) ? "me-0" : "me-2"));
                __builder.AddAttribute(38, "b-hfq4dsjiaj");
                __builder.AddContent(39, StatusNotification.ButtonIconName);
                __builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(StatusNotification.ButtonText))
            {
                __builder.OpenElement(40, "span");
                __builder.AddAttribute(41, "class", "lh-1");
                __builder.AddAttribute(42, "b-hfq4dsjiaj");
                // The button text goes through R, while the icon name is used literally as the
                // ligature text.
                __builder.AddContent(43, R[StatusNotification.ButtonText]);
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        // The close button sits outside the row and is positioned absolutely over the card's
        // top-right corner.
        if (StatusNotification.IsDismissable)
        {
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "position-absolute top-0 end-0 p-2");
            __builder.AddAttribute(46, "b-hfq4dsjiaj");
            __builder.OpenElement(47, "button");
            __builder.AddAttribute(48, "type", "button");
            __builder.AddAttribute(49, "class", "btn-close scale-05 m-1");
            __builder.AddAttribute(50, "aria-label", "Close");
            __builder.AddAttribute(51, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SetIsDismissed));
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 52, "onclick", value: true);
            __builder.AddAttribute(53, "b-hfq4dsjiaj");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }


    /// <summary>
    /// Only forwards to the notification. This component sets no state and triggers no re-render
    /// itself.
    /// </summary>
    private void SetIsDismissed()
    {
        StatusNotification.Dismiss();
    }

    private void ButtonClicked()
    {
        // Passes the injected client's ScopeId along with the click.
        StatusNotification.ButtonClicked(Client.ScopeId);
    }
}
