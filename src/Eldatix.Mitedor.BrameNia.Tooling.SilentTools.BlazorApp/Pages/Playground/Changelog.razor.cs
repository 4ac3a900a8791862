/*
 * Shows a changelog page by reading a Markdown file embedded in this component's own assembly,
 * turning it into HTML, sanitizing that HTML and placing it in a scrollable Tile.
 * OnInitializedAsync fills the generatedHtml field, and BuildRenderTree only reads it, so the page
 * shows whatever was stored when initialization finished.
 */
using Ganss.Xss;
using Markdig;
using Microsoft.AspNetCore.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.Common.Logging;


namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
    [Route("/playground/changelog")]
    public class Changelog : ComponentBase
    {

        /// <summary>
        /// Holds the sanitized HTML. The MarkupString cast makes Blazor insert it as markup instead
        /// of escaping it as text. It keeps its default value when the resource is missing or
        /// empty, or when processing throws.
        /// </summary>
        private MarkupString generatedHtml;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Tile>(0);
            __builder.AddComponentParameter(1, "CssClass", "grs-1 gcs-1 gre-end gce-end");
            __builder.AddComponentParameter(2, "Title", "Changelog");
            // The child content wraps the HTML in a full-size scrollable div, so a long changelog
            // scrolls inside the tile instead of stretching it.
            __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenElement(4, "div");
                __builder2.AddAttribute(5, "class", "w-100 h-100 scrollable");
                __builder2.AddContent(6, generatedHtml);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }

        protected override Task OnInitializedAsync()
        {
            // Get the assembly where Changelog is defined
            System.Reflection.Assembly assembly = this.GetType().Assembly;

            // The resource name is built from the assembly name, so an assembly named Foo.App is
            // searched for a resource named Foo.App.changelog.md.
            string resourceName = assembly.GetName().Name + ".changelog.md";

            // Embedded markdown can't be updated in runtime
            using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A null stream means no resource with that name exists. In that case nothing is
                // generated and no warning is written.
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // Read the contents of the embedded resource
                        string markdownContent = reader.ReadToEnd();

                        // Process the Markdown content as needed
                        if (!string.IsNullOrEmpty(markdownContent))
                        {
                            try
                            {
                                // Process and sanitize the markdown
                                MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                                var raw = Markdig.Markdown.ToHtml(markdownContent, pipeline);
                                // The Markdig output can carry raw HTML taken from the Markdown
                                // source, so it goes through HtmlSanitizer before it is cast to
                                // MarkupString.
                                var sanitizer = new HtmlSanitizer();
                                generatedHtml = (MarkupString)sanitizer.Sanitize(raw);
                            }
                            catch (Exception ex)
                            {
                                // A failure only logs the exception message, and only when warning
                                // level is enabled. The page then keeps the earlier generatedHtml
                                // value.
                                if (Log.CheckLogLevel(LogLevel.Warning))
                                {
                                    Log.Write(LogLevel.Warning, "Failed to fetch or parse markdown: {0}", new object[]
                                    {
                                        ex.Message
                                    });
                                }
                            }
                        }
                    }
                }
            }

                return base.OnParametersSetAsync();
        }
    }
}
