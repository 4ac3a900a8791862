/*
 * Shows two tiles fed by the injected NewsFeedDataSource: a list of articles with the largest ID
 * first, and a viewer for the selected article. Each tile shows a loading spinner until it has
 * something to show. After the first render the component listens for FeedUpdated and unsubscribes
 * in Dispose. If no article is selected, each render picks the one with the largest key. Clicking
 * a list entry selects it, marks it as read and queues a cache update.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.ToolStatusCheck;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;
using static Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data.NewsFeedDataSource;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using System.Net.Mail;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.News;

public class NewsFeed : SubscribingComponent
{
	/// <summary>
	/// The selected article; it drives both the viewer and the active flag of each list entry.
	/// </summary>
	private NewsArticleDataModel? Item;
	public List<NewsArticleDataModel> ArticlesList;

	[Inject]
	private NewsFeedDataSource newsFeed { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Tile>(0);
		builder.AddComponentParameter(1, "CssClass", "place-news-List px-0 py-0");
		builder.AddComponentParameter(2, "InfoURL", "news");
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(list =>
		{
			list.OpenElement(4, "div");
			list.AddAttribute(5, "class", "scrollable h-100 w-100 my-3");
			if (newsFeed.Articles.Count == 0)
			{
				list.OpenElement(6, "div");
				list.AddAttribute(7, "class", "h-100 w-100 d-flex justify-content-center align-items-center");
				list.OpenComponent<Loading_Large>(8);
				list.CloseComponent();
				list.CloseElement();
			}
			else
			{
				// An ascending order by ID, reversed, lists the largest ID first. SetKey ties each
				// NewsItem to its article key, so entries keep their state when new articles shift
				// the order.
				foreach (var article in newsFeed.Articles.OrderBy(entry => entry.Value.ID).Reverse().ToList())
				{
					list.OpenComponent<NewsItem>(9);
					list.AddComponentParameter(10, "Item", article.Value);
					// Only the entry whose key equals the selected article's ID is active. While
					// Item is null, no entry is active.
					list.AddComponentParameter(11, "IsActive", article.Key == Item?.ID);
					list.AddComponentParameter(12, "ItemPushed", EventCallback.Factory.Create<string>(this, SetActiveNewsArticle));
					list.SetKey(article.Key);
					list.CloseComponent();
				}
			}
			list.CloseElement();
		}));
		builder.CloseComponent();
		builder.AddMarkupContent(13, "\r\n\r\n");
		builder.OpenComponent<Tile>(14);
		builder.AddComponentParameter(15, "CssClass", "place-news-Viewer p-0");
		builder.AddAttribute(16, "ChildContent", (RenderFragment)(viewer =>
		{
			if (Item is null)
			{
				viewer.OpenElement(17, "div");
				viewer.AddAttribute(18, "class", "h-100 w-100 d-flex justify-content-center align-items-center");
				viewer.OpenComponent<Loading_Large>(19);
				viewer.CloseComponent();
				viewer.CloseElement();
			}
			else
			{
				viewer.OpenElement(20, "div");
				viewer.AddAttribute(21, "class", "p-0 overflow-auto");
				viewer.OpenComponent<NewsViewer>(22);
				viewer.AddComponentParameter(23, "Article", Item);
				viewer.CloseComponent();
				viewer.CloseElement();
			}
		}));
		builder.CloseComponent();
	}

	protected override void OnParametersSet()
	{
		base.OnParametersSet();
	}
	protected override void OnAfterRender(bool firstRender)
	{
		base.OnAfterRender(firstRender);

		if (firstRender)
		{
			// The handler is attached only on the first render, and Dispose removes it.
			newsFeed.FeedUpdated += FeedChanged;
		}

		var keys = newsFeed.Articles.Keys;

		// This runs after a render and only while nothing is selected. It picks the article with
		// the largest key and then requests another render so the viewer replaces its spinner.
		if (Item is null && keys.Count > 0)
		{
			var maxKey = keys.Max();
			newsFeed.Articles.TryGetValue(maxKey, out Item);

			InvokeAsyncWithCulture(StateHasChanged);
		}
	}

	private void FeedChanged()
	{
		// A feed update requests a re-render, so new articles appear and the list spinner gives
		// way to entries.
		InvokeAsyncWithCulture(StateHasChanged);
	}

	private void SetActiveNewsArticle(string id)
	{
		// When the ID is found, the article is selected and its IsNew flag is cleared. The cache
		// update is queued through InvokeAsync, so the change is persisted.
		if (newsFeed.Articles.TryGetValue(id, out Item))
		{
			Item.IsNew = false;
			InvokeAsync(newsFeed.UpdateCacheAsync);
		}
	}

	public override void Dispose()
	{
		base.Dispose();
		newsFeed.FeedUpdated -= FeedChanged;
	}
}
