/*
 * Builds the article body once per parameter update and renders it under the title and byline.
 * OnParametersSet parses the stored XML, converts it with Markdig, sanitizes it and caches it in
 * content. BuildRenderTree only reads that cached value, so a re-render does not reparse the
 * article.
 */
using System.Xml.Linq;
using Ganss.Xss;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.News
{
    using Blazor.Components;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;

    /// <summary>
    /// Shows one article of the news feed: its headline, date and author, and its content (the Atom content element that
    /// <see cref="NewsFeedDataSource"/> keeps, markdown or HTML, sanitized).
    /// </summary>
    public class NewsViewer : SubscribingComponent
    {
        [Parameter] public NewsArticleDataModel Article { get; set; }

        private MarkupString content;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            var text = string.Empty;
            if (!string.IsNullOrEmpty(Article?.Content))
            {
                var element = XElement.Parse(Article.Content);
                // For type "xhtml" the child nodes are turned back into markup, so <content
                // type="xhtml"><p>Hi</p></content> gives "<p>Hi</p>". For any other type, or no
                // type, Value returns the decoded text, so escaped HTML such as &lt;b&gt; becomes
                // <b> again.
                text = (string?)element.Attribute("type") == "xhtml" ? string.Concat(element.Nodes()) : element.Value;
            }
            // Markdig passes inline HTML through by default, so HTML content survives the markdown
            // step. The sanitizer then runs on the combined output. Empty or missing content gives
            // an empty MarkupString.
            content = (MarkupString)new HtmlSanitizer().Sanitize(Markdig.Markdown.ToHtml(text));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "px-3 py-3");

            builder.OpenElement(2, "h3");
            builder.AddContent(3, Article.Title);
            builder.CloseElement();

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "d-inline-block fs-light text-muted mb-3");
            // "D" is the long date pattern of the PC culture. " - Author" is appended only when
            // Author is non-empty.
            builder.AddContent(6, Article.PublishedDate.ToString("D", IAppCulture.PcCulture) + (string.IsNullOrEmpty(Article.Author) ? "" : " - " + Article.Author));
            builder.CloseElement();

            builder.OpenElement(7, "div");
            builder.AddContent(8, content);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
