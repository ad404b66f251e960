/*
 * Keeps one BrowserTab per tab id for one window and routes the window's tab actions into them.
 * EnsureAsync creates each BrowserTab lazily on the native host handle and connects its events to
 * the window, downloads, the permission store and dialogs. SelectAsync, NavigateAsync and
 * ReloadAsync decide which controller is shown, navigated or rebuilt; internal pages get no
 * visible controller. Start must run once to attach the 30-second sleep timer and host resizing,
 * and Dispose stops both and disposes every controller. Async paths recheck the disposed flag
 * after awaits and return null once it is set.
 */
using System.Diagnostics;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using SlateBrowser.Engine;
using SlateBrowser.Models;
using SlateBrowser.Views;

namespace SlateBrowser.Services;

/// <summary>
/// Owns:
/// - one controller per eligible tab
/// - one visible controller
/// - one sleep scan
/// - one app shortcut forwarder
/// </summary>
public sealed class TabCoordinator : IDisposable
{
    BrowserWindow window;
    BrowserApplication app;
    NativeBrowserHost host;
    /// <summary>
    /// Keyed by TabModel.Id and holds only tabs that went through EnsureAsync; a tab on an internal
    /// page keeps an entry only while it is downloading.
    /// </summary>
    readonly Dictionary<Guid, BrowserTab> live = [];
    /// <summary>
    /// On each tick, every live tab's SleepAsync is called with false.
    /// </summary>
    readonly DispatcherTimer sleeper = new() { Interval = TimeSpan.FromSeconds(30) };

    // re-entry guard
    bool sleeping;
    /// <summary>
    /// Set once by Dispose; EnsureAsync checks it after each await, so a window closed during setup
    /// yields null instead of a controller.
    /// </summary>
    bool disposed;
    /// <summary>
    /// Makes Start idempotent, so the Tick handler and the Resized subscription are attached only
    /// once.
    /// </summary>
    bool started;

    public TabCoordinator(
        BrowserWindow window,
        BrowserApplication app,
        NativeBrowserHost host)
    {
        this.window = window;
        this.app = app;
        this.host = host;
    }

    /// <summary>
    /// Null for an internal page even when that tab still has a live controller, as a downloading
    /// tab does.
    /// </summary>
    public BrowserTab? Current => window.Vm.SelectedTab is { } tab && !InternalPages.IsInternal(tab.Url)
        ? live.GetValueOrDefault(tab.Id)
        : null;

    public IEnumerable<BrowserTab> Live => live.Values;

    public void Start()
    {
        if (started) return;
        started = true;
        // The sleeping flag keeps a tick from starting a new pass while an earlier pass is still
        // awaiting; ToArray snapshots the tabs because Remove or EnsureAsync can change the
        // dictionary during those awaits.
        sleeper.Tick += async (_, _) =>
        {
            if (sleeping || disposed) return;
            sleeping = true;
            try
            {
                foreach (BrowserTab t in live.Values.ToArray())
                    await t.SleepAsync(app.Settings, false);
            }
            finally { sleeping = false; }
        };
        sleeper.Start();
        host.Resized += Resize;
    }

    public void Resize()
    {
        foreach (BrowserTab tab in live.Values)
            if (tab.Controller is not null) tab.Controller.Bounds = host.ClientBounds;
    }

