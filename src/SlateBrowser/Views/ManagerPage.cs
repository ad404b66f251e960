/*
 * Builds the browser's management page: a left column of section buttons and a scrolling body that
 * ShowPage clears and refills for Settings, Site settings, Bookmarks, History, Downloads,
 * Performance or About. Section buttons call the owning window's OpenManager, while sub-screens
 * such as Clear browsing data and a single site's details redraw the same body in place. Store
 * reads are asynchronous, so the bookmark and history list and the site settings view each bump a
 * counter before awaiting and discard results once a newer load or a page change has happened. A
 * one-second timer redraws the Downloads and Performance views, and settings controls write to
 * App.Settings and then request a save.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using SlateBrowser.Models;
using SlateBrowser.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SlateBrowser.Views;

public sealed class ManagerPage : UserControl
{
    /// <summary>
    /// Every section and sub-screen renders into body, which is cleared and refilled in display
    /// order.
    /// </summary>
    private readonly BrowserWindow browser; private readonly StackPanel body = new() { Spacing = 12, Margin = new(28), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Drives the live Downloads and Performance views; ShowPage, ClearDataAsync and
    /// PermissionsAsync stop it, and detaching from the visual tree stops it too.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Name of the section last passed to ShowPage; async loaders compare it after awaiting so a
    /// late result cannot draw over another section. The sub-screens do not change it.
    /// </summary>
    private string page;
    /// <summary>
    /// Both controls are reused across sections, so ShowPage clears results; the search text is not
    /// cleared and carries over between Bookmarks and History.
    /// </summary>
    private readonly TextBox search = new() { PlaceholderText = "Search", MinWidth = 300 }; private readonly StackPanel results = new() { Spacing = 8 };
    /// <summary>
    /// Incremented by each PopulateAsync call. Typing "a" then "ab" starts loads 1 and 2; if load 1
    /// finishes last it sees 1 != 2 and draws nothing.
    /// </summary>
    private int searchVersion;
    /// <summary>
    /// Comma-joined ids of the downloads last drawn, in display order; PopulateDownloads skips the
    /// redraw while it is unchanged. ShowPage resets it so the list is always rebuilt on entry.
    /// </summary>
    private string downloadIds = "";
    /// <summary>
    /// Same stale-result guard as searchVersion, for SiteSettingsAsync.
    /// </summary>
    private int siteLoad;
    /// <summary>
    /// Kept so the Activated handler added by Settings can be removed on the next render and on
    /// detach, leaving at most one handler on the window.
    /// </summary>
    private EventHandler? defaultStatusUpdate;
    private BrowserApplication App => browser.BrowserApp;
    public ManagerPage(BrowserWindow owner, string initialPage, string? site = null)
    {
        browser = owner; page = initialPage; Background = Brushes.Transparent;
        var layout = new Grid { ColumnDefinitions = new("200,*"), Margin = new(24) }; var nav = new StackPanel { Spacing = 6, Margin = new(0, 20, 24, 0) };
        nav.Children.Add(new TextBlock { Text = "Slate", FontSize = 25, FontWeight = FontWeight.SemiBold, Margin = new(12, 0, 0, 22) });
        // The highlight is applied only to initialPage because clicking a button goes through
        // browser.OpenManager instead of calling ShowPage here.
        foreach (var name in new[] { "Settings", "Site settings", "Bookmarks", "History", "Downloads", "Performance", "About" })
        { var item = Dialogs.Button(name, () => browser.OpenManager(name)); item.HorizontalAlignment = HorizontalAlignment.Stretch; item.HorizontalContentAlignment = HorizontalAlignment.Left; item.Background = Brushes.Transparent; item.Padding = new(14, 10); item.CornerRadius = new(8); if (name == initialPage) item.Background = new SolidColorBrush(Color.FromArgb(35, 60, 131, 235)); nav.Children.Add(item); }
        layout.Children.Add(nav); var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }; Grid.SetColumn(scroll, 1); layout.Children.Add(scroll); Content = layout;
        // Other sections also keep the search box alive, so the page check stops typing from
        // reloading results that are not shown.
        search.TextChanged += (_, _) => { if (page is "Bookmarks" or "History") Dialogs.Run(browser, PopulateAsync); };
        DetachedFromVisualTree += (_, _) => { refresh.Stop(); browser.Activated -= defaultStatusUpdate; };
        ShowPage(initialPage);
        // With initialPage "Site settings", ShowPage has already started load 1 for the overview,
        // and this starts load 2 for the site; whichever finishes last, load 1 is discarded or
        // overwritten, so the site view wins. On any other page this call returns without drawing.
        if (site != null) Dialogs.Run(browser, () => SiteSettingsAsync(site));
    }
    private void Heading(string text) => body.Children.Add(new TextBlock { Text = text, FontSize = 19, FontWeight = FontWeight.SemiBold, Margin = new(0, 12, 0, 2) });
    private void Text(string text) => body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = .8 });
    /// <summary>
    /// Builds a button whose click hands the async action to Dialogs.Run for this window.
    /// </summary>
    private Button Action(string text, Func<Task> action) => Dialogs.Button(text, () => Dialogs.Run(browser, action));
    private void ShowPage(string name)
    {
        // Resets all per-section state before rendering; the first child is the heading just
        // added, enlarged to mark it as the page title.
        page = name; downloadIds = ""; results.Children.Clear(); refresh.Stop(); body.Children.Clear(); Heading(name); ((TextBlock)body.Children[0]).FontSize = 28;
        switch (name)
        {
            case "Settings": Settings(); break;
            // The site list is loaded asynchronously, so only the heading shows until
            // SiteSettingsAsync draws.
            case "Site settings": Dialogs.Run(browser, () => SiteSettingsAsync()); break;
            case "Bookmarks":
                body.Children.Add(search);
                body.Children.Add(new WrapPanel { Children =
                {
                    Action("Add bookmark", AddBookmarkAsync), Action("New folder", AddFolderAsync), Action("Import HTML", ImportAsync), Action("Export HTML", ExportAsync)
                }});
                body.Children.Add(results); Dialogs.Run(browser, PopulateAsync); break;
            case "History":
                body.Children.Add(search); body.Children.Add(Action("Clear browsing data…", ClearDataAsync)); body.Children.Add(results); Dialogs.Run(browser, PopulateAsync); break;
            case "Downloads":
                Text("Downloads remain on disk when their history is removed. Private downloads are visible only from a private window.");
                body.Children.Add(Action("Clear completed downloads", async () =>
                {
                    // Only completed downloads from the same kind of window (private or not) are
                    // removed. ToArray takes the list first so the loop does not enumerate Items
                    // while RemoveAsync runs.
                    foreach (var download in App.Downloads.Items.Where(i => i.State == "Completed" && i.IsPrivate == browser.Vm.IsPrivate).ToArray())
                        await App.Downloads.RemoveAsync(download);
                }));
                body.Children.Add(results);
                PopulateDownloads();
                // Removing before adding keeps one subscription even after revisiting this section
                // repeatedly.
                refresh.Tick -= RefreshDownloads;
                refresh.Tick += RefreshDownloads;
                refresh.Start();
                break;
            case "Performance":
                Text("Sleeping uses WebView2 suspension. Restored background tabs have no browser controller until selected. Memory figures are actual process working sets, not estimates of savings.");
                body.Children.Add(Action("Sleep eligible background tabs", browser.Coordinator.SleepOthersAsync));
                body.Children.Add(results);
                PopulatePerformance();
                // Both tick handlers can stay subscribed after switching sections; each checks
                // page, so only the visible section redraws.
                refresh.Tick -= RefreshPerformance;
                refresh.Tick += RefreshPerformance;
                refresh.Start();
                break;
            case "About":
                body.Children.Add(new Image
                {
                    Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new("avares://SlateBrowser/Assets/logo.png"))),
                    Width = 420,
                    Height = 140
                });
                Text($"Slate Browser {Engine.BrowserIdentity.Version}\nClean. Fast. Lightweight.\n\nWebView2: {Engine.BrowserEnvironment.RuntimeVersion}\n.NET: {Environment.Version}\n\nNo Slate accounts, advertisements, or application telemetry. Web services and the Microsoft browser runtime follow their own policies."); Text("Private windows use the engine's InPrivate profile. Downloads and bookmarks you explicitly save remain on disk. Private browsing does not hide activity from websites, your network, or your employer."); break;
        }
    }
    /// <summary>
    /// Because the timer may still carry this handler on other pages, the page check limits work to
    /// the Downloads view.
    /// </summary>
    private void RefreshDownloads(object? sender, EventArgs e) { if (page == "Downloads") PopulateDownloads(); }
    private void RefreshPerformance(object? sender, EventArgs e) { if (page == "Performance") PopulatePerformance(); }
    private async Task PopulateAsync()
    {
        // Query and page are captured before the await so the check afterwards compares against
        // the request's own context.
        var version = ++searchVersion;
        var query = search.Text ?? ""; var current = page;
        if (current == "Bookmarks")
        {
            var bookmarks = await App.Store.BookmarksAsync(query);
            if (version != searchVersion || page != current) return;
            results.Children.Clear();
            foreach (var b in bookmarks)
            {
                // An entry with an empty Url is treated as a folder, matching how AddFolderAsync
                // creates one; the subtitle shows the folder path only when one is set.
                var row = Row((b.Url.Length == 0 ? "Folder: " : "") + b.Title, string.IsNullOrEmpty(b.Folder) ? b.Url : $"{b.Folder}  ·  {b.Url}");
                if (b.Url.Length > 0) row.Children.Insert(0, App.Store.Favicons.CreateIcon(b.Url));
                if (b.Url.Length > 0) row.Children.Add(Dialogs.Button("Open", () => browser.AddTab(b.Url, true)));
                row.Children.Add(Action("Edit", async () =>
                {
                    // The dialog returns values in field order, so index 0 is the name, 1 the
                    // address and 2 the folder.
                    var edited = await Dialogs.EditAsync(browser, "Edit bookmark", ("Name", b.Title), ("Address", b.Url), ("Folder", b.Folder));
                    if (edited != null) { await App.Store.UpdateBookmarkAsync(b with { Title = edited[0], Url = edited[1], Folder = edited[2] }); await ChangedBookmarksAsync(); }
                }));
                // The neighbour is taken from the list currently shown, which may be a filtered
                // search result; the first entry (index 0) has nothing above it and the click does
                // nothing.
                row.Children.Add(Action("↑", async () => { var i = bookmarks.IndexOf(b); if (i > 0) { var other = bookmarks[i - 1]; await App.Store.MoveBookmarkAsync(b.Id, other.Id, false); await ChangedBookmarksAsync(); } }));
                row.Children.Add(Action("Delete", async () => { await App.Store.DeleteBookmarkAsync(b.Id); await ChangedBookmarksAsync(); }));
                results.Children.Add(row);
            }
            if (bookmarks.Count == 0) results.Children.Add(new TextBlock { Text = "No bookmarks found." });
        }
        else if (current == "History")
        {
            var entries = await App.Store.HistoryAsync(query);
            if (version != searchVersion || page != current) return;
            results.Children.Clear();
            foreach (var h in entries)
            {
                var row = Row(h.Title, $"{h.Visited.LocalDateTime:g}  ·  {h.Url}  ·  {h.VisitCount} visits");
                row.Children.Add(Dialogs.Button("Open", () => browser.AddTab(h.Url, true)));
                // Reloading through PopulateAsync bumps searchVersion, which also discards any
                // search still in flight.
                row.Children.Add(Action("Delete", async () => { await App.Store.DeleteHistoryAsync(h.Id); await PopulateAsync(); }));
                results.Children.Add(row);
            }
            if (entries.Count == 0) results.Children.Add(new TextBlock { Text = "No history found." });
        }
    }
    /// <summary>
    /// Builds a row with a fixed 440-pixel text column for title and subtitle; controls added later
    /// wrap beside or below it when the width runs out.
    /// </summary>
    private static WrapPanel Row(string title, string subtitle)
    {
        var row = new WrapPanel { Margin = new(0, 4) };
        row.Children.Add(new StackPanel { Width = 440, Spacing = 3, Margin = new(0, 0, 8, 0), Children = { new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis }, new TextBlock { Text = subtitle, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11, Opacity = .65 } } }); return row;
    }
    /// <summary>
    /// Redraws this page first, then asks every open window to reload its bookmarks so all windows
    /// stay in step.
    /// </summary>
    private async Task ChangedBookmarksAsync()
    {
        await PopulateAsync();
        foreach (var w in App.Windows) await w.RefreshBookmarksAsync();
    }
    private async Task AddBookmarkAsync()
    {
        var values = await Dialogs.EditAsync(browser, "Add bookmark", ("Name", ""), ("Address", "https://"), ("Folder", ""));
        if (values != null) { await App.Store.AddBookmarkAsync(values[0], values[1], values[2]); await ChangedBookmarksAsync(); }
    }
    private async Task AddFolderAsync()
    {
        var values = await Dialogs.EditAsync(browser, "New bookmark folder", ("Folder name", ""));
        // Folders are stored as bookmarks with an empty address and their own name as folder; an
        // empty name is ignored.
        if (values != null && values[0].Length > 0) { await App.Store.AddBookmarkAsync(values[0], "", values[0]); await ChangedBookmarksAsync(); }
    }
    private async Task ImportAsync()
    {
        var files = await browser.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Import bookmarks HTML", AllowMultiple = false });
        if (files.Count > 0)
        {
            // Only the first picked file is used; the count returned by the import is shown once
            // the lists are refreshed.
            var count = await BookmarkTransfer.ImportAsync(App.Store, files[0].Path.LocalPath);
            await ChangedBookmarksAsync(); await Dialogs.ChooseAsync(browser, "Import complete", $"Imported {count} bookmarks.", "OK");
        }
    }
    private async Task ExportAsync()
    {
        var file = await browser.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Export bookmarks", SuggestedFileName = "Slate Bookmarks.html", DefaultExtension = "html" });
        if (file is not null) await BookmarkTransfer.ExportAsync(App.Store, file.Path.LocalPath);
    }
    private void PopulateDownloads()
    {
        // Private and normal windows see only their own downloads, newest first by start time.
        var items = App.Downloads.Items
            .Where(i => i.IsPrivate == browser.Vm.IsPrivate)
            .OrderByDescending(d => d.Started)
            .ToList();
        var ids = string.Join(",", items.Select(d => d.Id));
        // An id string such as "7,5,3" equal to the last one means nothing was added, removed or
        // reordered, so the existing cards are kept. The child-count check still forces a build
        // when results was emptied.
        if (ids == downloadIds && results.Children.Count > 0)
            return;
        downloadIds = ids;
        results.Children.Clear();
        foreach (var download in items)
        {
            results.Children.Add(new Border
            {
                Padding = new Avalonia.Thickness(16),
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128)),
                Child = browser.DownloadCard(download)
            });
        }
        if (items.Count == 0) results.Children.Add(new TextBlock { Text = "No downloads yet." });
    }
    private void PopulatePerformance()
    {
        results.Children.Clear();
        // Counts cover tabs from every window, while the per-tab list below shows only this
        // window's tabs.
        var tabs = App.Windows.SelectMany(w => w.Vm.Tabs).ToList();
        // Tabs with live pages are the total minus dormant ones, so sleeping tabs still count as
        // live: 10 tabs with 2 dormant and 3 sleeping shows 8 live.
        var dormant = tabs.Count(t => t.Lifecycle == TabLifecycle.Dormant);
        var sleeping = tabs.Count(t => t.Lifecycle == TabLifecycle.Sleeping);
        // Bytes divided by 1,048,576 give mebibytes: a working set of 524,288,000 bytes shows as
        // 500.0 MB.
        var working = Process.GetCurrentProcess().WorkingSet64 / 1_048_576.0;
        results.Children.Add(new TextBlock { Text = $"Tabs open: {tabs.Count}\nTabs with live pages: {tabs.Count - dormant}\nSuspended tabs: {sleeping}\nUnloaded tabs: {dormant}\nSlate process working set: {working:N1} MB", FontSize = 17, LineHeight = 30 });
        foreach (var t in browser.Vm.Tabs)
            results.Children.Add(new TextBlock { Text = $"{t.Badge}  {t.Title}  ·  {t.Lifecycle}{(t.ProtectedFromSleep ? " · Protected" : "")}", TextTrimming = TextTrimming.CharacterEllipsis });
    }
    private void SettingText(string label, string value, Action<string> save, bool acceptsReturn = false)
    {
        // The value is saved only when the box loses focus, not on every keystroke.
        Text(label); var box = new TextBox { Text = value, AcceptsReturn = acceptsReturn };
        box.LostFocus += (_, _) => { save(box.Text ?? ""); Dialogs.Run(browser, App.SaveSettingsAsync); };
        body.Children.Add(box);
    }
    private void Toggle(string label, bool value, Action<bool> save)
    {
        // IsChecked is set before the handler is attached, so building the control does not
        // trigger a save.
        var box = new CheckBox { Content = label, IsChecked = value };
        box.IsCheckedChanged += (_, _) => { save(box.IsChecked == true); Dialogs.Run(browser, App.SaveSettingsAsync); };
        body.Children.Add(box);
    }
    private void Choice<T>(string label, T value, IEnumerable<T> values, Action<T> save)
    {
        Text(label);
        // SelectedItem is set in the initializer before SelectionChanged is subscribed, so the
        // initial value is not written back.
        var combo = new ComboBox { ItemsSource = values.ToArray(), SelectedItem = value, MinWidth = 260 };
        // Only search engine choices get a template, to show SlateSearch under a spaced name;
        // other types use their default text.
        if (typeof(T) == typeof(SearchEngine))
            combo.ItemTemplate = new FuncDataTemplate<SearchEngine>((engine, _) => new TextBlock { Text = engine == SearchEngine.SlateSearch ? "Slate Search" : engine.ToString() });
        // A cleared selection is not of type T and is ignored, so the setting is never set to
        // null.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is T selected) { save(selected); Dialogs.Run(browser, App.SaveSettingsAsync); } };
        body.Children.Add(combo);
    }
    private void Settings()
    {
        var s = App.Settings; Text("Changes are saved automatically.");
        Heading("General"); Choice("On startup", s.Startup, Enum.GetValues<StartupMode>(), v => s.Startup = v);
        SettingText("Specific startup pages (one address per line)", s.StartupPages, v => s.StartupPages = v, acceptsReturn: true); SettingText("Home page", s.HomePage, v => s.HomePage = v);
        Heading("Appearance"); Choice("Theme", s.Theme, new[] { "System", "Light", "Dark" }, v => s.Theme = v); Toggle("Show bookmarks bar", s.ShowBookmarksBar, v => s.ShowBookmarksBar = v);
        Heading("Search"); Choice("Default search engine", s.SearchEngine, Enum.GetValues<SearchEngine>(), v => s.SearchEngine = v);
        Heading("Tabs & performance"); Choice("Performance mode", s.PerformanceMode, Enum.GetValues<PerformanceMode>(), v => s.PerformanceMode = v);
        Choice("Sleep timeout in minutes (0 = never)", s.SleepMinutes, new[] { 0, 5, 10, 15, 30, 60, 120 }, v => s.SleepMinutes = v); Toggle("Never sleep pinned tabs", s.ProtectPinned, v => s.ProtectPinned = v);
        Text("Selected tabs, audible tabs, downloads, protected tabs, and tabs granted camera or microphone access are always protected. Low Memory halves the timeout; Maximum Performance doubles it.");
        // Entries that are not fully qualified paths, such as "Downloads", leave the stored folder
        // unchanged while the box still shows the typed text.
        Heading("Downloads"); SettingText("Download folder", s.DownloadDirectory,
            v => { if (Path.IsPathFullyQualified(v)) s.DownloadDirectory = v; }); Toggle("Ask where to save each download", s.AskDownloadLocation, v => s.AskDownloadLocation = v);
        Heading("Ad blocking"); Toggle("Block ads and trackers", s.AdBlockingEnabled, v => s.AdBlockingEnabled = v); var filterStatus = new TextBlock { Text = $"{App.Store.Blocker.Count:N0} domains + EasyList / EasyPrivacy / HaGeZi · {App.Store.Blocker.Updated}", Opacity = .65 }; body.Children.Add(filterStatus);
        body.Children.Add(Action("Update block lists", async () => { filterStatus.Text = "Updating…"; try { await App.Store.Blocker.UpdateAsync(); filterStatus.Text = $"Updated · {App.Store.Blocker.Count:N0} domains"; } catch { filterStatus.Text = "Could not update. Your existing list is still active."; } }));
        body.Children.Add(Dialogs.Button("View list on GitHub", () => browser.AddTab("https://github.com/StevenBlack/hosts", true)));Text("Filters ad requests and hides ad elements with EasyList, EasyPrivacy, StevenBlack and HaGeZi Pro Mini. Some ads, including ads mixed into video streams, may still appear. Use the shield to allow ads on a page or site.");
        // The set is copied with ToArray because each button removes from it; after saving, the
        // page is redrawn so the removed button disappears.
        foreach (var site in s.AllowedAdSites.ToArray())
        { body.Children.Add(Action("Remove exception: " + site, async () => { s.AllowedAdSites.Remove(site); await App.SaveSettingsAsync(); ShowPage("Settings"); })); }
        Heading("Privacy"); Toggle("Offer to save passwords", s.SavePasswords, v => s.SavePasswords = v); Toggle("Enable address and form autofill", s.Autofill, v => s.Autofill = v);
        Text("Password storage and autofill are managed by WebView2. Slate does not read or store your passwords.");
        body.Children.Add(Action("Clear browsing data…", ClearDataAsync));
        body.Children.Add(Dialogs.Button("Site settings", () => browser.OpenManager("Site settings")));
        body.Children.Add(Action("Clear cookies for current site", async () =>
        {
            // Uses the selected tab's engine, or else the first live one; nothing happens without
            // an absolute source address or unless the user picks Clear.
            var core = browser.Coordinator.Current?.Core ?? browser.Coordinator.Live.FirstOrDefault()?.Core;
            if (core != null && Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) && await Dialogs.ChooseAsync(browser, "Clear site cookies", $"Delete cookies accessible to {uri.Host}? You may be signed out.", "Cancel", "Clear") == "Clear")
                foreach (var cookie in await core.CookieManager.GetCookiesAsync(core.Source)) core.CookieManager.DeleteCookie(cookie);
        }));
        Heading("Updates");
        // The update check is started without awaiting when the option is switched on.
        Toggle("Download updates automatically and install when Slate closes", s.AutomaticUpdates, v => { s.AutomaticUpdates = v; if (v) App.Updates.CheckAsync(); });
        Text("Manual updates are the default. Slate checks at startup and every six hours. Use the update button beside the address bar to download and restart. Automatic mode never restarts while you are browsing.");
        // The text is bound to the update service's Status property, so it changes as checks run
        // without redrawing the page.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap }; status.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Status") { Source = App.Updates }); body.Children.Add(status);
        body.Children.Add(Action("Check for updates", App.Updates.CheckAsync)); body.Children.Add(Dialogs.Button("Open update controls", browser.ShowUpdatePanel));
        Heading("System");
        Text("Hardware acceleration uses WebView2 defaults. Slate exits when its last window closes.");
        var defaultStatus = new TextBlock();
        // Registration runs on a thread-pool thread, then the Windows default apps page opens for
        // the user to finish.
        var makeDefault = Action("Make Slate my default browser", async () =>
        {
            await Task.Run(DefaultBrowserService.Register);
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
        });
        // Re-run whenever the window is activated, so returning from Windows Settings updates the
        // text and disables the button once Slate is the default.
        void UpdateDefaultStatus(object? sender, EventArgs e)
        {
            var isDefault = DefaultBrowserService.IsDefault;
            defaultStatus.Text = isDefault
                ? "Slate is your default browser."
                : "Choose Slate Browser in Windows Settings and select Set default.";
            makeDefault.IsEnabled = !isDefault;
        }
        UpdateDefaultStatus(null, EventArgs.Empty);
        // Removes the handler from any earlier Settings render before storing and attaching the
        // new one.
        browser.Activated -= defaultStatusUpdate;
        browser.Activated += defaultStatusUpdate = UpdateDefaultStatus;
        body.Children.Add(defaultStatus);
        body.Children.Add(makeDefault);
        body.Children.Add(Dialogs.Button("Open application data folder", () => Process.Start(new ProcessStartInfo(App.Paths.Root) { UseShellExecute = true })));
    }
    /// <summary>
    /// Replaces the body with the clearing form without changing page. The work is synchronous; it
    /// returns a completed task to fit the Action helper.
    /// </summary>
    private Task ClearDataAsync()
    {
        refresh.Stop(); body.Children.Clear(); Heading("Clear browsing data");
        var ranges = new ComboBox { ItemsSource = new[] { "Last hour", "Last 24 hours", "Last 7 days", "All time" }, SelectedIndex = 0 };
        var history = new CheckBox { Content = "Slate browsing history", IsChecked = true }; var cookies = new CheckBox { Content = "Cookies and site storage" }; var cache = new CheckBox { Content = "Cached files" }; var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        body.Children.Add(ranges); body.Children.Add(history); body.Children.Add(cookies); body.Children.Add(cache);
        body.Children.Add(Action("Clear selected data", async () =>
        {
            // The range index picks the start time; "All time" (index 3) uses the Unix epoch so
            // everything since 1970 is included.
            var since = ranges.SelectedIndex switch { 0 => DateTimeOffset.UtcNow.AddHours(-1), 1 => DateTimeOffset.UtcNow.AddDays(-1), 2 => DateTimeOffset.UtcNow.AddDays(-7), _ => DateTimeOffset.UnixEpoch };
            if (cookies.IsChecked == true || cache.IsChecked == true)
            {
                // Cookies and cache are cleared through a live WebView2 profile. Without one the
                // handler returns here, before history is cleared as well.
                var core = browser.Coordinator.Live.FirstOrDefault()?.Core;
                if (core is null) { status.Text = "Open a web page in another tab first, then try again."; return; }
                var kinds = default(CoreWebView2BrowsingDataKinds);
                if (cookies.IsChecked == true) kinds |= CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage;
                if (cache.IsChecked == true) kinds |= CoreWebView2BrowsingDataKinds.DiskCache;
                await core.Profile.ClearBrowsingDataAsync(kinds, since.UtcDateTime, DateTime.UtcNow);
            }
            // History is cleared through the store and needs no live page.
            if (history.IsChecked == true) await App.Store.ClearHistoryAsync(since);
            status.Text = "The selected browsing data has been cleared.";
        }));
        body.Children.Add(status); body.Children.Add(Dialogs.Button("Back to settings", () => ShowPage("Settings"))); return Task.CompletedTask;
    }
    private async Task PermissionsAsync()
    {
        // Lists every remembered permission; each combo writes the chosen state back, storing
        // "Ask" as a state instead of deleting the record.
        refresh.Stop(); body.Children.Clear(); Heading("Site permissions");
        var permissions = await App.Store.PermissionsAsync();
        foreach (var permission in permissions)
        {
            var row = Row(permission.Origin, permission.Kind);
            var choice = new ComboBox { ItemsSource = new[] { "Ask", "Allow", "Block" }, SelectedItem = permission.State };
            choice.SelectionChanged += (_, _) => Dialogs.Run(browser, () => App.Store.SetPermissionAsync(permission with { State = choice.SelectedItem?.ToString() ?? "Ask" }));
            row.Children.Add(choice); body.Children.Add(row);
        }
        if (permissions.Count == 0) Text("No remembered site permissions. Sites will ask when access is needed.");
        body.Children.Add(Dialogs.Button("Back to settings", () => ShowPage("Settings")));
    }
    private async Task SiteSettingsAsync(string? site = null)
    {
        // The load number is taken before awaiting; a later call or leaving Site settings makes
        // this result stale.
        var load = ++siteLoad;
        var permissions = await App.Store.PermissionsAsync();
        if (load != siteLoad || page != "Site settings") return;
        body.Children.Clear();
        Heading("Site settings");
        var tabs = App.Windows.SelectMany(w => w.Vm.Tabs).ToArray();
        // With no site, the overview list is drawn and the per-site controls below are skipped.
        if (site is null) { Text("Manage remembered permissions and Shield exceptions. Cookies, history and bookmarks are not removed when you reset settings."); ShowSites(tabs, permissions); return; }
        Heading(site);
        Text("Changes are saved automatically. Reload the website to apply permission changes. Shield exceptions apply to this hostname; permissions remain specific to the address shown.");
        // Permissions are stored per origin but grouped here by the hostname that
        // AdBlockService.Site derives, compared without case.
        var recorded = permissions.Where(p => string.Equals(AdBlockService.Site(p.Origin), site, StringComparison.OrdinalIgnoreCase)).ToArray();
        var allow = new CheckBox { Content = "Always allow ads and trackers on this site", IsChecked = App.Settings.AllowedAdSites.Contains(site) };
        allow.IsCheckedChanged += (_, _) => Dialogs.Run(browser, async () =>
        {
            if (allow.IsChecked == true) App.Settings.AllowedAdSites.Add(site); else App.Settings.AllowedAdSites.Remove(site);
            // Changing the permanent exception also clears one-time overrides on matching tabs, so
            // the stored setting is what applies.
            foreach (var tab in App.Windows.SelectMany(w => w.Vm.Tabs).Where(t => AdBlockService.Site(t.Url) == site)) tab.AllowAdsOnce = false;
            await App.SaveSettingsAsync();
        });
        body.Children.Add(allow);
        if (!App.Settings.AdBlockingEnabled) Text("Slate Shield is currently switched off globally. Enable it in Settings to block ads on this site.");
        // The undo button appears only while some tab on this site has a one-time override;
        // afterwards every window reapplies settings and the view is redrawn.
        if (tabs.Any(t => AdBlockService.Site(t.Url) == site && t.AllowAdsOnce)) body.Children.Add(Action("Undo temporary allow-ads overrides", async () =>
        {
            foreach (var tab in tabs.Where(t => AdBlockService.Site(t.Url) == site)) tab.AllowAdsOnce = false;
            foreach (var w in App.Windows) w.ApplySettings();
            await SiteSettingsAsync(site);
        }));
        Heading("Remembered permissions");
        foreach (var p in recorded)
        {
            var row = Row(p.Kind, p.Origin); var choice = new ComboBox { ItemsSource = new[] { "Ask", "Allow", "Block" }, SelectedItem = p.State };
            choice.SelectionChanged += (_, _) => Dialogs.Run(browser, async () =>
            {
                var state = choice.SelectedItem?.ToString() ?? "Ask";
                // Choosing Ask deletes the stored record, so the site prompts again rather than
                // keeping an "Ask" entry.
                if (state == "Ask") await App.Store.DeletePermissionAsync(p.Origin, p.Kind);
                else await App.Store.SetPermissionAsync(p with { State = state });
            });
            row.Children.Add(choice); body.Children.Add(row);
        }
        if (recorded.Length == 0) Text("No remembered permissions. The site will ask when access is needed.");
        body.Children.Add(Action("Reset this site’s settings", async () =>
        {
            // Permissions are re-read instead of using recorded, so entries added since the view
            // was drawn are also removed.
            foreach (var p in await App.Store.PermissionsAsync())
                if (AdBlockService.Site(p.Origin) == site) await App.Store.DeletePermissionAsync(p.Origin, p.Kind);
            App.Settings.AllowedAdSites.Remove(site);
            foreach (var tab in App.Windows.SelectMany(w => w.Vm.Tabs).Where(t => AdBlockService.Site(t.Url) == site)) tab.AllowAdsOnce = false;
            await App.SaveSettingsAsync();
            await SiteSettingsAsync(site);
        }));
        body.Children.Add(Action("All websites", () => SiteSettingsAsync()));
    }
    private void ShowSites(TabModel[] tabs, List<PermissionRecord> permissions)
    {
        var filter = new TextBox { PlaceholderText = "Find a website" };
        var list = new StackPanel { Spacing = 8 };
        // Sites come from remembered permissions, permanent ad exceptions and tabs with a one-time
        // override; nulls are dropped and duplicates merged without case before sorting.
        string[] sites = permissions.Select(p => AdBlockService.Site(p.Origin)).Concat(App.Settings.AllowedAdSites).Concat(tabs.Where(t => t.AllowAdsOnce).Select(t => AdBlockService.Site(t.Url))).Where(s => s != null).Select(s => s!).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToArray();
        void Render()
        {
            list.Children.Clear();
            // Matches by case-insensitive substring; an empty filter matches every site.
            foreach (var host in sites.Where(s => s.Contains(filter.Text ?? "", StringComparison.OrdinalIgnoreCase)))
                list.Children.Add(Action(host, () => SiteSettingsAsync(host)));
            if (list.Children.Count == 0) list.Children.Add(new TextBlock { Text = "No saved site settings found." });
        }
        filter.TextChanged += (_, _) => Render();
        body.Children.Add(filter); body.Children.Add(list); Render();
    }
}
