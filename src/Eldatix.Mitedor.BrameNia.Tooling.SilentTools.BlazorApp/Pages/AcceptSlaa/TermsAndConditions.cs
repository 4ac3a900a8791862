using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.AcceptSlaa;

/// <summary>
/// The software licence agreement (SLAA) that the user accepts: <see cref="AppState"/> asks for acceptance again when
/// its major or minor version is above the one last accepted.
/// </summary>
public static class TermsAndConditions
{
    public const string Version = "1.0.0";
}

/// <summary>
/// Shows the text of the software licence agreement: the embedded help markdown "termsAndConditions" (see FindMarkdown).
/// </summary>
public class TermsAndConditionsContainer : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MarkdownOutput>(0);
        builder.AddComponentParameter(1, "FilePath", "termsAndConditions");
        builder.CloseComponent();
    }
}
