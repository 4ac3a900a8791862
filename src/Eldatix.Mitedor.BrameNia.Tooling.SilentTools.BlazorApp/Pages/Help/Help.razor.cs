/*
 * Shows the embedded markdown for Subject as slides, through HelpSlideMarkdownRender. Keys, the
 * mouse wheel, touch swipes, mouse drags and clicks near the top or bottom edge all turn into
 * PageUp or PageDown calls on the captured renderer. After every render the scroll container takes
 * focus so key events reach it. The window size is also read through the JavaScript function
 * "getWindowDimensions" for the click zones.
 */
using Markdig;
using Markdig.Extensions.CustomContainers;
using Markdig.Renderers.Normalize;
using Markdig.Syntax;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;
using System;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Help;

[Route("/help")]
[Route("/help/{Subject}/{Page:int?}")]
public class Help : Blazor.Components.SubscribingComponent
{
	private ElementReference scrollRef;

	[Inject]
	private IJSRuntime JSRuntime { get; set; }

	/// <summary>
	/// Starts as a separate instance so the handlers have a target before the first render; the
	/// reference capture replaces it with the rendered component.
	/// </summary>
	private HelpSlideMarkdownRender markRef = new HelpSlideMarkdownRender();

	private string tileId { get; set; } = "fullScrollParent";

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<Blazor.Components.Tile>(0);
		__builder.AddComponentParameter(1, "CssClass", (object)"grs-1 gre-end gcs-1 gce-end overflow-hidden p-0");
		__builder.AddComponentParameter(2, "Id", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(tileId));
		__builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
		{
			__builder2.OpenElement(4, "div");
			__builder2.AddAttribute(5, "id", "pageScrollSections");
			__builder2.AddAttribute(6, "class", "scroll-container");
			__builder2.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeydown));
			__builder2.AddAttribute(8, "onmousewheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnWheel));
			// A tabindex of 0 makes the div focusable, which keydown events and FocusAsync both
			// need.
			__builder2.AddAttribute(9, "tabindex", "0");
			__builder2.AddAttribute(10, "ontouchstart", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, SetYPosTouch));
			__builder2.AddAttribute(11, "ontouchmove", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, ScrollBySwipe));
			__builder2.AddAttribute(12, "onmousedown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SetYPosClick));
			__builder2.AddAttribute(13, "onmousemove", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ScrollByDragging));
			// Captured here so OnAfterRenderAsync can focus this container.
			__builder2.AddElementReferenceCapture(14, __value => scrollRef = __value);
			__builder2.OpenElement(15, "section");
			__builder2.OpenComponent<HelpSlideMarkdownRender>(16);
			__builder2.AddComponentParameter(17, "Page", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(Page));
			__builder2.AddComponentParameter(18, "MarkdownString", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(MarkdownString));
			__builder2.AddComponentReferenceCapture(19, __value => markRef = (HelpSlideMarkdownRender)__value);
			__builder2.CloseComponent();
			__builder2.CloseElement();
			__builder2.CloseElement();
		});
		__builder.CloseComponent();
	}

	[Parameter]
	public string Subject { get; set; }

	[Parameter]
	public int Page { get; set; }

	[Inject]
	private IFindMarkdown markdownFinder { get; set; }

	private string MarkdownString { get; set; }

	public int Height { get; set; }
	public int Width { get; set; }

	private async Task GetWindowDimensions()
	{
		var dimension = await JSRuntime.InvokeAsync<WindowDimension>("getWindowDimensions");
		Height = dimension.Height;
		Width = dimension.Width;
	}
	public class WindowDimension
	{
		public int Width { get; set; }
		public int Height { get; set; }
	}

	/// <summary>
	/// Vertical position where the current press or touch began, or where the last page change
	/// happened. The swipe and drag handlers measure their movement from it.
	/// </summary>
	double lastY;

	private void SetYPosTouch(Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
	{
		// Only the first finger on the element is tracked.
		lastY = e.TargetTouches[0].ClientY;
	}

	private void SetYPosClick(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
	{
		lastY = e.ClientY;
		// Height stays 0 until GetWindowDimensions has run, and until then a click only records
		// its position.
		if (Height == 0)
		{
			return;
		}
		// With Height 900, a click above 297 pages up, one below 603 pages down, and the band
		// between does nothing.
		if (lastY < 0.33*Height)
		{
			markRef.PageUp();
		}
		else if (lastY > 0.67*Height)
		{
			markRef.PageDown();
		}
	}

	private void ScrollBySwipe(Microsoft.AspNetCore.Components.Web.TouchEventArgs e)
	{
		int threshold = 25;
		double currentClientY = e.TargetTouches[0].ClientY;
		double deltaY = currentClientY - lastY;
		// A finger moving up by more than 25 pages down, as in touch scrolling. lastY moves only
		// when a page changes, so each further 25 of travel turns one more page. For example, from
		// 400 to 370 gives a delta of -30, one PageDown, and lastY becomes 370.
		if (deltaY < -threshold)
		{
			lastY = currentClientY;
			markRef.PageDown();
		}
		else if (deltaY > threshold)
		{
			lastY = currentClientY;
			markRef.PageUp();
		}
	}

	private void ScrollByDragging(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
	{
		int threshold = 25;
		// Buttons equal to 1 means only the primary button is held. Unlike a swipe, dragging
		// downward pages down.
		if (e.Buttons == 1)
		{
			double currentClientY = e.ClientY;
			double deltaY = currentClientY - lastY;
			if (deltaY > threshold)
			{
				lastY = currentClientY;
				markRef.PageDown();
			}
			else if (deltaY < -threshold)
			{
				lastY = currentClientY;
				markRef.PageUp();
			}

		}
	}

	private void OnWheel(WheelEventArgs e)
	{
		// Any non-positive DeltaY, zero included, pages up.
		if (e.DeltaY > 0)
		{
			markRef.PageDown();
		}
		else
		{
			markRef.PageUp();
		}
	}

	private void OnKeydown(KeyboardEventArgs e)
	{
		// Keys other than these four are ignored.
		switch (e.Key)
		{
			case "PageUp":
			case "ArrowUp":
				markRef.PageUp();
				break;
			case "PageDown":
			case "ArrowDown":
				markRef.PageDown();
				break;
		}
		return;
	}

	protected override void OnParametersSet()
	{
		base.OnParametersSet();
		// Reloaded whenever parameters are set, so a new Subject in the route shows its own text.
		MarkdownString = markdownFinder.GetEmbeddedMarkdown(Subject, true);
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Runs after every render, not only the first. It refocuses the container and refreshes
		// Height and Width.
		await scrollRef.FocusAsync();
		await GetWindowDimensions();
		await base.OnAfterRenderAsync(firstRender);
	}

	public override void Dispose()
	{
		base.Dispose();
	}
}
