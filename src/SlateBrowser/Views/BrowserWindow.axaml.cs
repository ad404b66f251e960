/*
 * Hosts one browser window. The view model Vm holds the tabs and chrome state, and TabCoordinator
 * drives the web view behind BrowserHost for the selected tab. UI events change Vm or call the
 * coordinator, and UpdateState copies the selected tab and its live core back into Vm. Tab strip
 * sizing is batched through one posted layout pass, and tabs can be reordered by dragging. Window
 * bounds are tracked as restored bounds, read natively on Windows, so a snapshot of a maximized
 * window still carries its normal size and position.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
using SlateBrowser.Models;
using SlateBrowser.Services;
using SlateBrowser.ViewModels;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace SlateBrowser.Views;

public partial class BrowserWindow : Window
{
    /// <summary>
    /// Win32 call whose Left/Top/Right/Bottom fields give the window's restored rectangle in
    /// physical pixels, even while the window is maximized or minimized.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(IntPtr hwnd, ref NativePlacement placement);

    /// <summary>
    /// Uses the shared App.Browser instance, a non-private window and no snapshot.
    /// </summary>
    public BrowserWindow() : this(App.Browser, false) { }

    /// <summary>
    /// dragging is the tab that got a left press, and dragStart is that press in window
    /// coordinates; both are read and cleared on release.
    /// </summary>
    TabModel? dragging; Point dragStart;
    bool closing;
    Bookmark? bookmarkDrag;
    Point bookmarkDragStart;
    bool bookmarkDragging;
    Button? bookmarkDropTarget;
    int bookmarkRefresh;
    Flyout? downloadFlyout;
    StackPanel? recentDownloads;
    string recentDownloadIds = string.Empty;
    readonly DispatcherTimer completionNotice = new() { Interval = TimeSpan.FromSeconds(8) };
    ImageToolWindow? imageTool;
    string internalPageKey = string.Empty;
    /// <summary>
    /// Subtracted from the native rectangle, after scaling to device-independent units, to turn
    /// outer window size into Width/Height.
    /// </summary>
    Size normalFrameInsets = new(16, 9);
    /// <summary>
    /// Set while a layout pass is posted, so repeated QueueTabLayout calls produce only one pass.
    /// </summary>
    bool tabLayoutPending;
    /// <summary>
    /// Last tab address written into Vm.Address; UpdateState compares against it so it does not
    /// overwrite text the user is typing.
    /// </summary>
    string shownAddress = "";
    public BrowserWindowViewModel Vm { get; }
    public BrowserApplication BrowserApp { get; }
    public TabCoordinator Coordinator { get; }
    public bool AllowClose { get; set; }
    public bool HasDownloads => Vm.Tabs.Any(t => t.Downloading);

    /// <summary>
    /// Vm must exist before InitializeComponent, and BrowserHost only exists after it, so
    /// Coordinator is built afterwards. Restored sizes are clamped: a saved width of 5000 becomes
    /// 3840. The selected tab falls back to the first one if the saved id is missing. An empty
    /// snapshot still gets one new tab. ConfirmCloseAsync returns an already finished task, so the
    /// await in Closing continues at once and e.Cancel is set before the event returns. The key
    /// handler uses tunnel routing so the window sees keys before focused children.
    /// </summary>
    public BrowserWindow(BrowserApplication app, bool isPrivate = false, WindowSnapshot? snapshot = null)
    {
        BrowserApp = app;
        Vm = new BrowserWindowViewModel { Id = snapshot?.Id ?? Guid.NewGuid(), IsPrivate = isPrivate, ShowBookmarks = app.Settings.ShowBookmarksBar };
        InitializeComponent();
        DataContext = Vm;
        Coordinator = new(this, app, BrowserHost);
        BrowserHost.Ready += Coordinator.Start;
        Vm.PropertyChanged += (_,_) => UpdateState();
        if (snapshot is not null)
        {
            Width = Math.Clamp(snapshot.Width, 680, 3840); Height = Math.Clamp(snapshot.Height, 440, 2160);
            foreach (var saved in snapshot.Tabs) Vm.Tabs.Add(TabModel.Restore(saved));
            Vm.SelectedTab = Vm.Tabs.FirstOrDefault(t => t.Id == snapshot.SelectedTab) ?? Vm.Tabs.FirstOrDefault();
        }
        if (Vm.Tabs.Count == 0) AddTab();
        Opened += async (_,_) => await Coordinator.ConnectAdoptedTabsAsync();
        InitializeTabStrip(); InitializeBookmarkBar(); InitializeDownloadChrome(); InitializeUpdateChrome(); InitializePlacement(snapshot); ActualThemeVariantChanged += (_,_) => UpdateBrand(); UpdateBrand();
        AddressBox.GotFocus += (_,_) => AddressBox.SelectAll(); AddressBox.LostFocus += (_,_) => UpdateState();
        Closing += async (_,e) => { if (closing) return; e.Cancel = !await ConfirmCloseAsync(); };
        Closed += (_,_) => SavePlacement();
        Closed += (_, _) => Coordinator.Dispose();
        AddHandler(KeyDownEvent, WindowKeyDown, RoutingStrategies.Tunnel);
        KeyBindings.Add(new() { Gesture = new(Key.Tab, KeyModifiers.Control), Command = new RelayCommand(() => CycleTab(false)) });
        KeyBindings.Add(new() { Gesture = new(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift), Command = new RelayCommand(() => CycleTab(true)) });
    }

    /// <summary>
    /// New tabs take the window's privacy, and the session is marked changed so it can be saved.
    /// </summary>
    public TabModel AddTab(string url = "slate:newtab", bool select = true)
    {
        var tab = new TabModel { Url = url, IsPrivate = Vm.IsPrivate };
        Vm.Tabs.Add(tab); if (select) Vm.SelectedTab = tab; BrowserApp.SessionChanged(); return tab;
    }
    /// <summary>
    /// Any answer but "Close tab", including dismissing the dialog, keeps a downloading tab. The
    /// tab is pushed to RecentlyClosed before removal. If it was selected, the tab now at its old
    /// index takes over, clamped to the end: closing index 2 of 3 selects index 1. Closing the last
    /// tab opens a new one, so the window never has zero tabs.
    /// </summary>
    public async Task CloseTabAsync(TabModel tab)
    {
        if (tab.Downloading)
        {
            var choice = await Dialogs.ChooseAsync(this, "Download in progress", "Closing this tab will stop its download. Close it?", ["Keep tab", "Close tab"]);
            if (choice != "Close tab") return;
        }
        BrowserApp.RecentlyClosed.Push(tab);
        int index = Vm.Tabs.IndexOf(tab); bool selected = Vm.SelectedTab == tab;
        Coordinator.Remove(tab); Vm.Tabs.Remove(tab);
        if (Vm.Tabs.Count == 0) AddTab();
        else if (selected) Vm.SelectedTab = Vm.Tabs[Math.Clamp(index, 0, Vm.Tabs.Count - 1)];
        BrowserApp.SessionChanged();
    }

    /// <summary>
    /// Rebuilds the chrome state from the selected tab and the coordinator's current core. Either
    /// may be null, and missing values fall back to empty or false.
    /// </summary>
    public void UpdateState()
    {
        var tab = Vm.SelectedTab;
        var core = Coordinator.Current?.Core;
        // Typing in the address bar changes Vm too: keep what is typed until the page's address changes.
        var address = tab?.Url == "slate:newtab" ? "" : tab?.Url ?? "";
        // Overwrites the box when the page address changed or the box is unfocused. While typing,
        // the text stays until navigation changes the tab's Url.
        if (address != shownAddress || !AddressBox.IsFocused) Vm.Address = shownAddress = address;
        if (tab is not null) tab.CachedFavicon = BrowserApp.Store.Favicons.Get(tab.Url);
        Vm.IsLoading = tab?.Lifecycle == TabLifecycle.Loading;
        Vm.NewTabVisible = tab?.Url == "slate:newtab";
        Vm.ManagerVisible = tab is not null && InternalPages.Name(tab.Url) is not null;
        UpdateInternalPage();
        UpdateShield();
        Vm.ErrorVisible = tab?.Lifecycle == TabLifecycle.Crashed;
        Vm.Error = tab?.Error ?? "";
        // ActiveMatchIndex is zero-based, and Max(0, …) turns -1 into 0. Two matches with the
        // first active read "1 / 2"; no active match reads "0 / 2".
        if (core is not null && FindBar.IsVisible) FindCount.Text = $"{Math.Max(0, core.Find.ActiveMatchIndex + 1)} / {core.Find.MatchCount}";
        Vm.CanGoBack = core?.CanGoBack ?? false;
        Vm.CanGoForward = core?.CanGoForward ?? false;
        Vm.Status = Vm.IsLoading ? "Loading…" : "";
        // The web view is hidden whenever the new-tab, internal page or crash overlay is showing.
        BrowserHost.IsVisible = !Vm.NewTabVisible && !Vm.ManagerVisible && !Vm.ErrorVisible;
    }
    /// <summary>
    /// Only tabs with a live core get the new settings.
    /// </summary>
    public void ApplySettings() { foreach (var tab in Coordinator.Live) tab.ApplySettings(); UpdateShield(); }
    private void UpdateBrand()
    {
        bool dark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        LightBrand.IsVisible = !dark; DarkBrand.IsVisible = dark;
    }
    private void MinimizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void WindowCloseClick(object? sender, RoutedEventArgs e) => Close();
    private void DownloadsClick(object? sender, RoutedEventArgs e)
    {
        ShowDownloadsPopup();
    }
    private void NewTabClick(object? sender, RoutedEventArgs e) { AddTab(); FocusAddress(); }
    private void CloseTabClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as Control)?.DataContext is TabModel tab) Dialogs.Run(this, () => CloseTabAsync(tab));
    }
    private void BackClick(object? sender, RoutedEventArgs e) { var core = Coordinator.Current?.Core; if (core?.CanGoBack == true) core.GoBack(); }
    private void ForwardClick(object? sender, RoutedEventArgs e) { var core = Coordinator.Current?.Core; if (core?.CanGoForward == true) core.GoForward(); }
    private void RefreshClick(object? sender, RoutedEventArgs e)
    {
        // The same button stops a page while it loads and reloads it otherwise.
        if (Vm.IsLoading) Coordinator.Current?.Core?.Stop(); else Dialogs.Run(this, Coordinator.ReloadAsync);
    }
    private void ReloadErrorClick(object? sender, RoutedEventArgs e) => Dialogs.Run(this, Coordinator.ReloadAsync);
    private void HomeClick(object? sender, RoutedEventArgs e) => Dialogs.Run(this, () => Coordinator.NavigateAsync(BrowserApp.Settings.HomePage));
    private void AddressKeyDown(object? sender, KeyEventArgs e)
    {
        // The raw text goes to NavigateAsync, which decides between an address and a search.
        if (e.Key == Key.Enter) { e.Handled = true; Dialogs.Run(this, () => Coordinator.NavigateAsync(AddressBox.Text ?? "")); }
    }
    private void NewTabKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Dialogs.Run(this, () => Coordinator.NavigateAsync(NewTabSearch.Text ?? "")); }
    }
    public void FocusAddress() { AddressBox.Focus(); AddressBox.SelectAll(); }

    private void BookmarkClick(object? sender, RoutedEventArgs e) => Dialogs.Run(this, BookmarkAsync);
    /// <summary>
    /// Nothing is bookmarked for the new-tab page. Dialog values come back in field order: name,
    /// address, folder. Every window's bookmark bar is refreshed after saving.
    /// </summary>
    private async Task BookmarkAsync()
    {
        var tab = Vm.SelectedTab;
        if (tab is null || tab.Url == "slate:newtab") return;
        var values = await Dialogs.EditAsync(this, "Bookmark page", ("Name", tab.Title), ("Address", tab.Url), ("Folder", ""));
        if (values is not null)
        {
            await BrowserApp.Store.AddBookmarkAsync(values[0], values[1], values[2]);
            foreach (var window in BrowserApp.Windows) await window.RefreshBookmarksAsync();
        }
    }

    /// <summary>
    /// Marked handled so the click stays on the audio button. The model always flips its flag, but
    /// only a tab with a live core has its audio changed.
    /// </summary>
    private void TabAudioClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as Control)?.DataContext is not TabModel tab) return;
        tab.Muted = !tab.Muted;
        var live = Coordinator.Live.FirstOrDefault(t => t.Model == tab);
        if (live?.Core is not null) live.Core.IsMuted = tab.Muted;
        BrowserApp.SessionChanged();
    }

    /// <summary>
    /// A middle press closes the tab and a right press opens its menu. A left press only records a
    /// possible drag, which the release handler finishes.
    /// </summary>
    private void TabPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not TabModel tab) return;
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsMiddleButtonPressed) { e.Handled = true; Dialogs.Run(this, () => CloseTabAsync(tab)); return; }
        if (point.Properties.IsRightButtonPressed) { e.Handled = true; OpenTabMenu((Control)sender!, tab); return; }
        if (point.Properties.IsLeftButtonPressed) { dragging = tab; dragStart = point.Position; }
    }
    /// <summary>
    /// Moves under 8 pixels count as clicks. Offset is in whole tab slots of DisplayWidth + 18:
    /// with width 150, a slot is 168, and a 250 pixel drag rounds 1.49 to one place right. The
    /// target is clamped to the list, and a tab no longer in the list (index -1) is ignored.
    /// </summary>
    private void TabPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var tab = dragging; if (tab is null) return; dragging = null;
        if (Math.Abs(e.GetPosition(this).X - dragStart.X) < 8) return;
        int offset = (int)Math.Round((e.GetPosition(this).X - dragStart.X) / (tab.DisplayWidth + 18));
        int from = Vm.Tabs.IndexOf(tab);
        int to = Math.Clamp(from + offset, 0, Vm.Tabs.Count - 1);
        if (from >= 0) { Vm.Tabs.Move(from, to); Vm.SelectedTab = tab; BrowserApp.SessionChanged(); }
    }

    private MenuItem Item(string name, Action action)
    {
        var item = new MenuItem { Header = name };
        item.Click += (_,_) => action();
        return item;
    }
    /// <summary>
    /// Pinning also unmutes. The mute item reuses TabAudioClick with the target so its DataContext
    /// resolves the tab. The bulk sleep and close loops copy their lists with ToArray first,
    /// because closing removes entries from Vm.Tabs while the loop runs.
    /// </summary>
    private void OpenTabMenu(Control target, TabModel tab)
    {
        var menu = new ContextMenu { ItemsSource = new object[] {
            Item("Reload", () => Dialogs.Run(this, () => Coordinator.ReloadAsync(tab))),
            Item("Duplicate", () => AddTab(tab.Url, true)),
            Item(tab.Pinned ? "Unpin tab" : "Pin tab", () => { tab.Pinned = !tab.Pinned; if (tab.Pinned) tab.Muted = false; QueueTabLayout(); }),
            Item(tab.Muted ? "Unmute tab" : "Mute tab", () => TabAudioClick(target, new RoutedEventArgs { Source = target })),
            new Separator(),
            Item("Sleep tab", () => Dialogs.Run(this, async () => { await Coordinator.SleepAsync(tab); QueueTabLayout(); })),
            Item("Wake tab", () => Dialogs.Run(this, Coordinator.WakeAsync)),
            Item(tab.ProtectedFromSleep ? "Allow sleeping" : "Never sleep this tab", () => { tab.ProtectedFromSleep = !tab.ProtectedFromSleep; BrowserApp.SessionChanged(); }),
            Item("Sleep other tabs", () => Dialogs.Run(this, async () => { foreach (var other in Coordinator.Live.Where(t => t.Model != tab).ToArray()) await Coordinator.SleepAsync(other); })),
            new Separator(),
            Item("Move to new window", () => { BrowserApp.MoveTabToNewWindow(this, tab); }),
            Item("Close other tabs", () => Dialogs.Run(this, async () => { foreach (var other in Vm.Tabs.Where(t => t != tab).ToArray()) await CloseTabAsync(other); })),
            Item("Close tabs to right", () => Dialogs.Run(this, async () => { foreach (var other in Vm.Tabs.Skip(Vm.Tabs.IndexOf(tab) + 1).ToArray()) await CloseTabAsync(other); })),
            Item("Close tab", () => Dialogs.Run(this, () => CloseTabAsync(tab)))
        }};
        menu.Open(target);
    }
    /// <summary>
    /// Labels are padded with spaces so the shortcut text lines up. "This site settings" opens the
    /// general page when no site can be derived from the address. Otherwise it opens a new tab
    /// whose address carries the site as an escaped query.
    /// </summary>
    private void MenuClick(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { ItemsSource = new object[] {
            Item("New tab                         Ctrl+T", () => AddTab()),
            Item("New window                   Ctrl+N", () => BrowserApp.NewWindow()),
            Item("New private window       Ctrl+Shift+N", () => BrowserApp.NewWindow(true)),
            Item("New Tor window", () => Dialogs.Run(this, Tor.TorLauncher.OpenAsync)),
            Item("Reopen closed tab           Ctrl+Shift+T", Reopen),
            new Separator(),
            Item("Bookmarks", () => OpenManager("Bookmarks")),
            Item("History                           Ctrl+H", () => OpenManager("History")),
            Item("Downloads                      Ctrl+J", () => OpenManager("Downloads")),
            new Separator(),
            Item("Find in page                     Ctrl+F", OpenFind),
            Item("Zoom in", () => Zoom(0.1)), Item("Zoom out", () => Zoom(-0.1)), Item("Reset zoom", () => Zoom(0)),
            Item("Home", () => HomeClick(null, new())), Item("Save page as…", () => Dialogs.Run(this, async () => { if (Coordinator.Current?.Core is { } core) await core.ShowSaveAsUIAsync(); })),
            Item("Print                                 Ctrl+P", () => Coordinator.Current?.Core?.ShowPrintUI()),
            Item("Fullscreen                       F11", () => SetFullscreen(WindowState != WindowState.FullScreen)),
            Item("Developer tools              F12", () => Coordinator.Current?.Core?.OpenDevToolsWindow()),
            new Separator(),
            Item("Performance", () => OpenManager("Performance")), Item("Site information", () => Dialogs.Run(this, ShowSiteInfoAsync)), Item("This site settings", () => { var site = AdBlockService.Site(Vm.SelectedTab?.Url ?? ""); if (site is null) OpenManager("Site settings"); else AddTab(InternalPages.Url("Site settings") + "?site=" + Uri.EscapeDataString(site), true).Title = "Site settings - " + site; }), Item("Settings", () => OpenManager("Settings")), Item("About Slate", () => OpenManager("About")),
            new Separator(),
            Item("Exit", () => Dialogs.Run(this, () => BrowserApp.ExitAsync(this)))
        }};
        menu.Placement = PlacementMode.BottomEdgeAlignedRight;
        menu.Open(MenuButton);
    }
    /// <summary>
    /// Prefers a tab already showing this exact internal address, then reuses the selected tab if
    /// it shows another internal page, and only then opens a new tab.
    /// </summary>
    public void OpenManager(string page)
    {
        string url = InternalPages.Url(page);
        var existing = Vm.Tabs.FirstOrDefault(t => t.Url == url);
        if (existing is not null) Vm.SelectedTab = existing;
        else if (Vm.SelectedTab is { } selected && InternalPages.Name(selected.Url) is not null) { selected.Url = url; selected.Title = page; UpdateState(); }
        else AddTab(url).Title = page;
        UpdateState(); BrowserApp.SessionChanged();
    }
    /// <summary>
    /// Pop gives null when nothing was closed; otherwise the address and the pinned, muted and
    /// sleep-protection flags are restored in a new selected tab.
    /// </summary>
    private void Reopen()
    {
        var snapshot = BrowserApp.RecentlyClosed.Pop();
        if (snapshot is not null) { var tab = AddTab(snapshot.Url); tab.Pinned = snapshot.Pinned; tab.Muted = snapshot.Muted; tab.ProtectedFromSleep = snapshot.Protected; }
    }
    /// <summary>
    /// Adding Count - 1 steps back by one with wraparound: with 4 tabs at index 0, going back gives
    /// (0 + 3) % 4 = 3.
    /// </summary>
    private void CycleTab(bool previous) { if (Vm.Tabs.Count == 0) return; int index = Vm.Tabs.IndexOf(Vm.SelectedTab); Vm.SelectedTab = Vm.Tabs[(index + (previous ? Vm.Tabs.Count - 1 : 1)) % Vm.Tabs.Count]; }
    /// <summary>
    /// A delta of 0 resets to 100%, and other steps are clamped to 0.25–5: 4.95 + 0.1 gives 5.
    /// </summary>
    private void Zoom(double delta) { if (Coordinator.Current?.Controller is { } controller) controller.ZoomFactor = delta == 0 ? 1 : Math.Clamp(controller.ZoomFactor + delta, 0.25, 5); }
    /// <summary>
    /// Tab and navigation bars are hidden in fullscreen, and the bookmark bar returns only if the
    /// setting enables it.
    /// </summary>
    public void SetFullscreen(bool value)
    {
        WindowState = value ? WindowState.FullScreen : WindowState.Normal;
        foreach (string name in new[] { "TabChrome", "NavigationChrome" })
            this.FindControl<Control>(name)!.IsVisible = !value;
        this.FindControl<Control>("BookmarkChrome")!.IsVisible = !value && BrowserApp.Settings.ShowBookmarksBar;
    }

    /// <summary>
    /// Field order and sizes follow the Win32 WINDOWPLACEMENT layout, and Length must hold the
    /// struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePlacement
    {
        public int Length, Flags, ShowCommand, MinX, MinY, MaxX, MaxY, Left, Top, Right, Bottom;
    }
    (int X, int Y, double Width, double Height) normalPlacement;
    /// <summary>
    /// Position is applied only if the snapshot has both X and Y; otherwise the default startup
    /// location is used. Every move or resize refreshes the restored bounds and marks the session
    /// changed, and a resize also relays out the tabs.
    /// </summary>
    private void InitializePlacement(WindowSnapshot? snapshot)
    {
        if (snapshot is { X: { } x, Y: { } y }) { WindowStartupLocation = WindowStartupLocation.Manual; Position = new PixelPoint(x, y); }
        if (snapshot?.Maximized == true) WindowState = WindowState.Maximized;
        normalPlacement = (Position.X, Position.Y, Width, Height);
        PositionChanged += (_, _) => { SavePlacement(); BrowserApp.SessionChanged(); };
        SizeChanged += (_, _) => { SavePlacement(); BrowserApp.SessionChanged(); QueueTabLayout(); };
    }
    /// <summary>Remembers the bounds the window has when it is neither maximized nor minimized.</summary>
    private void SavePlacement()
    {
        if (OperatingSystem.IsWindows() && TryGetPlatformHandle() is { } handle)
        {
            var placement = new NativePlacement { Length = Marshal.SizeOf<NativePlacement>() };
            if (GetWindowPlacement(handle.Handle, ref placement))
            {
                normalPlacement = (placement.Left, placement.Top,
                    (placement.Right - placement.Left) / DesktopScaling - normalFrameInsets.Width,
                    (placement.Bottom - placement.Top) / DesktopScaling - normalFrameInsets.Height);
                return;
            }
        }
        if (WindowState == WindowState.Normal && IsVisible) normalPlacement = (Position.X, Position.Y, Width, Height);
    }
    /// <summary>
    /// Refreshes the bounds first so a maximized window stores its restored size plus the maximized
    /// flag. A minimized window is stored as not maximized.
    /// </summary>
    public WindowSnapshot CaptureSnapshot()
    {
        SavePlacement();
        return Vm.Snapshot(normalPlacement.Width, normalPlacement.Height) with
        { X = normalPlacement.X, Y = normalPlacement.Y, Maximized = WindowState == WindowState.Maximized };
    }
    /// <summary>
    /// With AllowClose, closing is set so any later Closing event passes straight through the
    /// handler.
    /// </summary>
    private Task<bool> ConfirmCloseAsync()
    {
        if (AllowClose) { closing = true; return Task.FromResult(true); }
        // The decision needs a dialog, so the window stays open and the app closes it once decided.
        Dialogs.Run(this, () => BrowserApp.CloseWindowAsync(this));
        return Task.FromResult(false);
    }

    /// <summary>
    /// Containers are recycled, so handlers are removed before being added to avoid duplicates.
    /// handledEventsToo lets presses reach these handlers even when the tab item handles them.
    /// Selection changes start the coordinator only while the window is visible.
    /// </summary>
    private void InitializeTabStrip()
    {
        TabsList.ContainerPrepared += (_, e) =>
        {
            e.Container.RemoveHandler(PointerPressedEvent, TabPointerPressed);
            e.Container.RemoveHandler(PointerReleasedEvent, TabPointerReleased);
            e.Container.AddHandler(PointerPressedEvent, TabPointerPressed, RoutingStrategies.Tunnel, true);
            e.Container.AddHandler(PointerReleasedEvent, TabPointerReleased, RoutingStrategies.Tunnel, true);
            if (e.Container.DataContext is TabModel tab) e.Container.Width = tab.DisplayWidth + 16;
        };
        TabsList.AddHandler(ScrollViewer.ScrollChangedEvent, (_, _) => UpdateTabScroll(), RoutingStrategies.Bubble, true);
        Vm.Tabs.CollectionChanged += (_, _) => QueueTabLayout();
        Vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Vm.SelectedTab) && IsVisible) Dialogs.Run(this, () => Coordinator.SelectAsync(Vm.SelectedTab));
        };
        QueueTabLayout();
    }
    /// <summary>
    /// Runs at Loaded priority so the pass comes after layout and Bounds hold current widths. For
    /// example, a 1200 wide chrome with an empty second column leaves 1200 - 138 - 0 - 5 - 36 =
    /// 1021 for tabs. Each tab's DisplayWidth is the computed width minus 18, and its container is
    /// DisplayWidth + 16.
    /// </summary>
    private void QueueTabLayout()
    {
        if (tabLayoutPending) return;
        tabLayoutPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            tabLayoutPending = false;
            var chrome = this.FindControl<Grid>("TabChrome")!;
            // The caption buttons, the Private label, the strip's margin and the new-tab button are not tab space.
            var layout = TabStripLayout.Calculate(chrome.Bounds.Width - 138 - chrome.ColumnDefinitions[1].ActualWidth - 5 - 36, Vm.Tabs.Count);
            foreach (var tab in Vm.Tabs)
            {
                tab.DisplayWidth = layout.TabWidth - 18;
                tab.CachedFavicon = BrowserApp.Store.Favicons.Get(tab.Url);
                if (TabsList.ContainerFromItem(tab) is Control item) item.Width = tab.DisplayWidth + 16;
            }
            Vm.TabStripMaxWidth = layout.ViewportWidth;
            Vm.TabsOverflow = layout.Overflow;
            UpdateTabScroll();
        }, DispatcherPriority.Loaded);
    }
    /// <summary>
    /// The first ScrollViewer inside the tab list's template; it is null until the template exists.
    /// </summary>
    private ScrollViewer? TabScroller => TabsList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
    /// <summary>
    /// A one-pixel tolerance keeps rounding from showing a scroll arrow at either end.
    /// </summary>
    private void UpdateTabScroll()
    {
        var scroller = TabScroller;
        Vm.CanScrollTabsLeft = scroller?.Offset.X > 1;
        Vm.CanScrollTabsRight = scroller is not null && scroller.Offset.X + scroller.Viewport.Width < scroller.Extent.Width - 1;
    }
    /// <summary>
    /// Steps half the viewport but at least 64, clamped to the scroll range: with viewport 500,
    /// extent 1300 and offset 700, scrolling right gives 950, clamped to 800.
    /// </summary>
    private void ScrollTabs(double direction)
    {
        if (TabScroller is not { } scroller) return;
        scroller.Offset = scroller.Offset.WithX(Math.Clamp(scroller.Offset.X + direction * Math.Max(64, scroller.Viewport.Width / 2), 0, Math.Max(0, scroller.Extent.Width - scroller.Viewport.Width)));
    }
    private void ScrollTabsLeftClick(object? sender, RoutedEventArgs e) => ScrollTabs(-1);
    private void ScrollTabsRightClick(object? sender, RoutedEventArgs e) => ScrollTabs(1);
}
