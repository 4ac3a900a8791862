/*
 * Renders a positioned div around ChildContent, with InlineCss as its style. Its class combines
 * WarningClass, the fixed "warningState position-absolute" classes and CssClass. Nothing is
 * emitted on the first render; OnAfterRender sets hasRendered, so the div appears from a later
 * render on, for example one caused by a parameter update.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.LiveView
{
    public class WarningRim : SubscribingComponent
    {
        private string _WarningClass = default!;
        private bool hasRendered;

        [Parameter] public string CssClass { get; set; } = default!;
        [Parameter]
        public string InlineCss
        {
            get {return _InlineCss;}
            set {
                // StateHasChanged is passed to the inherited InvokeAsyncWithCulture only when the
                // value actually changes, so setting the same value again asks for no extra
                // render.
                if (value != _InlineCss)
                {
                    _InlineCss = value;
                    InvokeAsyncWithCulture(StateHasChanged);
                }
            }
        }

        private string _InlineCss { get; set; } = default!;

        [Parameter] public RenderFragment ChildContent { get; set; } = default!;

        [Parameter]
        public string WarningClass
        {
            get { return _WarningClass; }
            set
            {
                if (value != _WarningClass)
                {
                    _WarningClass = value;
                    InvokeAsyncWithCulture(StateHasChanged);
                }
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (hasRendered)
            {
                builder.OpenElement(0, "div");
                // With WarningClass "x" and CssClass "y", the class becomes "x warningState
                // position-absolute y".
                builder.AddAttribute(1, "class", WarningClass + " warningState position-absolute " + CssClass);
                builder.AddAttribute(2, "style", InlineCss);
                builder.AddContent(3, ChildContent);
                builder.CloseElement();
            }
        }
       
        protected override void OnAfterRender(bool firstRender)
        {
            if(firstRender == true)
            {
                hasRendered = true;
            }

            base.OnAfterRender(firstRender);
        }
    }
}
