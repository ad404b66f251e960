/*
 * Adds a " Slate/<version>" token to a WebView2 user agent. The version comes from the assembly's
 * informational version, then its assembly version, then "1.0.0".
 */
using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace SlateBrowser.Engine;

/// <summary>How Slate presents itself to pages.</summary>
public static class BrowserIdentity
{
    public static string Version { get; } =
        typeof(BrowserIdentity).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(BrowserIdentity).Assembly.GetName().Version?.ToString() ?? "1.0.0";

    public static Task ApplyAsync(CoreWebView2 core)
    {
        // Split('+') drops build metadata, so "2.1.0+build" yields " Slate/2.1.0".
        string slate = " Slate/" + Version.Split('+')[0];
        // The Contains check stops repeated calls on one core from adding the token twice.
        if (!core.Settings.UserAgent.Contains(slate)) core.Settings.UserAgent += slate;
        return Task.CompletedTask;
    }
}
