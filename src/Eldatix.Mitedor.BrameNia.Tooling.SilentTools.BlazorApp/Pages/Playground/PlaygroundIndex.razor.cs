/*
 * Renders a playground landing page in which each route and label pair in a fixed list becomes a
 * button that navigates to that route. The buttons sit in a grid inside a tile titled "Playground
 * pages". That tile is the child content of a ContentEnabled component, which is given a predicate
 * reading the playground flag from the development settings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Eldatix.Mitedor.BrameNia.Blazor.Components;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Input;
using Microsoft.AspNetCore.Components.Web;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;
using Eldatix.Mitedor.BrameNia.ClientBackend;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground;

[Route("/playground")]
public class PlaygroundIndex : SubscribingComponent
{
    /// <summary>
    /// Each entry yields one button, in this order, so adding a page here is enough for it to
    /// appear in the grid.
    /// </summary>
    private static readonly (string Href, string Text)[] PlaygroundPages =
    [
        ("/playground/primary", "Primary playground page"),
        ("/playground/renvivan", "Renvivan"),
        ("/playground/liveviewaccelerometer", "Accelerometer"),
        ("/playground/cutfileoperations", "Cut file operations"),
        ("/playground/statisticallimit", "Calculate Statisitcal Limit"),
        ("/playground/statisticallimitcomparison", "StatisticalLimitComparison"),
        ("/playground/liveanomalydetector", "Live Anomaly Detector"),
        ("/playground/anomalydetector", "Anomaly Detector"),
        ("/playground/cutfileparser", "CutFileParser"),
        ("/playground/ml", "Machine Learning App"),
        ("/playground/camera", "CameraApp"),
        ("/playground/segmenter", "AutoSegmenter"),
        ("/playground/microsoftpoc", "MicrosoftPoC"),
    ];

    [Inject]
    private NavigationManager navigationManager { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ContentEnabled>(0);
        // The setting is nullable, and GetValueOrDefault turns a missing value into false.
        __builder.AddComponentParameter(1, "IsContentEnabledFunc", (Func<DevelopmentSettings, bool>)(ds => ds.IsPlaygroundPageEnabled.GetValueOrDefault()));
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 => {
            __builder2.OpenComponent<Tile>(3);
            __builder2.AddComponentParameter(4, "Title", "Playground pages");
            __builder2.AddComponentParameter(5, "CssClass", "grs-1 gre-end gcs-1 gce-end");
            __builder2.AddAttribute(6, "ChildContent", (RenderFragment)(__builder3 => {
                __builder3.OpenElement(7, "div");
                __builder3.AddAttribute(8, "class", "applicationGrid w-100 h-100");
                // Sequence numbers 9 to 12 repeat on every pass of the loop, since they mark the
                // position in the code rather than the item.
                foreach (var page in PlaygroundPages)
                {
                    __builder3.OpenComponent<Button>(9);
                    // The foreach variable is a fresh copy for each pass, so each button's
                    // callback keeps its own page and Href.
                    __builder3.AddComponentParameter(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate(page.Href)));
                    __builder3.AddAttribute(11, "ChildContent", (RenderFragment)(__builder4 => __builder4.AddContent(12, page.Text)));
                    __builder3.CloseComponent();
                }
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    private void Navigate(string hrefLink)
    {
        // With forceLoad and replace both false, this is a client-side navigation that adds a new
        // browser history entry rather than reloading the app.
        this.navigationManager.NavigateTo(hrefLink, false, false);
    }
}
