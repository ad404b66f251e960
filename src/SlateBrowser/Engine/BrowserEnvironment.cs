using Microsoft.Web.WebView2.Core;
using SlateBrowser.Services;

namespace SlateBrowser.Engine;

/// <summary>The one WebView2 environment that normal and private tabs share; its profiles live under AppPaths.</summary>
public sealed class BrowserEnvironment(AppPaths paths)
{
    Task<CoreWebView2Environment>? environment;

    public static string RuntimeVersion
    {
        get
        {
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (Exception) { return "Not installed"; }
        }
    }

    public Task<CoreWebView2Environment> GetAsync() => environment ??=
        CoreWebView2Environment.CreateAsync(null, Path.Combine(paths.Root, "WebView2"));
}
