/*
 * Reads and writes per-user Windows registry keys so the app can detect and offer itself as the
 * handler for http and https links and .html/.htm files. IsDefault reads the UserChoice ProgId
 * stored for each protocol. Register creates the client entry, its capabilities, the
 * RegisteredApplications pointer and the SlateBrowserHTML ProgId those capabilities name.
 * Registering only advertises the app, so IsDefault turns true only once both protocols' user
 * choice names that ProgId.
 */
using Microsoft.Win32;

namespace SlateBrowser.Services;

public static class DefaultBrowserService
{
    public static bool IsDefault
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            // Both protocols must match. A missing key or value gives null, which fails the
            // comparison and returns false.
            foreach (var protocol in new[] { "http", "https" })
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\{protocol}\UserChoice");
                if (!string.Equals(key?.GetValue("ProgId") as string, "SlateBrowserHTML", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
    public static void Register()
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Registering the default browser needs Windows.");
        // ProcessPath can be null, so registration stops rather than writing commands with no
        // executable.
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Executable path unavailable");
        using var app = Registry.CurrentUser.CreateSubKey(@"Software\Clients\StartMenuInternet\SlateBrowser");
        app.SetValue("", "Slate Browser");
        using (var icon = app.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
        using (var command = app.CreateSubKey(@"shell\open\command")) command.SetValue("", $"\"{exe}\"");
        using var caps = app.CreateSubKey("Capabilities");
        caps.SetValue("ApplicationName", "Slate Browser");
        caps.SetValue("ApplicationDescription", "Clean. Fast. Lightweight.");
        caps.SetValue("ApplicationIcon", $"\"{exe}\",0");
        using (var urls = caps.CreateSubKey("URLAssociations")) { urls.SetValue("http", "SlateBrowserHTML"); urls.SetValue("https", "SlateBrowserHTML"); }
        using (var files = caps.CreateSubKey("FileAssociations")) { files.SetValue(".html", "SlateBrowserHTML"); files.SetValue(".htm", "SlateBrowserHTML"); }
        using var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications");
        // The value is the Capabilities key path under the current user, which links the display
        // name to its capabilities.
        registered.SetValue("Slate Browser", @"Software\Clients\StartMenuInternet\SlateBrowser\Capabilities");
        using var prog = Registry.CurrentUser.CreateSubKey(@"Software\Classes\SlateBrowserHTML");
        prog.SetValue("", "Slate HTML Document");
        // An empty "URL Protocol" value marks the class as usable for URL schemes.
        prog.SetValue("URL Protocol", "");
        using var open = prog.CreateSubKey(@"shell\open\command");
        // %1 receives the URL or file being opened. Both parts are quoted so that paths with
        // spaces stay single arguments.
        open.SetValue("", $"\"{exe}\" \"%1\"");
    }
}
