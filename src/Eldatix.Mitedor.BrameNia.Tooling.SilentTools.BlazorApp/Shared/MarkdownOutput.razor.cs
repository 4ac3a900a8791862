/*
 * Loads embedded markdown by path, merges in referenced markdown and localized strings, converts
 * it to HTML with Markdig's advanced extensions and sanitizes it before rendering it as raw
 * markup. This runs on every parameter set, and the last generated HTML stays shown when the path
 * is empty, nothing is found or a step throws.
 */
using Markdig;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.Common.Logging;
using System;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared
{
    public class MarkdownOutput : ComponentBase
    {
        [Inject]
        private IFindMarkdown markdownFinder { get; set; } = null!;
        [Inject]
        private ILocalizer R { get; set; } = null!;
        /// <summary>
        /// Held as a MarkupString so Blazor emits it as HTML instead of escaping it; only sanitized
        /// output is assigned.
        /// </summary>
        private MarkupString generatedHtml;
        [Parameter]
        public string FilePath { get; set; } = string.Empty;
        private string MarkdownString { get; set; } = string.Empty;
        private Ganss.Xss.HtmlSanitizer HtmlSanitizer { get; set; } = new Ganss.Xss.HtmlSanitizer();

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.AddContent(0, generatedHtml);
        }

        protected override Task OnParametersSetAsync()
        {
            if (!string.IsNullOrEmpty(FilePath))
            {
                try
                {
                    string? markdown = markdownFinder.GetEmbeddedMarkdown(FilePath);

                    if (markdown != null)
                    {
                        // The language-string step below works on this merged text, so it also
                        // covers markdown inserted here.
                        markdown = HelpslideMarkdownRazor.InsertReferencedMarkdown(markdown, markdownFinder);
                        markdown = HelpslideMarkdownRazor.InsertLanguageStrings(markdown, R);

                        var pipeline = new Markdig.MarkdownPipelineBuilder()
                                            .UseAdvancedExtensions()
                                            .Build();
                        string unsanitizedHtml = Markdig.Markdown.ToHtml(markdown, pipeline);
                        // Sanitizing the final HTML covers markup from the file, the inserted
                        // markdown and the language strings alike.
                        generatedHtml = (MarkupString)HtmlSanitizer.Sanitize(unsanitizedHtml);
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and generatedHtml keeps its previous
                    // value.
                    Log.Write(LogLevel.Warning, "Failed to fetch or parse markdown from: {0}", ex.Message);
                }
            }

            return base.OnParametersSetAsync();
        }

    }
}
