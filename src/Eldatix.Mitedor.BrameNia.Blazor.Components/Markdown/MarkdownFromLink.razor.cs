namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;

/// <summary>
/// Class that converts a markdown text to HTML-code and writes it out.
/// </summary>
public partial class MarkdownFromLink : ComponentBase
{
    /// <summary>
    /// Gets or sets the URL to use.
    /// </summary>
    [Parameter]
    public string URL { get; set; } = default!;

    /// <summary>
    /// Gets or sets a value indicating whether the output is sanitized.
    /// </summary>
    [Parameter]
    public bool Sanitize { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether it is the sanitizing.
    /// </summary>
    private bool IsSanitizingRemoved { get; set; }

    /// <summary>
    /// Gets or sets the markdownText to render markdown from.
    /// </summary>
    private string MarkdownString { get; set; } = default!;

    protected override void OnInitialized()
    {
        var path = Directory.GetCurrentDirectory() + URL;
        MarkdownString = File.ReadAllText(path);
        base.OnInitialized();
    }
}
