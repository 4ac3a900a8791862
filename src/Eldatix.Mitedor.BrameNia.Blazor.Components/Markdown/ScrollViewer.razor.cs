/*
 * Shows markdown read from an embedded file and turns wheel, key, click, touch and drag input into
 * page moves on a HelpSlideMarkdownRender. The markdown is reloaded whenever parameters arrive
 * with a non-empty InfoFilePath. After each render, the scroll element takes focus so that key
 * presses reach OnKeydown, and the window size is fetched through JS interop. The press handlers
 * record lastY, and the swipe and drag handlers compare against it.
 */
namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Markdown;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared.Markdown;

public partial class ScrollViewer : ComponentBase
{
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    private HelpSlideMarkdownRender markRef { get; set; } = new HelpSlideMarkdownRender();

    private ElementReference scrollRef;

    private string tileId { get; set; } = "fullScrollParent";

    /// <summary>
    /// This is the path to the fil seϳekt to populate the popup.
    /// </summary>
    [Parameter]
    public string InfoFilePath { get; set; } = default!;

    [Parameter]
    public EventCallback Dismiss { get; set; }

    [Inject]
    public required IFindMarkdown markdownFinder { get; set; }

    private string MarkdownString { get; set; } = default!;

    public int Height { get; set; }

    public int Width { get; set; }

    public class WindowDimension
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }

    private async Task GetWindowDimensions()
    {
        try
        {
            var dimension = await JSRuntime.InvokeAsync<WindowDimension>("getWindowDimensions");
            Height = dimension.Height;
            Width = dimension.Width;
        }
        catch (JSException)
        {
            // Fixed defaults used when the JS call fails, so the click zones still work.
            Height = 800;
            Width = 1200;
        }
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // An empty path keeps the previous MarkdownString.
        if (string.IsNullOrEmpty(this.InfoFilePath))
        {
            return;
        }

        MarkdownString = markdownFinder.GetEmbeddedMarkdown(InfoFilePath, true);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        _ = firstRender;
        // Runs after every render, not only the first, so focus and dimensions are refreshed each
        // time.
        await scrollRef.FocusAsync();
        await GetWindowDimensions();
        await base.OnAfterRenderAsync(firstRender);
    }

    private double lastY;

    private void SetYPosTouch(TouchEventArgs e)
    {
        lastY = e.TargetTouches[0].ClientY;
    }

    private void SetYPosClick(MouseEventArgs e)
    {
        lastY = e.ClientY;
        // Height is 0 until GetWindowDimensions finishes, so earlier clicks only record the
        // position.
        if (Height == 0)
        {
            return;
        }

        // With Height 800, a y below 264 pages up, a y above 536 pages down, and the middle does
        // nothing.
        if (lastY < .33 * Height)
        {
            markRef.PageUp();
        }
        else if (lastY > .67 * Height)
        {
            markRef.PageDown();
        }
    }

    /// <summary>
    /// lastY is not updated here, so each touch move pages again relative to the touch start. Equal
    /// Y values page up.
    /// </summary>
    private void ScrollBySwipe(TouchEventArgs e)
    {
        // if swipe is made upwards
        if (e.TargetTouches[0].ClientY - lastY < 0)
        {
            // scroll down
            markRef.PageDown();
        }
        else
        {
            // scroll up
            markRef.PageUp();
        }
    }

    private void ScrollByDragging(MouseEventArgs e)
    {
        // limits initial scroll amount of pages
        var dragInterval = 25;
        // Buttons 1 means only the primary button is held. lastY moves only after a page step, so
        // dragging from 100 to 130 pages down once and the next page needs another 26 pixels.
        if (e.Buttons == 1)
        {
            var currentY = e.ClientY;
            var difference = currentY - lastY;
            if (difference > dragInterval)
            {
                lastY = currentY;
                // scroll down
                markRef.PageDown();
            }
            else if (difference < -dragInterval)
            {
                lastY = currentY;
                // scroll up
                markRef.PageUp();
            }
        }
    }

    /// <summary>
    /// A DeltaY of 0, such as a purely horizontal wheel, pages up.
    /// </summary>
    private void OnWheel(WheelEventArgs e)
    {
        // if scroll is made downwards
        if (e.DeltaY > 0)
        {
            // scroll downs
            markRef.PageDown();
        }
        else
        {
            // scroll up
            markRef.PageUp();
        }
    }

    private void OnKeydown(KeyboardEventArgs e)
    {
        string key = e.Key;
        if (key == "PageUp" || key == "ArrowUp")
        {
            markRef.PageUp();
        }

        if (key == "PageDown" || key == "ArrowDown")
        {
            markRef.PageDown();
        }

        if (key == "Escape")
        {
            Dismiss.InvokeAsync();
        }
    }
}
