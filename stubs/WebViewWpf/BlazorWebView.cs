// Stand-in for the BlazorWebView control of Microsoft.AspNetCore.Components.WebView.Wpf (not served by any registry
// here): only the members that the WPF runner calls or sets in its XAML (HostPage, Services, RootComponents).
// It renders nothing: its WebView2 is made but never shown or navigated, and the host page, services and root
// components are kept but not used. Once loaded it raises BlazorWebViewInitializing, then BlazorWebViewInitialized, as
// the control does before and after it sets up its WebView2, so the windows' handlers run.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

public class BlazorWebView : Control
{
    bool initialized;

    public BlazorWebView()
    {
        Loaded += (_, _) =>
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            BlazorWebViewInitializing?.Invoke(this, new BlazorWebViewInitializingEventArgs());
            BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs());
        };
    }

    // The host page's path under the program's folder, e.g. wwwroot/index.html.
    public string? HostPage { get; set; }

    // The services that the root components and the control use.
    public IServiceProvider? Services { get; set; }

    // The components rendered into the host page, each at its element.
    public RootComponentsCollection RootComponents { get; } = new RootComponentsCollection();

    // The path that the web view opens first.
    public string StartPath { get; set; } = "/";

    public WebView2 WebView { get; } = new WebView2();

    public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;

    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    // The files served to the web view: those under the host page's folder.
    public virtual IFileProvider CreateFileProvider(string contentRootDir) => new PhysicalFileProvider(contentRootDir);
}

// A component rendered into the host page: its type, at the element that the selector names.
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}

public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}
