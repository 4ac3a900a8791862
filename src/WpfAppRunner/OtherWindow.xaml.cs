/*
 * Hosts a Blazor web view in a window owned by the main window, sharing its resources and taking
 * its WebView2 language setting.
 */
using System.Windows;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Web.WebView2.Core;

namespace WpfAppRunner
{
    public partial class OtherWindow : Window
    {
        /// <summary>
        /// Chains to the parameterless constructor first, so blazorWebView2 exists before StartPath
        /// is set; a null title keeps the existing Title.
        /// </summary>
        public OtherWindow(string startPath, string? title = null) : this()
        {
            blazorWebView2.StartPath = startPath;
            if (title != null)
                Title = title;
        }

        public OtherWindow()
        {
            // Share the resources, such as styles, of the main window.
            Resources = Application.Current.MainWindow.Resources;

            Owner = Application.Current.MainWindow;
            InitializeComponent();

            // Subscribed after InitializeComponent, which creates blazorWebView2.
            blazorWebView2.BlazorWebViewInitializing += BlazorWebView2_BlazorWebViewInitializing;
        }

        private void BlazorWebView2_BlazorWebViewInitializing(object? sender, BlazorWebViewInitializingEventArgs e)
        {
            // Any other owner leaves the default environment options.
            if (Owner is MainWindow mainWindow)
            {
                var webViewLanguage = mainWindow.GetWebViewLanguage();
                e.EnvironmentOptions = new CoreWebView2EnvironmentOptions(language: webViewLanguage);
            }
        }
    }
}
