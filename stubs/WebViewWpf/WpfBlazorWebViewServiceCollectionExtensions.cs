// Stand-in for the service-collection extension of Microsoft.AspNetCore.Components.WebView.Wpf (not served by any
// registry here) that the WPF runner calls.
namespace Microsoft.Extensions.DependencyInjection;

public static class WpfBlazorWebViewServiceCollectionExtensions
{
    // Adds the services that a BlazorWebView needs: the shared ones of the served Microsoft.AspNetCore.Components.WebView.
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
}
