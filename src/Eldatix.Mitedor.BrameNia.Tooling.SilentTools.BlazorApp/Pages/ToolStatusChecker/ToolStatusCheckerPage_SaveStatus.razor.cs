/*
 * Ends the tool status check. On initialization it hides the footer, sets the tool to its primary
 * color and saves the current measurement. It then shows a success panel with a check icon.
 * Clicking the panel resets the parent multipage.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    public class ToolStatusCheckerPage_SaveStatus : SubscribingComponent
    {
        #region Parameters

        [CascadingParameter] public Multipage Parent { get; set; }

        #endregion Parameters

        #region Injections

        [Inject] private ToolCheckModule ToolCheck { get; set; }

        #endregion Injections

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<HelpSlideStandAlone>(0);
            builder.AddComponentParameter(1, "InfoURL", "toolcheck/save");
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "h-100 w-100 d-grid align-content-center justify-content-center");
            builder.AddAttribute(5, "b-qn0n2onsue");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "button rounded text-muted");
            // The whole panel, icon and text included, is the click target that calls Exit.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Exit));
            builder.AddAttribute(9, "b-qn0n2onsue");
            builder.AddMarkupContent(10, "<span class=\"material-icons md-48 text-primary d-grid\" b-qn0n2onsue>check</span>\n        ");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "text-center");
            builder.AddAttribute(13, "b-qn0n2onsue");
            builder.OpenElement(14, "h5");
            builder.AddAttribute(15, "class", "mb-1");
            builder.AddAttribute(16, "b-qn0n2onsue");
            builder.AddContent(17, (string)R["ToolCheck_MeasurementSuccessful"]);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n            ");
            builder.OpenElement(19, "h6");
            builder.AddAttribute(20, "class", "fw-bold mb-1");
            builder.AddAttribute(21, "b-qn0n2onsue");
            builder.AddContent(22, (string)R["Common_ClickToClose"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        #endregion Rendering

        #region Methods

        protected override void OnInitialized()
        {
            // With the footer hidden, clicking the panel is the page's only way onward.
            Parent?.FooterHide();
            // The color is set before the measurement is saved.
            ToolCheck?.SetToPrimaryColor();
            // The save happens in OnInitialized, so it runs once per instance of this page, before
            // its first render and whether or not the user clicks.
            ToolCheck?.SaveCurrentMeasurement();
            // The base initializer is called after this page's own steps, unlike the other pages,
            // which call it first.
            base.OnInitialized();
        }

        private void Exit()
        {
            // Resetting the multipage is the only action on exit; nothing more is saved here.
            Parent?.Reset();
        }

        #endregion Methods
    }
}
