/*
 * Renders a dropdown list entry as an li holding a button with an icon and title, and optionally a
 * verify panel with a Danger button. Without verification, a click on the button invokes OnClick
 * at once. With IsVerifyNeeded, the click only toggles IsVerifyActive, which shows the panel as
 * active. OnClick then runs from the panel's Verify action button, which also hides the panel
 * again. A disabled item ignores clicks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public class PopoverListItem : ComponentBase
    {
        /// <summary>
        /// Set by clicks on a verify item and reset by the Verify action button; "active" is added
        /// to the verify container's class while it is true.
        /// </summary>
        private bool IsVerifyActive;

        [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object> AdditionalAttributes { get; set; }
        [Parameter] public bool IsActive { get; set; }
        [Parameter] public string Title { get; set; } = string.Empty;
        [Parameter] public string Icon { get; set; } = string.Empty;
        [Parameter] public EventCallback OnClick { get; set; }
        [Parameter] public bool IsCloseOnClickDisabled { get; set; }
        [Parameter] public bool IsDisabled { get; set; }
        [Parameter] public bool IsVerifyNeeded { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Verify items get "neverExit" as well as items that turn it off explicitly, since
            // their first click must not be the final action.
            var buttonClass = "dropdown-item "
                + (IsCloseOnClickDisabled || IsVerifyNeeded ? "neverExit" : string.Empty) + " "
                + (IsDisabled ? "disabled" : string.Empty) + " "
                + (IsActive ? "active" : string.Empty);

            builder.OpenElement(0, "li");
            builder.AddMultipleAttributes(1, AdditionalAttributes);

            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", buttonClass);
            // Also guarded in HandleOnClick, so a disabled item does nothing even if a click event
            // arrives.
            builder.AddAttribute(5, "disabled", IsDisabled);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOnClick));

            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "material-icons");
            builder.AddContent(9, Icon);
            builder.CloseElement();

            builder.AddMarkupContent(10, " ");
            builder.AddContent(11, Title);
            builder.CloseElement();

            if (IsVerifyNeeded)
            {
                // The container gets "neverExit" only when IsCloseOnClickDisabled is set, so the
                // Verify button otherwise keeps the normal closing behaviour.
                var verifyClass = "verify-container "
                    + (IsCloseOnClickDisabled ? "neverExit" : string.Empty) + " "
                    + (IsVerifyActive ? "active" : string.Empty);

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", verifyClass);

                builder.OpenComponent<Button>(14);
                builder.AddComponentParameter(15, "Color", ButtonColor.Danger);
                builder.AddComponentParameter(16, "class", "rounded-0 h-100 w-100");
                builder.AddComponentParameter(17, "Icon", "crisis_alert");
                // Runs the action and closes the verify panel.
                builder.AddComponentParameter(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    OnClick.InvokeAsync();
                    IsVerifyActive = false;
                }));
                builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(20, "Verify action")));
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Disabled: nothing happens. No verification: OnClick runs. With verification: the first
        /// click shows the panel and a second click hides it again without running the action.
        /// </summary>
        private void HandleOnClick()
        {
            if (IsDisabled)
            {
                return;
            }

            if (IsVerifyNeeded is false)
            {
                OnClick.InvokeAsync();
            }
            else
            {
                IsVerifyActive = !IsVerifyActive;
            }
        }
    }
}
