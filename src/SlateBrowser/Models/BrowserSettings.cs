/*
 * Holds user-adjustable browser preferences in one mutable object whose property initializers
 * supply the default values.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
namespace SlateBrowser.Models;
/// <summary>User-configurable settings.</summary>
public sealed class BrowserSettings
{
    public string Theme { get; set; } = "System";
    public StartupMode Startup { get; set; } = StartupMode.Continue;
    public string StartupPages { get; set; } = "https://www.google.com";
    public string HomePage { get; set; } = "slate:newtab";
    public bool ShowBookmarksBar { get; set; } = true;
    /// <summary>
    /// With no initializer this starts at the enum's zero value, as PerformanceMode does below.
    /// </summary>
    public SearchEngine SearchEngine { get; set; }
    public int SleepMinutes { get; set; } = 15;
    public bool ProtectPinned { get; set; } = true;
    /// <summary>
    /// Defaults to a Downloads folder under the current user's profile directory, resolved when the
    /// object is constructed.
    /// </summary>
    public string DownloadDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public bool AskDownloadLocation { get; set; }
    public bool SavePasswords { get; set; } = true;
    public bool Autofill { get; set; } = true;
    public PerformanceMode PerformanceMode { get; set; }
    public bool AdBlockingEnabled { get; set; } = true;
    /// <summary>
    /// Site names compare case-insensitively, so one host added in different casings keeps a single
    /// entry.
    /// </summary>
    public HashSet<string> AllowedAdSites { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool AutomaticUpdates { get; set; }
}
