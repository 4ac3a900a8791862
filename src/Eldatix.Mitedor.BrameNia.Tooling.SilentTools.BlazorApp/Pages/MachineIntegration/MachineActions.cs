/*
 * Renders a routed help page with two Tiles that list user-available machine actions from
 * KnownActionsMetadata, each entry drawn by MachineActionDescription. Both tiles share one layout:
 * a localized title, a rule, a header paragraph beside a row of three icons, then the filtered
 * actions. The first tile drops actions whose Direction is ToMachine and passes ActiveDirection
 * FromMachine to each entry; the second drops FromMachine actions and passes ToMachine. The lists
 * are recomputed on every render, and their order follows the enumeration order of
 * KnownActionsMetadata.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;
using static Eldatix.Mitedor.BrameNia.ClientBackend.SilentTools.MachineIntegration.KnownActions;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.MachineIntegration
{
    [Route("/help/machine/actions")]
    public class MachineActions : ComponentBase
    {
        /// <summary>
        /// Localizer for all titles and header texts; each lookup is cast to string before being
        /// passed to a component or element.
        /// </summary>
        [Inject]
        private ILocalizer R { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tile>(0);
            builder.AddComponentParameter(1, "CssClass", "placer-mi-actions-l scrollable");
            builder.AddComponentParameter(2, "Title", (string)R["AvailableMachineActions_WidgetToMachine.Title"]);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(4, "<hr class=\"my-1\">\r\n    ");
                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "scrollable mt-3");
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "d-flex pe-3 text-muted");
                content.OpenElement(9, "div");
                content.OpenElement(10, "p");
                content.AddContent(11, (string)R["AvailableMachineActions_ToMachine_Header.Text"]);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(12, "\r\n            ");
                // Static markup for the direction icons; the span texts are icon names read by the
                // material-icons class, so editing them changes the pictured icon.
                content.AddMarkupContent(13, "<div class=\"d-flex flex-row ms-3 place-items-center\"><span class=\"material-icons md-36\">bramenia</span>\r\n                <span class=\"material-icons md-36 mx-1\">arrow_right_alt</span>\r\n                <span class=\"material-icons md-36\">depreciated_machine</span></div>");
                content.CloseElement();
                // Keeps an action only if it is flagged IsAvailableToUser and its Direction is
                // anything other than ToMachine. An action whose direction is neither named value
                // would therefore appear in this tile and in the second one as well.
                foreach (var action in KnownActionsMetadata.Where(a => a.Value.Direction != ActionDirection.ToMachine && a.Value.IsAvailableToUser))
                {
                    // Every iteration reuses sequence number 14 and no key is set, so Blazor
                    // matches these components to the previous render by position. If the metadata
                    // order changes, existing instances receive new parameters rather than being
                    // moved.
                    content.OpenComponent<MachineActionDescription>(14);
                    content.AddComponentParameter(15, "ActiveDirection", ActionDirection.FromMachine);
                    content.AddComponentParameter(16, "ActionMetadata", action.Value);
                    content.CloseComponent();
                }
                content.CloseElement();
            }));
            builder.CloseComponent();
            // Separator markup between the tiles; the second tile repeats the first's structure
            // with its own sequence numbers, 18 to 34.
            builder.AddMarkupContent(17, "\r\n\r\n");

            builder.OpenComponent<Tile>(18);
            builder.AddComponentParameter(19, "CssClass", "placer-mi-actions-r scrollable");
            builder.AddComponentParameter(20, "Title", (string)R["AvailableMachineActions_WidgetFromMachine.Title"]);
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(22, "<hr class=\"my-1\">\r\n    ");
                content.OpenElement(23, "div");
                content.AddAttribute(24, "class", "scrollable mt-3");
                content.OpenElement(25, "div");
                content.AddAttribute(26, "class", "d-flex pe-3 text-muted");
                content.OpenElement(27, "div");
                content.OpenElement(28, "p");
                content.AddContent(29, (string)R["AvailableMachineActions_FromMachine_Header.Text"]);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(30, "\r\n            ");
                content.AddMarkupContent(31, "<div class=\"d-flex flex-row ms-3 place-items-center\"><span class=\"material-icons md-36\">depreciated_machine</span>\r\n                <span class=\"material-icons md-36 mx-1\">arrow_right_alt</span>\r\n                <span class=\"material-icons md-36\">bramenia</span></div>");
                content.CloseElement();
                // Mirror of the first filter: excludes FromMachine actions, keeps only
                // user-available ones, and gives each entry ActiveDirection ToMachine.
                foreach (var action in KnownActionsMetadata.Where(a => a.Value.Direction != ActionDirection.FromMachine && a.Value.IsAvailableToUser))
                {
                    content.OpenComponent<MachineActionDescription>(32);
                    content.AddComponentParameter(33, "ActiveDirection", ActionDirection.ToMachine);
                    content.AddComponentParameter(34, "ActionMetadata", action.Value);
                    content.CloseComponent();
                }
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
