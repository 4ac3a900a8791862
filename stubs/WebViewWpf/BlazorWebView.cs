// Stand-in for the BlazorWebView control of Microsoft.AspNetCore.Components.WebView.Wpf (not served by any registry
// here): only the members that the WPF runner (007) calls. It renders nothing: its WebView2 is made but never shown
// or navigated. Once loaded it raises BlazorWebViewInitializing, then BlazorWebViewInitialized, as the control does
// before and after it sets up its WebView2, so the windows' handlers run.
using System;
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

    // The path that the web view opens first.
    public string StartPath { get; set; } = "/";

    public WebView2 WebView { get; } = new WebView2();

    public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;

    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    // The files served to the web view: those under the host page's folder.
    public virtual IFileProvider CreateFileProvider(string contentRootDir) => new PhysicalFileProvider(contentRootDir);
}
