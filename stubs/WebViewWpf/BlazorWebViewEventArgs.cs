// Stand-in for the BlazorWebView event arguments of Microsoft.AspNetCore.Components.WebView.Wpf (not served by any
// registry here): only the members that the WPF runner uses.
using System;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView;

// Raised before the web view is set up: handlers choose the WebView2 environment's options (e.g. its language).
public class BlazorWebViewInitializingEventArgs : EventArgs
{
    public CoreWebView2EnvironmentOptions? EnvironmentOptions { get; set; }
}

// Raised once the web view is set up.
public class BlazorWebViewInitializedEventArgs : EventArgs
{
}
