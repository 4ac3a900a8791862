/*
 * Wraps child content in a div that scrolls the page when the user swipes on a touch screen or
 * drags with the left mouse button held. A mouse press or touch start records the pointer's
 * vertical position in lastY. Each move then scrolls the window by the negative of the change, so
 * the content follows the pointer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
public class ScrollControl : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Inject] private IJSRuntime JS { get; set; }

    [Parameter] public string CssClass { get; set; } = "";
    [Parameter] public bool UseCustomScrollbar { get; set; } = true;

    /// <summary>
    /// Shared by the mouse and touch handlers; a start event must come before a move so the delta
    /// is measured from the right point.
    /// </summary>
    private double lastY = 0;
    private void SetYPosTouch(TouchEventArgs e)
    {
        lastY = e.TargetTouches[0].ClientY;
    }
    private void SetYPosClick(MouseEventArgs e)
    {
        lastY = e.ClientY;
    }

    private async void ScrollBySwipe(TouchEventArgs e)
    {
        var currentY = e.TargetTouches[0].ClientY;
        // Touch scrolls on every move and always updates lastY; for example, a finger moving from
        // 300 to 280 gives a delta of -20 and calls scrollBy(0, 20).
        var deltaY = currentY - lastY;
        lastY = currentY;
        await JS.InvokeVoidAsync("scrollBy", 0, -deltaY);
    }

    private async void ScrollByDragging(MouseEventArgs e)
    {
        const int MAX_DRAG_DELTA = 25; // in pixels

        // Buttons is a bitmask, and 1 means only the primary button is held.
        if (e.Buttons == 1) // left button
        {
            var currentY = e.ClientY;
            var deltaY = currentY - lastY;
            // Small mouse moves are ignored and lastY is kept, so they add up. From lastY 100, a
            // move to 120 (delta 20) does nothing, and a later move to 130 (delta 30) scrolls by
            // -30 and sets lastY to 130.
            if (Math.Abs(deltaY) > MAX_DRAG_DELTA)
            {
                lastY = currentY;
                await JS.InvokeVoidAsync("scrollBy", 0, -deltaY);
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", CssClass + "  " + (UseCustomScrollbar ? "custom-scrollbar" : string.Empty));
        __builder.AddAttribute(2, "id", "scrollMe");
        __builder.AddAttribute(3, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, new Action<MouseEventArgs>(SetYPosClick)));
        __builder.AddAttribute(4, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, new Action<MouseEventArgs>(ScrollByDragging)));
        __builder.AddAttribute(5, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, new Action<TouchEventArgs>(SetYPosTouch)));
        __builder.AddAttribute(6, "ontouchmove", EventCallback.Factory.Create<TouchEventArgs>(this, new Action<TouchEventArgs>(ScrollBySwipe)));

        __builder.AddAttribute(7, "b-oaj5nsvs5j");
        __builder.AddContent(8, ChildContent);
        __builder.CloseElement();
    }
}
