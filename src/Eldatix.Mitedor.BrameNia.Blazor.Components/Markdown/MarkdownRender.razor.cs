/*
 * Renders a markdown parameter as sanitized HTML divided into numbered pages, showing one page at
 * a time. Each assignment to MarkdownString converts the text, rebuilds the page dictionary
 * through GenerateDictionary and selects a start page from Page. PageUp and PageDown then clamp
 * ShowPage to the available range.
 */
namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Markdig;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;

using static Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown.HelpslideMarkdownRazor;

public partial class MarkdownRender : ComponentBase
{
    [Inject]
    private ILocalizer R { get; set; } = default!;

    [Inject]
    private IFindMarkdown markdownFinder { get; set; } = default!;

    private Ganss.Xss.HtmlSanitizer HtmlSanitizer { get; set; } = new Ganss.Xss.HtmlSanitizer();

    [Parameter]
    public int? Page { get; set; }


    private string? markdownString;
    [Parameter]
    public string MarkdownString
    {
        get => markdownString;
        set
        {
            markdownString = value;
            MarkupString converted = ConvertStringToMarkupString(value);
            string convertedString = converted.ToString();
            // The dictionary is rebuilt on every assignment, including when the conversion yields
            // no text.
            HtmlMarkup = GenerateDictionary(convertedString);
            SetPage(GetStartPage() ?? HtmlMarkup.Keys.First());
        }
    }

    private int ShowPage { get; set; }

    private Dictionary<int, MarkupString> HtmlMarkup { get; set; } = new();

    private void SetPage(int page)
    {
        ShowPage = page;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// With keys 0 to 3, Page 2 is a key and is kept. Page 9 exceeds the count of 4 and maps to the
    /// last key, 3. Page 4 or null gives null, so the setter uses the first key.
    /// </summary>
    private int? GetStartPage() =>
        Page switch
        {
            int i when HtmlMarkup.ContainsKey(i) => Page,
            int i when i > HtmlMarkup.Count => HtmlMarkup.Keys.Last(),
            _ => null
        };

    public void PageUp()
    {
        ShowPage--;
        if (ShowPage < 0)
        {
            ShowPage = 0;
        }

        InvokeAsync(StateHasChanged);
    }

    public void PageDown()
    {
        var max = (HtmlMarkup?.Count() ?? 1) - 1;
        ShowPage++;
        if (ShowPage > max)
        {
            ShowPage = max;
        }

        InvokeAsync(StateHasChanged);
    }


    /// <summary>
    /// A new Markdig pipeline with advanced extensions is built on each call. The rendered HTML
    /// passes through HtmlSanitizer because MarkupString content is written to the page without
    /// escaping. Blank input returns a default MarkupString.
    /// </summary>
    private MarkupString ConvertStringToMarkupString(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            value = InsertReferencedMarkdown(value, markdownFinder);
            value = InsertLanguageStrings(value, R);
            var html = Markdig.Markdown.ToHtml(value, new MarkdownPipelineBuilder().UseAdvancedExtensions().Build());
            return (MarkupString)HtmlSanitizer.Sanitize(html);
        }
        else
        {
            return default;
        }
    }
}
