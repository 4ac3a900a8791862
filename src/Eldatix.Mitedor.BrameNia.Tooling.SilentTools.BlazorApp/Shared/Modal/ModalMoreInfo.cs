/*
 * Shows a modal with help content. Activate loads the embedded markdown at FilePath, expands
 * referenced markdown and language strings, renders it to HTML with Markdig's advanced extensions,
 * sanitizes that HTML and then opens the modal.
 */
using Ganss.Xss;
using Markdig;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Modal;

public partial class ModalMoreInfo : SubscribingComponent
{
    [Inject] private IFindMarkdown markdownFinder { get; set; } = null!;

    [Parameter]
    public string FilePath { get; set; } = string.Empty;

    [Parameter]
    public bool IsRequired { get; set; }
    
    private ModalGeneric Modal = new();

    private MarkupString generatedHtml;
    private string MarkdownString { get; set; } = string.Empty;

    private HtmlSanitizer HtmlSanitizer { get; set; } = new();

    public void Activate()
    {
        // Nothing happens for an empty path or when no markdown is found, so the modal stays
        // closed.
        if (!string.IsNullOrEmpty(FilePath))
        {
            var markdownContent = markdownFinder.GetEmbeddedMarkdown(FilePath, true);
            if (markdownContent != null)
            {
                // References are expanded before language strings, so placeholders inside inserted
                // markdown are processed too.
                markdownContent = HelpslideMarkdownRazor.InsertReferencedMarkdown(markdownContent, markdownFinder);
                markdownContent = HelpslideMarkdownRazor.InsertLanguageStrings(markdownContent, R);
                var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                string htmlMarkup = Markdig.Markdown.ToHtml(markdownContent, pipeline);
                HtmlSanitizer sanitizer = new HtmlSanitizer();
                // Sanitizing before the cast matters because Blazor renders a MarkupString as raw,
                // unescaped HTML.
                generatedHtml = (MarkupString)sanitizer.Sanitize(htmlMarkup);

                Modal?.Activate();
            }
        }
    }
}
