/*
 * Renders one news article as a clickable card showing the title, an optional badge, the published
 * date and the summary. A click anywhere on the outer div invokes ItemPushed with the article's
 * ID, and the parent decides what happens next. IsActive adds the "active" class to that div. Item
 * is read without null checks, so the parent must always set it.
 */
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.Common.Localization;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.News
{
    using Blazor.Components;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using System.Threading.Tasks;

    public class NewsItem : SubscribingComponent
    {
        [Parameter] public NewsArticleDataModel Item { get; set; }
        [Parameter] public EventCallback<string> ItemPushed { get; set; }

        [Parameter] public bool IsActive { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // When IsActive is false, the class is "py-3 " with a trailing space.
            builder.AddAttribute(1, "class", "py-3 " + (IsActive ? "active" : ""));
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Pushed));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "hover-enlarge");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "headline py-0 ps-2 ms-2 pe-2 me-2");

            builder.OpenElement(7, "h4");
            builder.AddAttribute(8, "class", "m-0");
            builder.AddContent(9, Item.Title);
            builder.CloseElement();

            // The badge appears only for new or updated items; when both flags are set, only the
            // New text is shown.
            if (Item.IsNew || Item.IsUpdated)
            {
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "badge bg-success me-2");
                if (Item.IsNew)
                    builder.AddContent(12, (string)R["NewsArticle_New"]);
                else if (Item.IsUpdated)
                    builder.AddContent(13, (string)R["NewsArticle_Updated"]);
                builder.CloseElement();
            }

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "d-inline-block dato fs-light px-0 text-muted mb-0");
            // "D" is the long date pattern of IAppCulture.PcCulture, so the wording and order
            // follow that culture.
            builder.AddContent(16, Item.PublishedDate.ToString("D", IAppCulture.PcCulture));
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(17, "\r\n        ");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "ps-0 pe-3 py-0");
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "fw-light px-3");
            builder.AddContent(22, Item.Summary);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Passes the item's ID to the parent; if no ItemPushed handler is bound, invoking it does
        /// nothing.
        /// </summary>
        private async Task Pushed()
        {
            await ItemPushed.InvokeAsync(Item.ID);
        }
    }
}
