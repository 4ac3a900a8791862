/*
 * Renders one status-bar entry for the bound StatusItem: an icon with optional busy, notification
 * and attention markers, plus inline connection titles and expandable description values when the
 * user preferences allow. Clicking the entry toggles an active state, and only while active and
 * with content to show does it open a StatusExtendedContainer. That container closes itself
 * through Deactivate. The active flag is mirrored into the scoped status manager's
 * CurrentlySelectedStatus, so the selection is shared beyond this component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.ClientBackend.Status;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Statusbar;

public class Status : SubscribingComponent
{
    /// <summary>
    /// Required input; OnInitialized and every render dereference it without a null check.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public StatusItem StatusItem { get; set; }

    private bool _isActive;
    private UserPreferences preferences;

    protected override void OnInitialized()
    {
        // Preferences are read once at initialization and held in the field that every later
        // render consults.
        preferences = settingsManager.GetSettings<UserPreferences>();
        base.OnInitialized();

        var notifications = StatusItem.Notifications.ToList();
        var descriptions = StatusItem.Descriptions.ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var notifications = StatusItem.Notifications.ToList();
        var descriptions = StatusItem.Descriptions.ToList();
        var status = statusManager.GetStatusItems().ToList();

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        // The entry gets the clickable class only when it has descriptions or notifications to
        // expand, and gets isActive while its panel is open.
        __builder.AddAttribute(2, "class", "icon-container d-flex align-items-center " + (descriptions.Count > 0 || notifications.Count > 0 ? " clickable " : string.Empty) + " icon-pushable " + (isActive ? " isActive " : string.Empty));
        __builder.AddAttribute(3, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Pushed));
        __builder.AddAttribute(4, "b-exx7iw1wju");
        // Connection titles appear inline only when the preference is explicitly true; a null
        // preferences object hides them.
        if (preferences?.IsShowingStatusInStatusbar == true && notifications != null && notifications.Count > 0)
        {
            foreach (StatusNotification notification in notifications)
            {
                if (notification?.IsConnectionStatus == true)
                {
                    // A divider is added unless the first status item holding a connection
                    // notification is the last item. For example, with 3 status items and that
                    // item at index 2, 2 + 1 < 3 is false, so no divider. If no item matches,
                    // FindIndex gives -1, and 0 < Count adds a divider.
                    if (status.FindIndex(n => n.Notifications.FirstOrDefault(x => x.IsConnectionStatus) != null) + 1 < status.Count)
                    {
                        __builder.AddMarkupContent(5, "<div class=\"hdiv mx-3\" b-exx7iw1wju></div>");
                    }

                    __builder.OpenElement(6, "span");
                    __builder.AddAttribute(7, "class", "px-1");
                    __builder.AddAttribute(8, "b-exx7iw1wju");
                    __builder.AddContent(9, notification?.Title);
                    __builder.CloseElement();
                }
            }


        }

        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "position-relative");
        __builder.AddAttribute(12, "b-exx7iw1wju");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "material-icons on-statusbar");
        __builder.AddAttribute(15, "b-exx7iw1wju");
        __builder.AddContent(16, StatusItem.IconName);
        __builder.CloseElement();
        if (StatusItem.IsBusy)
        {

            __builder.AddMarkupContent(17, "<span class=\"spinner-grow statusicon-addon\" role=\"status\" b-exx7iw1wju></span>");
        }

        if (StatusItem.IsNotified)
        {
            // IsNotified alone is not enough for the dot; at least one notification must also be
            // dismissable.
            if (notifications.Any(x => x.IsDismissable))
            {
                __builder.AddMarkupContent(18, "<div class=\"notification-dot statusicon-addon\" b-exx7iw1wju></div>");
            }
        }

        if (StatusItem.Attention != WarningStatus.None)
        {
            // None was excluded above, so only the three listed levels give a colour. Any other
            // value yields an empty class and a plain dot.
            string classString = StatusItem.Attention switch
            {
                WarningStatus.Warning => "bg-warning",
                WarningStatus.Danger => "bg-danger",
                WarningStatus.Success => "bg-success",
                _ => ""
            };

            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "notification-dot statusicon-addon " + classString);
            __builder.AddAttribute(21, "b-exx7iw1wju");
            __builder.CloseElement();
        }

        // The extended panel needs both the active state and some content, so activating an empty
        // entry shows nothing.
        if (isActive)
        {
            if (descriptions.Count > 0 || notifications.Count > 0)
            {
                __builder.OpenComponent<StatusExtendedContainer>(22);
                __builder.AddComponentParameter(23, "StatusNotifications", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Eldatix.Mitedor.BrameNia.ClientBackend.Status.StatusNotification>>(notifications));
                __builder.AddComponentParameter(24, "StatusDescriptions", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Eldatix.Mitedor.BrameNia.ClientBackend.Status.StatusDescription>>(descriptions));
                __builder.AddComponentParameter(25, "OnCloseEvent", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Deactivate)));
                __builder.CloseComponent();
            }
        }

        // Closes the position-relative wrapper; the outer div stays open so description values
        // render after the icon.
        __builder.CloseElement();

        if (preferences?.IsShowingStatusInStatusbar == true && descriptions != null && descriptions.Count > 0)
        {
            foreach (StatusDescription desc in descriptions)
            {
                // Only expandable descriptions are rendered inline. The number and the message are
                // each optional and emitted independently.
                if (desc?.IsExpandable == true)
                {
                    if (desc?.Number is not null)
                    {
                        __builder.OpenElement(26, "span");
                        __builder.AddAttribute(27, "class", "px-1");
                        __builder.AddAttribute(28, "b-exx7iw1wju");
                        // The number is formatted with the description's own format string, then
                        // followed by a space and desc.Unit passed through R. For example, 12.5
                        // with format "0.0" gives "12.5" followed by the R result.
                        __builder.AddContent(29, string.Format($"{desc.Number.Value.ToString(desc.NumberFormat)} {R[desc.Unit]}"));
                        __builder.CloseElement();
                    }

                    if (desc?.Message.Message is not null)
                    {
                        __builder.OpenElement(30, "span");
                        __builder.AddAttribute(31, "class", "px-1");
                        __builder.AddAttribute(32, "b-exx7iw1wju");
                        __builder.AddContent(33, StringHelpers.GetMessageText(R, desc.Message.Message, desc.Message.Arguments));
                        __builder.CloseElement();
                    }
                }
            }
        }

        __builder.CloseElement();
    }



    [Inject]
    private ISettingsManager settingsManager { get; set; }

    [Inject]
    private IScopedStatusManager statusManager { get; set; }
    /// <summary>
    /// Defaults to a fresh GUID-based value per instance, so separate entries get distinct element
    /// ids unless a caller sets one.
    /// </summary>
    public string Id { get; set; } = "status_" + Guid.NewGuid().ToString();
    private bool isActive
    {
        get
        {
            return _isActive;
        }
        // Every assignment also updates the shared selection: true publishes this StatusItem, and
        // false sets it to null.
        set
        {
            _isActive = value;
            statusManager.CurrentlySelectedStatus = value ? StatusItem : null;
        }
    }

    private void Pushed()
    {
        // XOR with true flips the flag, so repeated clicks open and close the panel and go through
        // the setter each time.
        isActive ^= true;
        // The re-render request's task is discarded, so the click handler returns without awaiting
        // it.
        _ = InvokeAsyncWithCulture(StateHasChanged);
    }

    private void Deactivate()
    {
        // Called by the extended container's close callback; it always clears the active state
        // rather than toggling it.
        isActive = false;
        _ = InvokeAsyncWithCulture(StateHasChanged);
    }

}
