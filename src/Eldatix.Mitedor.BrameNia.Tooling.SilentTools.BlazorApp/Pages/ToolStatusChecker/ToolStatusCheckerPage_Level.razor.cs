/*
 * Shows the help slide for the level step above a tool setup graph, centred in a grid container.
 * Its only lifecycle work is to make the parent multipage's footer visible.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolSetup;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Multipage;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.ToolStatusChecker
{
    public class ToolStatusCheckerPage_Level : ComponentBase
    {
        #region Parameters

        [CascadingParameter] public Multipage Parent { get; set; }

        #endregion Parameters

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<HelpSlideStandAlone>(0);
            builder.AddComponentParameter(1, "InfoURL", "toolcheck/level");
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n");
            builder.OpenElement(3, "div");
            // The outer grid fills the page height, and the inner grid centres the graph both
            // ways.
            builder.AddAttribute(4, "class", "d-grid setupContainer h-100");
            builder.AddAttribute(5, "b-zf19d51xim");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-grid justify-self-center justify-items-center align-content-center w-min-content");
            builder.AddAttribute(8, "b-zf19d51xim");
            // The graph gets no parameters from this page.
            builder.OpenComponent<ToolSetupGraph>(9);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        #endregion Rendering

        #region Methods

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Only the footer is touched; the Next button and close verification are left in
            // whatever state an earlier page set.
            Parent?.FooterShow();
        }

        #endregion Methods
    }
}
