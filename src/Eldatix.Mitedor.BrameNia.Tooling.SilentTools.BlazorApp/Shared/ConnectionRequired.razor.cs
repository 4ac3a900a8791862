/*
 * Shows its child content only while the current tool reports the Ready state, and otherwise shows
 * a tile that lists tools to connect to. It listens for changes of the current tool on the tool
 * service, and for state changes of whichever tool is current. On each switch it moves the state
 * handler from the old tool to the new one. Every event triggers a re-render, and Dispose removes
 * both handlers.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class ConnectionRequired : SubscribingComponent
    {
        /// <summary>
        /// Gets or sets the content to be rendered once a tool has been connected to.
        /// </summary>
        [Parameter]
        public RenderFragment? ChildContent { get; set; }
        /// <summary>
        /// Gets the current tool service.
        /// </summary>
        [Inject] private ICurrentToolService CurrentToolService { get; set; } = null!;
        /// <summary>
        /// Gets or sets css class used by tile.
        /// </summary>
        [Parameter]
        public string CssClass { get; set; } = "grs-1 gcs-1 gre-end gce-end scrollable";
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The service event is attached first, then the tool that is already current, because
            // the change event reports only later switches.
            CurrentToolService.CurrentToolChanged += CurrentToolService_CurrentToolChanged;
            if(CurrentToolService.CurrentTool != null)
            {
                CurrentToolService.CurrentTool.StateChanged += CurrentTool_StateChanged;
            }
        }

        /// <summary>
        /// Either value can be null when no tool was or is selected. Moving the handler keeps
        /// exactly one tool's state events wired to this component.
        /// </summary>
        private void CurrentToolService_CurrentToolChanged(object? sender, Common.ValueChangedEventArgs<IToolRepresentation?> e)
        {
            if (e.OldValue != null)
            {
                e.OldValue.StateChanged -= CurrentTool_StateChanged;
            }
            if (e.NewValue != null)
            {
                e.NewValue.StateChanged += CurrentTool_StateChanged;
            }
            // The re-render is queued through InvokeAsyncWithCulture instead of calling
            // StateHasChanged directly.
            InvokeAsyncWithCulture(StateHasChanged);
        }

        private void CurrentTool_StateChanged(object? sender, Common.ValueChangedEventArgs<ToolRepresentationState> e)
        {
            InvokeAsyncWithCulture(StateHasChanged);
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // A missing service, a missing tool or any state other than Ready all fall to the else
            // branch and show the connect tile.
            if (CurrentToolService?.CurrentTool?.State == ToolRepresentationState.Ready)
            {
                // If ChildContent is null, a ready tool renders nothing at all.
                __builder.AddContent(0, ChildContent);
            }
            else
            {
                // The tile takes the CssClass parameter, which by default spans the whole grid
                // area and scrolls. Its title comes from the localized resource R, and its body
                // centres the ToolList.
                __builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Tile>(1);
                __builder.AddComponentParameter(2, "CssClass", CssClass);
                __builder.AddComponentParameter(3, "InfoURL", "connect");
                __builder.AddComponentParameter(4, "Title", (string)R["Connection_ConnectTool"]);
                __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenElement(6, "div");
                    __builder2.AddAttribute(7, "class", "scrollable mt-1 h-100 d-grid place-content-center");
                    __builder2.OpenComponent<Pages.Connect.ToolList>(8);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                ));
                __builder.CloseComponent();
            }
        }

        public override void Dispose()
        {
            CurrentToolService.CurrentToolChanged -= CurrentToolService_CurrentToolChanged;
            // Detaches from the tool that is current at dispose time. This is the tool the change
            // handler last subscribed to.
            if (CurrentToolService.CurrentTool != null)
            {
                CurrentToolService.CurrentTool.StateChanged -= CurrentTool_StateChanged;
            }
            base.Dispose();
        }
    }
}
