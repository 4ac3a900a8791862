/*
 * Renders the metadata step of the wizard: a help slide plus a metadata form. On initialization it
 * shows the parent's footer, enables and shows Next, and routes Next clicks to
 * HandleOnNextButtonEvent, which asks the form to try to continue. The form answers through
 * ContinueEvent: true advances the wizard, and false resets it. Dispose removes the Next routing
 * and the subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    public class ToolStatusCheckerPage_MetadataInput : SubscribingComponent
    {
        #region Parameters

        /// <summary>
        /// Supplied by the enclosing Multipage; null outside one, which is why each use is guarded.
        /// </summary>
        [CascadingParameter] public Multipage Parent { get; set; }

        #endregion Parameters

        #region Components

        private ToolStatusChecker_MetadataForm MetadataForm;

        #endregion Components

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<HelpSlideStandAlone>(0);
            builder.AddComponentParameter(1, "InfoURL", "toolcheck/metadataInput");
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "d-grid setupContainer h-100");
            builder.AddAttribute(5, "b-zidqf83vom");
            builder.OpenComponent<ToolStatusChecker_MetadataForm>(6);
            // The form reports its outcome here when it has finished.
            builder.AddComponentParameter(7, "ContinueEvent", EventCallback.Factory.Create<bool>(this, ExitEventHandler));
            builder.AddComponentReferenceCapture(8, value => MetadataForm = (ToolStatusChecker_MetadataForm)value);
            builder.CloseComponent();
            builder.CloseElement();
        }

        #endregion Rendering

        protected override void OnInitialized()
        {
            base.OnInitialized();

            if (Parent != null)
            {
                Parent.FooterShow();
                Parent.ButtonNextEnable();
                Parent.ButtonNextShow();
                // Paired with Dispose, which disables this handling and unsubscribes, so Next
                // clicks stop reaching this component once it is gone.
                Parent.ExternalNextButtonHandlingEnable();
                Parent.OnNextButtonEvent += HandleOnNextButtonEvent;
            }
        }
        private void ExitEventHandler(bool goNext)
        {
            // A false result, or a true one with no parent, goes to Reset; with no parent that
            // call does nothing.
            if (goNext && Parent != null)
            {
                Parent.GoToNext();
            }
            else
            {
                Parent?.Reset();
            }

        }
        private void HandleOnNextButtonEvent(object sender, EventArgs e)
        {
            // Ignored if the form has not been captured yet, that is, before the first render.
            MetadataForm?.TryNext();
        }

        public override void Dispose()
        {
            if (Parent != null)
            {
                Parent.ExternalNextButtonHandlingDisable();
                Parent.OnNextButtonEvent -= HandleOnNextButtonEvent;
            }
        }
    }
}
