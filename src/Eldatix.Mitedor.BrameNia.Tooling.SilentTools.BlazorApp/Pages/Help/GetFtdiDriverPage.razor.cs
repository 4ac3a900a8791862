/*
 * Renders the /help/getftdidriver page as one Tile whose body is a GetFtdiDriverMessage, titled
 * from base.R.
 */
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Help;

[Route("/help/getftdidriver")]
public class GetFtdiDriverPage : Blazor.Components.SubscribingComponent
{
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<Eldatix.Mitedor.BrameNia.Blazor.Components.Tile>(0);
		// A non-string entry throws on the cast when rendering.
		__builder.AddComponentParameter(1, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)base.R["ToolCheck_Driver"]));
		__builder.AddComponentParameter(2, "CssClass", (object)"grs-1 gcs-1 gre-end gce-end");
		// The fragment's sequence numbers continue from 4, so every frame keeps a distinct, stable
		// number for diffing.
		__builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<GetFtdiDriverMessage>(4);
			__builder2.CloseComponent();
		});
		// Closes the Tile after its parameters and content are added.
		__builder.CloseComponent();
	}
}
