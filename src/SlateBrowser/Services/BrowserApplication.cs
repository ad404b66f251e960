/*
 * Manages the browser's lifetime across all its windows. At startup it loads settings, the saved
 * session and recently closed tabs from the store, decides whether to restore earlier windows, and
 * opens command-line URLs. A three-second timer, restarted by SessionChanged, writes the session
 * after changes; SaveSessionAsync records the session as clean only on an orderly close, so the
 * next start can offer recovery. Closing the last window, exiting, and restarting for an update
 * each save a clean session, flush the store and shut down the desktop lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using SlateBrowser.Engine;
using SlateBrowser.Models;
using SlateBrowser.Views;

namespace SlateBrowser.Services;

public sealed class BrowserApplication
{
    /// <summary>
    /// Works as a debounce: SessionChanged restarts it and the Tick handler from StartAsync stops
    /// it before saving, so one save happens three seconds after the last change.
    /// </summary>
    private readonly DispatcherTimer checkpoint = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Set during shutdown so SessionChanged and CloseWindowAsync do nothing while every window is
    /// closed at once.
    /// </summary>
    private bool exiting;
    private UpdateService? updates;
    /// <summary>
    /// First window of the stored session; NewWindow reuses its placement for the first normal
    /// window when no snapshot is passed.
    /// </summary>
    private WindowSnapshot? initialPlacement;
    /// <summary>
    /// Last non-empty capture of the non-private windows, so a save made while only private windows
    /// are open still records the normal ones.
    /// </summary>
    private List<WindowSnapshot> lastNormalWindows = [];
    public BrowserApplication(BrowserStore store, BrowserEnvironment environment,
        DownloadService downloads, RecentlyClosedService recentlyClosed, AppPaths paths)
    {
        Store = store; Environment = environment; Downloads = downloads; RecentlyClosed = recentlyClosed;
        Paths = paths;
    }
    public BrowserStore Store { get; }
    public BrowserEnvironment Environment { get; }
    public DownloadService Downloads { get; }
    public RecentlyClosedService RecentlyClosed { get; }
    public AppPaths Paths { get; }
    public BrowserSettings Settings { get; private set; } = new();
    public List<BrowserWindow> Windows { get; } = [];
    /// <summary>
    /// Created on first use.
    /// </summary>
    public UpdateService Updates => updates ??= new UpdateService(this);
    public async Task StartAsync(string[] args)
    {
        await Store.InitializeAsync();
        SessionSnapshot? stored = null;
        // Settings and session share one try block, so a decode error in settings also skips the
        // session; startup then continues with default settings and no stored session.
        try { Settings = await Store.LoadAsync<BrowserSettings>("settings") ?? new(); stored = await Store.LoadAsync<SessionSnapshot>("session"); } catch (System.Text.Json.JsonException) { Serilog.Log.Warning("Stored settings or session could not be decoded"); }
        try { RecentlyClosed.Restore(await Store.LoadAsync<List<TabSnapshot>>("recentlyClosed") ?? []); } catch (System.Text.Json.JsonException) { }
        initialPlacement = stored?.Windows.FirstOrDefault();
        await Store.Blocker.InitializeAsync();
        ApplyTheme();
        await Downloads.LoadAsync();
        string[] urls = NavigationService.CommandLineUrls(args);
        bool restoreAfterUpdate = args.Contains("--restore-update") || await Store.LoadAsync<bool>("restoreAfterUpdate");
        // && binds tighter than ||, so restore happens when stored windows exist and the mode is
        // Continue, or whenever an update restore was requested.
        bool restore = stored?.Windows.Count > 0 && Settings.Startup == StartupMode.Continue || restoreAfterUpdate;
        BrowserWindow? recovery = null;
        // After an unclean exit the user's answer replaces the restore decision, including one
        // requested by an update; the prompt needs an owner, so a window is opened first.
        if (stored is not null && !stored.CleanExit && stored.Windows is { Count: > 0 })
        {
            recovery = NewWindow();
            restore = await Dialogs.ChooseAsync(recovery, "Restore previous session",
                "Slate did not shut down normally. Restore the windows and tabs from your previous session?",
                "Start fresh", "Restore") == "Restore";
        }
        if (restore && stored is not null)
        {
            foreach (WindowSnapshot window in stored.Windows.Where(w => w.Tabs.Count > 0)) NewWindow(false, window);
            // The prompt window is discarded only when restoring; on "Start fresh" it stays and
            // becomes the window the startup code below sees.
            if (recovery is not null) { recovery.AllowClose = true; Windows.Remove(recovery); recovery.Close(); }
        }
        // Also reached when restoring produced no windows because every stored window had no tabs.
        if (Windows.Count == 0)
        {
            BrowserWindow window = NewWindow();
            if (Settings.Startup == StartupMode.SpecificPages)
                foreach (string page in Settings.StartupPages.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                    window.AddTab(NavigationService.Resolve(page, Settings.SearchEngine));
            // Closes the window's first tab once more than one exists, leaving the startup pages
            // added after it.
            if (window.Vm.Tabs.Count > 1) await window.CloseTabAsync(window.Vm.Tabs[0]);
        }
        // URLs go to the first window in the list, which may be a restored one.
        foreach (string url in urls) Windows[0].AddTab(url);
        // Saved as not clean so that a crash before an orderly close triggers the recovery prompt
        // on the next start.
        await SaveSessionAsync(false);
        await Store.SaveAsync("restoreAfterUpdate", false);
        Updates.Start();
        // Saves from the timer run through Dialogs.Run, using the first window as owner.
        checkpoint.Tick += (_, _) => { checkpoint.Stop(); Dialogs.Run(Windows[0], () => SaveSessionAsync(false)); };
    }
    public BrowserWindow NewWindow(bool isPrivate = false, WindowSnapshot? session = null)
    {
        // Only the first normal window takes the stored placement, with a fresh Id and no tabs or
        // selection.
        if (session is null && !isPrivate && Windows.Count == 0 && initialPlacement is not null)
            session = initialPlacement with { Id = Guid.NewGuid(), SelectedTab = null, Tabs = [] };
        BrowserWindow window = new(this, isPrivate, session);
        Windows.Add(window); window.Show(); return window;
    }
    public void MoveTabToNewWindow(BrowserWindow window, TabModel tab)
    {
        int index = window.Vm.Tabs.IndexOf(tab);
        if (index < 0) return;
        window.Coordinator.Remove(tab); window.Vm.Tabs.Remove(tab);
        // Keeps the source window from being empty; otherwise selection falls to the same index,
        // clamped, so removing index 3 of four tabs selects index 2.
        if (window.Vm.Tabs.Count == 0) window.AddTab();
        else if (window.Vm.SelectedTab is null) window.Vm.SelectedTab = window.Vm.Tabs[Math.Min(index, window.Vm.Tabs.Count - 1)];
        BrowserWindow moved = new(this, window.Vm.IsPrivate);
        // Adding before removing index 0 drops the new window's initial tab without the list ever
        // becoming empty.
        moved.Vm.Tabs.Add(tab); moved.Vm.Tabs.RemoveAt(0); moved.Vm.SelectedTab = tab;
        Windows.Add(moved); moved.Show(); SessionChanged();
    }
    public void Activate(string[] args)
    {
        // Command-line URLs from another launch go to the first non-private window, or to a new
        // one if none exists.
        BrowserWindow window = Windows.FirstOrDefault(w => !w.Vm.IsPrivate) ?? NewWindow();
        foreach (string url in NavigationService.CommandLineUrls(args)) window.AddTab(url);
        window.Activate();
    }
    public void SessionChanged() { if (!exiting && Windows.Count > 0) { checkpoint.Stop(); checkpoint.Start(); } }
    public async Task SaveSessionAsync(bool clean)
    {
        // Private windows are never written to the session.
        var windows = Windows.Where(w => !w.Vm.IsPrivate).Select(w => w.CaptureSnapshot()).ToList();
        if (windows.Count > 0) lastNormalWindows = windows;
        await Store.SaveAsync("session", new SessionSnapshot(clean, lastNormalWindows));
        await Store.SaveAsync("recentlyClosed", RecentlyClosed.Snapshot());
    }
    public async Task SaveSettingsAsync()
    {
        await Store.SaveAsync("settings", Settings);
        ApplyTheme();
        foreach (BrowserWindow window in Windows) { window.Vm.ShowBookmarks = Settings.ShowBookmarksBar; window.ApplySettings(); }
    }
    private void ApplyTheme()
    {
        if (Application.Current is { } app) app.RequestedThemeVariant = Settings.Theme switch
        {
            "Dark" => ThemeVariant.Dark,
            "Light" => ThemeVariant.Light,
            _ => ThemeVariant.Default
        };
    }
    public async Task CloseWindowAsync(BrowserWindow window)
    {
        if (exiting) return;
        if (window.HasDownloads && await Dialogs.ChooseAsync(window, "Downloads in progress",
            "Closing this window will cancel its active downloads. Close the window?", "Keep browsing", "Close window") != "Close window")
            return;
        checkpoint.Stop();
        bool last = Windows.Count == 1;
        // An update ready to install goes in only when the last window closes.
        if (last && Settings.AutomaticUpdates && Updates.Ready && Updates.InstallBlockReason() is null)
            await PrepareUpdateAsync(restart: false);
        if (last) await SaveSessionAsync(true);
        else if (!window.Vm.IsPrivate && Windows.Count(w => !w.Vm.IsPrivate) == 1)
            lastNormalWindows = [window.CaptureSnapshot()];
        window.AllowClose = true; Windows.Remove(window); window.Close();
        await Store.FlushAsync();
        // Saved after removal so the closed window is left out of the session.
        if (!window.Vm.IsPrivate && !last) await SaveSessionAsync(false);
        // Private downloads are cleared once no private window remains.
        if (!Windows.Any(w => w.Vm.IsPrivate)) Downloads.ClearPrivate();
        if (last && Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }
    private async Task<bool> PrepareUpdateAsync(bool restart)
    {
        // Viewports are captured before the session is saved.
        foreach (BrowserTab tab in Windows.Where(w => !w.Vm.IsPrivate).SelectMany(w => w.Coordinator.Live)) await tab.CaptureViewportAsync();
        checkpoint.Stop();
        await SaveSessionAsync(true);
        await SaveSettingsAsync();
        await Store.SaveAsync("restoreAfterUpdate", true);
        await Store.FlushAsync();
        bool launched = await Updates.LaunchInstallerAsync(restart);
        // When the installer did not start, the flag is reset so the next start does not force a
        // restore.
        if (!launched) await Store.SaveAsync("restoreAfterUpdate", false);
        return launched;
    }
    public async Task RestartForUpdateAsync()
    {
        // exiting is set only after the installer launched; on failure the browser keeps running.
        if (exiting || !await PrepareUpdateAsync(restart: true)) return;
        exiting = true;
        foreach (BrowserWindow window in Windows.ToArray()) { window.AllowClose = true; window.Close(); }
        Windows.Clear();
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }
    public async Task ExitAsync(BrowserWindow owner)
    {
        if (Downloads.HasActive && await Dialogs.ChooseAsync(owner, "Downloads in progress",
            "Exit Slate and cancel active downloads?", "Keep browsing", "Exit") != "Exit") return;
        if (Settings.AutomaticUpdates && Updates.Ready && Updates.InstallBlockReason() is null)
            await PrepareUpdateAsync(restart: false);
        checkpoint.Stop();
        await SaveSessionAsync(true);
        await SaveSettingsAsync();
        // Set after the saves but before closing windows, so the closes trigger no further saves
        // or prompts.
        exiting = true;
        Downloads.CancelAll();
        foreach (BrowserWindow window in Windows.ToArray()) { window.AllowClose = true; window.Close(); }
        await Store.FlushAsync();
        Windows.Clear();
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }
}