    public async Task<BrowserTab?> EnsureAsync(TabModel model)
    {
        if (disposed) return null;
        // Shows the host, then polls its handle up to 100 times at 50 ms (about 5 seconds); a
        // handle still 0 afterwards throws, while disposal during the wait returns null.
        host.IsVisible = true;
        for (int attempt = 0; host.Handle == 0 && attempt < 100 && !disposed; attempt++)
            await Task.Delay(50);
        if (disposed) return null;
        if (host.Handle == 0) throw new InvalidOperationException("Native browser host is unavailable");

        // Reuses the existing controller and passes InitializeAsync the current handle and bounds
        // again.
        if (live.TryGetValue(model.Id, out BrowserTab? existing))
        {
            await existing.InitializeAsync(host.Handle, host.ClientBounds);
            return existing;
        }

        BrowserTab browser = new(model, app.Environment, app.Store, () => app.Settings);
        // Added before initialization, so a second EnsureAsync for the same id during the await
        // takes the reuse branch instead of making Add throw on a duplicate key.
        live.Add(model.Id, browser);
        browser.Changed += () =>
        {
            // Only the selected tab refreshes the window state, but every change marks the session
            // as changed.
            if (window.Vm.SelectedTab == model) window.UpdateState();
            app.SessionChanged();
        };
        browser.Shortcut += window.HandleShortcut;
        browser.ViewSourceRequested += () => Dialogs.Run(window, async () => window.OpenSource(await browser.ReadSourceAsync(), model.Url));
        browser.Fullscreen += value => window.SetFullscreen(value);
        // Opens the popup in a new selected tab and hands that tab's core to the event; if the
        // child fails or comes back null, NewWindow stays unset.
        browser.NewWindow += async e =>
        {
            TabModel newTab = window.AddTab("about:blank", true);
            BrowserTab? child = await EnsureAsync(newTab);
            if (child?.Core is not null) e.NewWindow = child.Core;
        };
        browser.Download += async e =>
        {
            // Builds a unique path from the suggested file name; with AskDownloadLocation the
            // picker starts from that name, and closing the picker cancels the download.
            string folder = app.Settings.DownloadDirectory;
            string filename = Path.GetFileName(e.ResultFilePath);
            await Task.Run(() => Directory.CreateDirectory(folder));
            string path = await Task.Run(() => DownloadService.UniquePath(folder, filename));
            if (app.Settings.AskDownloadLocation)
            {
                IStorageFile? file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save download",
                    SuggestedFileName = Path.GetFileName(path)
                });
                if (file is null) { e.Cancel = true; return; }
                path = file.Path.LocalPath;
            }
            // Handled suppresses WebView2's default download UI, and tracking against this tab
            // lets Remove cancel the download later.
            e.ResultFilePath = path; e.Handled = true;
            app.Downloads.Track(e.DownloadOperation, model, path);
        };
        browser.Permission += async e =>
        {
            e.SavesInProfile = false;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri)) return;
            string origin = uri.GetLeftPart(UriPartial.Authority);

            // Private tabs never read or write stored permissions, so they are always prompted.
            PermissionRecord? record = model.IsPrivate
                ? null
                : (await app.Store.PermissionsAsync()).FirstOrDefault(p => p.Origin == origin && p.Kind == e.PermissionKind.ToString());
            // Only a stored Allow or Block skips the prompt; any other stored state is treated
            // like having no record.
            if (record?.State is "Allow" or "Block")
            {
                e.State = record.State == "Allow"
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            }
            else
            {
                string choice = await Dialogs.ChooseAsync(window, "Site permission", $"{origin}\n\nAllow access to {e.PermissionKind}?",
                    ["Block", "Allow once", "Always allow"]);
                // Any choice other than the two allow options denies; Allow once grants this
                // request without storing it.
                e.State = choice is "Allow once" or "Always allow"
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
                if (!model.IsPrivate && choice is "Always allow" or "Block")
                    await app.Store.SetPermissionAsync(new PermissionRecord(origin, e.PermissionKind.ToString(), choice == "Block" ? "Block" : "Allow"));
            }
            // Only a granted camera or microphone request sets BusyOperation.
            if (e.State == CoreWebView2PermissionState.Allow && e.PermissionKind is
                CoreWebView2PermissionKind.Microphone or
                CoreWebView2PermissionKind.Camera)
                model.BusyOperation = true;
        };
        // Resolves true only when the user picks Open application.
        browser.ExternalProtocol += async url =>
            await Dialogs.ChooseAsync(window, "Open another application", "This page wants Windows to open an external application for:\n\n" + url,
                ["Cancel", "Open application"]) == "Open application";

        await browser.InitializeAsync(host.Handle, host.ClientBounds);
        // Reapplies the host bounds in case the host resized while initialization was awaited.
        if (!disposed) Resize();
        return disposed ? null : browser;
    }

    public async Task SelectAsync(TabModel? model)
    {
        foreach (TabModel tab in window.Vm.Tabs)
        {
            bool selected = tab == model;
            // The tab that loses selection gets its LastActive stamped, and only the newly
            // selected tab's controller is shown; internal pages stay hidden.
            if (tab.Selected && !selected) tab.LastActive = DateTimeOffset.UtcNow;
            tab.Selected = selected;
            if (live.TryGetValue(tab.Id, out BrowserTab? controller))
                controller.Show(selected && model is not null && !InternalPages.IsInternal(model.Url), host.ClientBounds);
        }
        // A null model only deselects every tab.
        if (model is null) { window.UpdateState(); return; }
        model.LastActive = DateTimeOffset.UtcNow;
        window.UpdateState();
        // Internal pages need no controller and become Active immediately.
        if (InternalPages.IsInternal(model.Url))
        {
            model.Lifecycle = TabLifecycle.Active;
            return;
        }
        // Only a newly created controller navigates to model.Url; a tab that already had a
        // controller keeps its current page.
        bool restored = live.ContainsKey(model.Id);
        try
        {
            BrowserTab? tab = await EnsureAsync(model);
            if (tab is null) return;
            if (!restored) tab.Navigate(model.Url);
            // Selection can change during the await, so visibility and focus are checked against
            // the current SelectedTab.
            tab.Show(window.Vm.SelectedTab == model, host.ClientBounds);
            if (window.Vm.SelectedTab == model)
                tab.Controller?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }
        catch (Exception ex)
        {
            // A controller that could not start has already said why.
            if (model.Lifecycle != TabLifecycle.Crashed) model.Error = ex.Message;
            model.Lifecycle = TabLifecycle.Crashed;
        }
        window.UpdateState();
        app.SessionChanged();
    }

    public async Task NavigateAsync(string input)
    {
        string url = NavigationService.Resolve(input, app.Settings.SearchEngine);
        // Any absolute URI whose scheme is not http, https, file, about or slate (a mailto: link,
        // for example) is handed to the shell after confirmation and is never loaded in a tab.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
            uri.Scheme is not ("http" or "https" or "file" or "about" or "slate"))
        {
            if (await Dialogs.ChooseAsync(window, "Open another application", "Open this address with Windows?\n\n" + url, ["Cancel", "Open application"]) == "Open application")
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return;
        }
        // With no tab selected, a new one is added at slate:newtab and then given the URL.
        TabModel tab = window.Vm.SelectedTab ?? window.AddTab("slate:newtab", true);
        tab.Url = url;
        window.UpdateState();
        if (InternalPages.IsInternal(url))
        {
            // Remove would cancel the tab's downloads, so a downloading tab only has its
            // controller hidden.
            if (!tab.Downloading)
                Remove(tab);
            else if (live.TryGetValue(tab.Id, out BrowserTab? current))
                current.Show(false, host.ClientBounds);
            tab.Lifecycle = TabLifecycle.Active;
            window.UpdateState();
            return;
        }
        tab.Error = "";
        if (tab.Lifecycle == TabLifecycle.Crashed) Remove(tab); // fresh controller
        // Null means the coordinator was disposed during setup, so nothing is shown.
        BrowserTab? opened = await EnsureAsync(tab);
        opened?.Navigate(url);
        if (opened is not null) opened.Show(true, host.ClientBounds);
        window.UpdateState();
    }

    public async Task ReloadAsync()
    {
        TabModel? tab = window.Vm.SelectedTab;
        if (tab is null) return;
        // A crashed tab, or one whose current controller has no core, is rebuilt by removal and a
        // fresh navigation; otherwise Reload keeps the live controller.
        if (tab.Lifecycle == TabLifecycle.Crashed || Current?.Core is null) { Remove(tab); await NavigateAsync(tab.Url); }
        else { tab.Error = ""; Current.Core.Reload(); window.UpdateState(); }
    }

    public async Task ReloadAsync(TabModel tab)
    {
        // Unlike the selected tab, a background tab without a live core is not rebuilt; nothing
        // happens.
        if (tab == window.Vm.SelectedTab) await ReloadAsync();
        else if (live.TryGetValue(tab.Id, out BrowserTab? browser) && browser.Core is not null) { tab.Error = ""; browser.Core.Reload(); }
    }

    /// <summary>Connects the tabs a window holds when it opens, the selected one first; restored background tabs wait until selected.</summary>
    public async Task ConnectAdoptedTabsAsync()
    {
        TabModel? selected = window.Vm.SelectedTab;
        await SelectAsync(selected);
        // Each remaining background tab is connected and navigated in turn; ToArray snapshots the
        // filtered list before the awaits.
        foreach (TabModel tab in window.Vm.Tabs.Where(t => t != selected && !t.RestoreViewport && !InternalPages.IsInternal(t.Url) && !live.ContainsKey(t.Id)).ToArray())
            (await EnsureAsync(tab))?.Navigate(tab.Url);
    }

    /// <summary>Wakes this window's sleeping tabs.</summary>
    public Task WakeAsync()
    {
        foreach (BrowserTab tab in live.Values.Where(t => t.Model.Lifecycle == TabLifecycle.Sleeping))
        {
            // Resume is not awaited, and the whole method runs synchronously, returning a
            // completed task.
            tab.Core?.Resume();
            tab.Model.LastActive = DateTimeOffset.UtcNow;
            tab.Model.Lifecycle = TabLifecycle.Ready;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes true, unlike the timer tick, which passes false.
    /// </summary>
    public Task SleepAsync(BrowserTab tab) => tab.SleepAsync(app.Settings, true);

    public async Task SleepAsync(TabModel tab)
    {
        if (live.TryGetValue(tab.Id, out BrowserTab? controller))
            await controller.SleepAsync(app.Settings, true);
    }

    public async Task SleepOthersAsync()
    {
        foreach (BrowserTab controller in live.Values.ToArray())
            await controller.SleepAsync(app.Settings, true);
    }

    public void Remove(TabModel tab)
    {
        // Cancels downloads even when the tab has no controller; disposing happens only when one
        // was removed.
        app.Downloads.CancelTab(tab);
        if (live.Remove(tab.Id, out BrowserTab? controller)) controller.Dispose();
    }

    public void Dispose()
    {
        // Set first so pending EnsureAsync calls return null after their next await.
        disposed = true;
        sleeper.Stop();
        host.Resized -= Resize;
        foreach (BrowserTab controller in live.Values)
        {
            app.Downloads.CancelTab(controller.Model);
            controller.Dispose();
        }
        live.Clear();
    }
}
