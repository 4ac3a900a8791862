/*
 * Loads a help markdown text from the assembly's embedded resources, choosing the resource by
 * InfoFilePath and the current UI culture. It also ties a JavaScript full-scroll behaviour to the
 * component's lifetime. OnInitialized reads the text into MarkdownString, the first render calls
 * FullScrollInitiate with tileId, and Dispose calls FullScrollDispose after the base disposal.
 */
namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;

/// <summary>
/// ScrollViewer-class.
/// </summary>
public partial class InfoScrollViewer : SubscribingComponent
{
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    private string tileId { get; set; } = "fullScrollParent";

    /// <summary>
    /// This is the path to the fil seϳekt to populate the popup.
    /// </summary>
    [Parameter]
    public string InfoFilePath { get; set; } = default!;

    [Inject]
    private IAppCulture appCulture { get; set; } = default!;

    private string MarkdownString { get; set; } = default!;

    protected override void OnInitialized()
    {
        var language = appCulture.UICulture?.Name.Replace("-", "_");
        var assembly = this.GetType().Assembly;
        var rootDirectory = assembly.GetName().Name + ".markdown.md";
        var assemblyFilePath = "_";
        List<string> potentialPaths = new List<string>();
        if (!string.IsNullOrEmpty(InfoFilePath))
        {
            assemblyFilePath = InfoFilePath.Replace("/", ".");
            // Candidates are tried in order, culture-specific first. For assembly Asm, culture
            // en-US and path a/b, the candidates are Asm.markdown.md_en_US.help.a.b.md and then
            // Asm.markdown.md.help.a.b.md. Without an InfoFilePath the list stays empty and
            // MarkdownString is never assigned.
            potentialPaths.Add($"{rootDirectory}_{language}.help.{assemblyFilePath}.md");
            potentialPaths.Add(rootDirectory + ".help." + assemblyFilePath + ".md");
        }

        string[] resourceNames = assembly.GetManifestResourceNames();
        foreach (var path in potentialPaths)
        {
            // Checking the resource name list first means a stream is only requested for names
            // that exist.
            if (resourceNames.Contains(path))
            {
                using var stream = assembly.GetManifestResourceStream(path);
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    {
                        MarkdownString = reader.ReadToEnd();
                    }

                    // Stops at the first resource read, so a culture-specific file wins over the
                    // neutral one.
                    break;
                }
            }
        }

        base.OnInitialized();
    }

    /// <summary>
    /// Gets or sets a value indicating whether the control has been fully rendered.
    /// </summary>
    private bool HasRendered { get; set; }

    /// <inheritdoc />
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs only after the first render, once the DOM exists. The returned task is not
            // awaited.
            JSRuntime.InvokeVoidAsync("FullScrollInitiate", this.tileId);
        }

        return base.OnAfterRenderAsync(firstRender);
    }

    public override void Dispose()
    {
        base.Dispose();
        JSRuntime.InvokeVoidAsync("FullScrollDispose");
    }
}
