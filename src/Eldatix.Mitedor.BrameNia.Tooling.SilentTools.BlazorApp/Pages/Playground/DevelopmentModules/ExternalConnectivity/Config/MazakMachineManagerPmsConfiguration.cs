/*
 * Renders the Blazor form fragment that edits the Mazak PMS host name held in the Settings model
 * the generic base supplies. The tree is a wrapper div holding a label, an InputText bound two-way
 * to Settings.HostName, and a ValidationMessage for the same property. Typing in the field updates
 * the model, which SaveSettings later persists.
 */
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.ExternalConnectivity.Config
{
    using System;
    using System.Linq.Expressions;

    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;

    using Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Pelvavel.Pms;

    public class MazakMachineManagerPmsConfiguration : GenericServiceConfig<MazakMachineManagerPms, MazakMachineManagerPmsConfigModel>
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals that Blazor uses to match elements across
            // renders, so any added node needs its own new number rather than a computed one.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mazak-machine-manager-pms-setup-grid");
            builder.AddAttribute(2, "b-r2zovapvhb");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "gcs-1");
            builder.AddAttribute(5, "b-r2zovapvhb");
            builder.AddMarkupContent(6, "<label for=\"hostName\" class=\"form-label text-muted \" b-r2zovapvhb>Host name</label>\n        ");

            builder.OpenComponent<InputText>(7);
            builder.AddComponentParameter(8, "id", "hostName");
            builder.AddComponentParameter(9, "class", "form-control");
            builder.AddComponentParameter(10, "Value", this.Settings.HostName);
            // ValueChanged writes each edit back into Settings.HostName, and ValueExpression names
            // that field for the edit context's validation state.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => this.Settings.HostName = value));
            builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<string>>)(() => this.Settings.HostName));
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\n        ");

            builder.OpenComponent<ValidationMessage<string>>(14);
            // For must point at the same property as ValueExpression above, or messages for the
            // field would not appear here.
            builder.AddComponentParameter(15, "For", (Expression<Func<string>>)(() => this.Settings.HostName));
            builder.AddComponentParameter(16, "class", "invalid-feedback");
            builder.CloseComponent();

            // Closes the inner div first, then the grid div, keeping the opens and closes
            // balanced.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
