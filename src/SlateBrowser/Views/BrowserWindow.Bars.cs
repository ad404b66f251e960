/*
 * Runs the window's toolbars and bars: the site-information dialog, keyboard shortcuts, the find
 * bar, the bookmark bar with drag-to-reorder, and the download shelf and popup. Keystrokes go from
 * WindowKeyDown through KeyboardService into HandleShortcut, which sends each one to navigation,
 * tab, find, zoom or manager actions. Bookmark drags are shared across handlers through the
 * bookmarkDrag, bookmarkDragStart, bookmarkDragging and bookmarkDropTarget fields. These are set
 * on press, advanced on move and cleared on release or capture loss. Download state flows from the
 * shared BrowserApp.Downloads list into view-model properties, and into the popup's card list
 * while it exists.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using SlateBrowser.Services;
using SlateBrowser.ViewModels;

namespace SlateBrowser.Views;

public partial class BrowserWindow : Window
{
    /// <summary>
    /// Returns without a dialog when no tab is selected; otherwise shows the tab's address and
    /// connection details with a single OK choice.
    /// </summary>
    private async Task ShowSiteInfoAsync()
    {
        var t = Vm.SelectedTab;
        if (t is null) return;
        await Dialogs.ChooseAsync(this, "Site information",
            $"{t.Url}\n\n{t.ConnectionDetails}\n\nA secure connection does not guarantee that a site is trustworthy. Slate never bypasses certificate errors automatically.", "OK");
    }
    /// <summary>
    /// Click handlers are void, so the async work is handed to Dialogs.Run instead of being awaited
    /// here.
    /// </summary>
    private void SiteInfoClick(object? sender, RoutedEventArgs e) => Dialogs.Run(this, ShowSiteInfoAsync);
    private void WindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is handled before the shortcut table and never reaches it: it closes the find bar
        // if that is open, otherwise it leaves fullscreen, and otherwise it does nothing.
        if (e.Key == Key.Escape)
        {
            if (this.FindControl<Border>("FindBar")!.IsVisible) CloseFind();
            else if (WindowState == WindowState.FullScreen) SetFullscreen(false);
            return;
        }
        // The Avalonia key is turned into an integer code for the shortcut table. Only
        // combinations that IsBrowserShortcut accepts are marked handled, so all other keys still
        // reach the focused control.
        var key = KeyboardService.VirtualKey(e.Key);
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        if (!KeyboardService.IsBrowserShortcut(key, ctrl, alt)) return;
        e.Handled = true;
        HandleShortcut(key, ctrl, e.KeyModifiers.HasFlag(KeyModifiers.Shift), alt);
    }
    /// <summary>
    /// Checked in order: the two Alt combinations for back and forward, then the keys that work
    /// without Ctrl (reload, fullscreen toggle, developer tools), and only then the Ctrl table. An
    /// unmatched key without Ctrl returns before the switch. Reload answers either to one key alone
    /// or to another key with Ctrl.
    /// </summary>
    public void HandleShortcut(int key, bool ctrl, bool shift, bool alt)
    {
        if (alt && key == 0x25) BackClick(null, new RoutedEventArgs());
        else if (alt && key == 0x27) ForwardClick(null, new RoutedEventArgs());
        else if (key == 0x74 || (ctrl && key == 0x52)) Dialogs.Run(this, Coordinator.ReloadAsync);
        else if (key == 0x7A) SetFullscreen(WindowState != WindowState.FullScreen);
        else if (key == 0x7B) Coordinator.Current?.Core?.OpenDevToolsWindow();
        else if (!ctrl) return;
        else
        {
            switch (key)
            {
                case 0x09: CycleTab(shift); break;
                case 0x4C: FocusAddress(); break;
                // With Shift this reopens a tab; without it a new tab is added and the address box
                // takes focus so typing can start at once.
                case 0x54: if (shift) Reopen(); else { AddTab(); FocusAddress(); } break;
                case 0x4E: BrowserApp.NewWindow(shift); break;
                case 0x46: OpenFind(); break;
                case 0x44: Dialogs.Run(this, BookmarkAsync); break;
                case 0x48: OpenManager("History"); break;
                case 0x4A: OpenManager("Downloads"); break;
                case 0x50: Coordinator.Current?.Core?.ShowPrintUI(); break;
                // The selected tab is read before the async close begins, so the lambda closes the
                // tab that was selected at the key press even if the selection changes later.
                case 0x57: var selected = Vm.SelectedTab; if (selected is not null) Dialogs.Run(this, () => CloseTabAsync(selected)); break;
                // Each zoom direction answers to two key codes with the same step; a step of zero
                // is passed for the third zoom key.
                case 0xBB: case 0x6B: Zoom(.1); break;
                case 0xBD: case 0x6D: Zoom(-.1); break;
                case 0x30: Zoom(0); break;
            }
        }
    }
    private void OpenFind()
    {
        // Showing the bar does not search; a search starts only when Enter is pressed in the box.
        this.FindControl<Border>("FindBar")!.IsVisible = true;
        this.FindControl<TextBox>("FindBox")!.Focus();
    }
    private void CloseFind()
    {
        this.FindControl<Border>("FindBar")!.IsVisible = false;
        // Hiding the bar also stops the find session in the current page, if one has a core.
        Coordinator.Current?.Core?.Find.Stop();
    }
    private async Task FindAsync()
    {
        // With no current page core there is nothing to search, so the count label is left
        // unchanged.
        var core = Coordinator.Current?.Core;
        if (core is null) return;
        var options = core.Environment.CreateFindOptions();
        options.FindTerm = this.FindControl<TextBox>("FindBox")!.Text ?? "";
        // The built-in find dialog is suppressed so this window's bar is the only find interface.
        options.SuppressDefaultFindDialog = true;
        await core.Find.StartAsync(options);
        // ActiveMatchIndex is zero-based, so one is added for display, and any negative index
        // shows as 0. For example, index 2 of 7 matches shows "3 / 7", and index -1 with no
        // matches shows "0 / 0".
        this.FindControl<TextBlock>("FindCount")!.Text = $"{Math.Max(0, core.Find.ActiveMatchIndex + 1)} / {core.Find.MatchCount}";
    }
    /// <summary>
    /// Enter starts a new search with the box text; the next and previous buttons only step within
    /// the results of the last search.
    /// </summary>
    private void FindKeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; Dialogs.Run(this, FindAsync); } }
    private void FindNextClick(object? sender, RoutedEventArgs e) => Coordinator.Current?.Core?.Find.FindNext();
    private void FindPreviousClick(object? sender, RoutedEventArgs e) => Coordinator.Current?.Core?.Find.FindPrevious();
    private void FindCloseClick(object? sender, RoutedEventArgs e) => CloseFind();
    private void InitializeBookmarkBar()
    {
        var bar = this.FindControl<StackPanel>("BookmarkBar")!;
        // Registered with handledEventsToo set to true, so the bar still sees moves and releases
        // that its child buttons have already handled.
        bar.AddHandler(InputElement.PointerMovedEvent, BookmarkDragMoved, RoutingStrategies.Bubble, true);
        bar.AddHandler(InputElement.PointerReleasedEvent, BookmarkDragReleased, RoutingStrategies.Bubble, true);
        // If capture is lost in the middle of a drag, the highlight and all drag fields are
        // cleared so no stale drop can happen.
        bar.PointerCaptureLost += (_, _) => { if (bookmarkDragging) ResetBookmarkDrag(); };
        bar.ContextMenu = new ContextMenu { ItemsSource = new object[]
        {
            Item("Bookmark this page", () => Dialogs.Run(this, BookmarkAsync)),
            Item("Manage bookmarks", () => OpenManager("Bookmarks"))
        }};
        Dialogs.Run(this, RefreshBookmarksAsync);
    }
    /// <summary>
    /// Windows are refreshed one after another so every open window's bar matches the store after a
    /// change.
    /// </summary>
    private async Task RefreshAllBookmarksAsync() { foreach (var window in BrowserApp.Windows) await window.RefreshBookmarksAsync(); }
    private async Task EditBookmarkAsync(Models.Bookmark bookmark)
    {
        // Fields come back in the order given, so values[0..2] are the name, address and folder;
        // null means the edit was cancelled.
        var values = await Dialogs.EditAsync(this, "Edit bookmark", ("Name", bookmark.Title), ("Address", bookmark.Url), ("Folder", bookmark.Folder));
        if (values is null) return;
        // The bookmark is read again by Id so the update starts from the stored record rather than
        // the copy the button captured. If it was deleted in the meantime, nothing is written.
        var current = (await BrowserApp.Store.BookmarksAsync()).FirstOrDefault(b => b.Id == bookmark.Id);
        if (current is null) return;
        await BrowserApp.Store.UpdateBookmarkAsync(current with { Title = values[0], Url = values[1], Folder = values[2] });
        await RefreshAllBookmarksAsync();
    }
    private async Task MoveBookmarkByAsync(Models.Bookmark bookmark, int direction)
    {
        // Only entries with a non-empty Url take part in ordering. For example, from = 2 with
        // direction -1 gives to = 1, and the bookmark is placed before ordered[1]; a positive
        // direction places it after.
        var ordered = (await BrowserApp.Store.BookmarksAsync()).Where(b => b.Url.Length > 0).ToList();
        var from = ordered.FindIndex(b => b.Id == bookmark.Id); var to = from + direction;
        if (from < 0 || to < 0 || to >= ordered.Count) return;
        await BrowserApp.Store.MoveBookmarkAsync(bookmark.Id, ordered[to].Id, direction > 0); await RefreshAllBookmarksAsync();
    }
    private void BookmarkDragMoved(object? sender, PointerEventArgs e)
    {
        // Only runs while a press has been recorded on a bookmark and the left button is still
        // held.
        if (bookmarkDrag is null || sender is not StackPanel bar || !e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed) return;
        var position = e.GetPosition(bar);
        // A drag starts only after 6 pixels of horizontal movement, so a plain click is not taken
        // as a drag. For example, with a start X of 100, a move to 104 is ignored and a move to
        // 107 starts the drag.
        if (!bookmarkDragging && Math.Abs(position.X - bookmarkDragStart.X) < 6) return;
        // The bar captures the pointer so moves and the release still arrive when the pointer
        // leaves the button or the bar.
        if (!bookmarkDragging) { e.Pointer.Capture(bar); bookmarkDragging = true; }
        e.Handled = true;
        // The drop target is the button whose centre is horizontally nearest to the pointer.
        var target = bar.Children.OfType<Button>().MinBy(b => Math.Abs(position.X - b.Bounds.Center.X));
        // Brushes are changed only when the target changes, and the previous target is cleared
        // first so just one button is highlighted.
        if (!ReferenceEquals(bookmarkDropTarget, target))
        {
            if (bookmarkDropTarget is not null) bookmarkDropTarget.Background = Avalonia.Media.Brushes.Transparent;
            bookmarkDropTarget = target;
            if (target is not null) target.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(70, 60, 131, 235));
        }
        var scroller = this.FindControl<ScrollViewer>("BookmarkChrome")!;
        var x = e.GetPosition(scroller).X;
        // Within 24 pixels of either edge, the strip scrolls 16 pixels toward that edge, clamped
        // to the range 0 to extent minus viewport. For example, with extent 900, viewport 600 and
        // offset 290 near the right edge, 306 is clamped to 300.
        if (x < 24 || x > scroller.Bounds.Width - 24) scroller.Offset = new Avalonia.Vector(Math.Clamp(scroller.Offset.X + (x < 24 ? -16 : 16), 0, Math.Max(0, scroller.Extent.Width - scroller.Viewport.Width)), 0);
    }
    private void BookmarkDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release without a drag only drops the recorded press, so the button's normal click
        // goes ahead.
        if (!bookmarkDragging) { bookmarkDrag = null; return; }
        e.Handled = true; var source = bookmarkDrag; var target = bookmarkDropTarget;
        // Dropping on the right half of the target places the dragged bookmark after it, and on
        // the left half before it.
        var after = target is not null && e.GetPosition(target).X > target.Bounds.Width / 2;
        // Source and target are copied to locals before the reset clears the fields that the async
        // move below depends on.
        ResetBookmarkDrag(); e.Pointer.Capture(null);
        // The move happens only if the target button carries a Bookmark as its DataContext.
        if (source is not null && target?.DataContext is Models.Bookmark destination)
            Dialogs.Run(this, async () => { await BrowserApp.Store.MoveBookmarkAsync(source.Id, destination.Id, after); await RefreshAllBookmarksAsync(); });
    }
    private void ResetBookmarkDrag()
    {
        if (bookmarkDropTarget is not null) bookmarkDropTarget.Background = Avalonia.Media.Brushes.Transparent;
        bookmarkDropTarget = null; bookmarkDrag = null; bookmarkDragging = false;
    }
    private void InitializeDownloadChrome()
    {
        // The Closed handler below removes this subscription so the shared download list no longer
        // calls into a closed window.
        BrowserApp.Downloads.Changed += UpdateDownloadChrome;
        // The timer acts once: it stops itself and hides the shelf only if no download became
        // active while it was running.
        completionNotice.Tick += (_, _) => { completionNotice.Stop(); if (!Vm.DownloadsActive) Vm.DownloadShelfVisible = false; };
        Closed += (_, _) => { BrowserApp.Downloads.Changed -= UpdateDownloadChrome; completionNotice.Stop(); downloadFlyout?.Hide(); };
        UpdateDownloadChrome();
    }
    /// <summary>
    /// Private windows see only private downloads and normal windows only normal ones, newest
    /// first.
    /// </summary>
    private IEnumerable<Models.DownloadItem> VisibleDownloads => BrowserApp.Downloads.Items
        .Where(d => d.IsPrivate == Vm.IsPrivate).OrderByDescending(d => d.Started);
    private void UpdateDownloadChrome()
    {
        var all = VisibleDownloads.ToList();
        var active = all.Where(d => d.IsActive).ToList();
        // The earlier value is kept so the change from active to none can be caught below: the
        // latest download's progress is then shown and the completion timer is started.
        var wasActive = Vm.DownloadsActive;
        Vm.DownloadsActive = active.Count > 0;
        // A single active download with no known size makes the whole shelf indeterminate.
        Vm.DownloadsIndeterminate = active.Any(d => d.TotalBytes <= 0);
        // Progress is the total received bytes divided by the total size across active downloads,
        // as a percentage clamped to 0–100. For example, 50 of 100 and 30 of 300 give 80/400 =
        // 20%; a total of zero gives 0.
        Vm.DownloadProgress = active.Sum(d => (double)d.TotalBytes) is var total && total > 0 ? Math.Clamp(active.Sum(d => (double)d.ReceivedBytes) / total * 100, 0, 100) : 0;
        // A pending hide is cancelled while anything is active. One download shows its name and
        // details; several show a count with the percentage, or "In progress" when the total is
        // unknown.
        if (active.Count > 0) { completionNotice.Stop(); Vm.DownloadShelfVisible = true; Vm.DownloadStatus = active.Count == 1 ? $"{active[0].FileName} · {active[0].Details}" : $"{active.Count} downloads · {(!Vm.DownloadsIndeterminate ? $"{Vm.DownloadProgress:N0}%" : "In progress")}"; }
        else if (all.FirstOrDefault() is { } latest) { Vm.DownloadStatus = $"{latest.FileName} · {latest.Details}"; if (wasActive) { Vm.DownloadProgress = latest.Progress; completionNotice.Start(); } }
        // The popup list is rebuilt only when the IDs of the top five downloads change; changes
        // inside a card are handled by its own bindings.
        if (recentDownloads is not null)
        {
            var ids = string.Join(",", all.Take(5).Select(d => d.Id));
            if (ids != recentDownloadIds) { recentDownloadIds = ids; PopulateRecentDownloads(); }
        }
    }
    public void ShowDownloadsPopup()
    {
        // Reconcile is called on the download list before the popup reads it.
        BrowserApp.Downloads.Reconcile();
        var root = new StackPanel { Width = 350, Spacing = 14, Margin = new Avalonia.Thickness(8), Children = { new TextBlock { Text = "Downloads", FontSize = 19, FontWeight = Avalonia.Media.FontWeight.SemiBold } } };
        // Stored in a field so UpdateDownloadChrome can repopulate the list while the popup
        // exists.
        recentDownloads = new StackPanel { Spacing = 14 }; PopulateRecentDownloads();
        root.Children.Add(new ScrollViewer { Content = recentDownloads, MaxHeight = 400, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        root.Children.Add(Dialogs.Button("Open all downloads", () => { downloadFlyout?.Hide(); OpenManager("Downloads"); }));
        // Any earlier popup is hidden before a fresh one replaces it.
        downloadFlyout?.Hide();
        downloadFlyout = new Flyout { Content = root, Placement = PlacementMode.BottomEdgeAlignedRight };
        downloadFlyout.ShowAt(this.FindControl<Button>("DownloadsButton")!);
    }
    private void PopulateRecentDownloads()
    {
        if (recentDownloads is null) return;
        recentDownloads.Children.Clear();
        foreach (var item in VisibleDownloads.Take(5)) recentDownloads.Children.Add(DownloadCard(item));
        // When there are no downloads, a faint placeholder is shown in place of an empty list.
        if (recentDownloads.Children.Count == 0) recentDownloads.Children.Add(new TextBlock { Text = "Your downloads will appear here.", Opacity = .65 });
    }
    public async Task RefreshBookmarksAsync()
    {
        // Each call takes a new version number, and after the await a call that has been overtaken
        // gives up. For example, if calls 1 and 2 overlap and call 1 finishes last, 1 != 2, so
        // only call 2 rebuilds the bar.
        var version = ++bookmarkRefresh;
        var bookmarks = await BrowserApp.Store.BookmarksAsync();
        if (version != bookmarkRefresh) return;
        var bar = this.FindControl<StackPanel>("BookmarkBar")!;
        void Open(string url) => Dialogs.Run(this, () => Coordinator.NavigateAsync(url));
        MenuItem Edit(Models.Bookmark b) => Item("Edit", () => Dialogs.Run(this, () => EditBookmarkAsync(b)));
        MenuItem Delete(Models.Bookmark b) => Item("Delete", () => Dialogs.Run(this, async () => { await BrowserApp.Store.DeleteBookmarkAsync(b.Id); await RefreshAllBookmarksAsync(); }));
        // The bar is rebuilt from scratch, which drops the old buttons together with their
        // handlers and menus.
        bar.Children.Clear();
        // A folder is one button; a folder name without a folder entry is shown by its first bookmark, which the button carries for dragging.
        foreach (var (folder, b, links) in BookmarkTransfer.Layout(bookmarks))
        {
            var content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            if (folder.Length == 0) content.Children.Add(BrowserApp.Store.Favicons.CreateIcon(b.Url));
            content.Children.Add(new TextBlock { Text = folder.Length == 0 ? b.Title : folder + "  ▾", MaxWidth = 180, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            var button = new Button { Classes = { "chrome" }, DataContext = b, Content = content, Padding = new Avalonia.Thickness(8, 2), MinHeight = 26, FontSize = 12 };
            // Registered with handledEventsToo because the Button handles its own press. The press
            // records the drag candidate and its start point for BookmarkDragMoved.
            button.AddHandler(PointerPressedEvent, (_, e) => { if (e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed) { bookmarkDrag = b; bookmarkDragStart = e.GetPosition(bar); } }, RoutingStrategies.Bubble, true);
            if (folder.Length == 0)
            {
                ToolTip.SetTip(button, b.Url);
                // Clicks are ignored while a drag is in progress.
                button.Click += (_, _) => { if (!bookmarkDragging) Open(b.Url); };
                button.ContextMenu = new ContextMenu { ItemsSource = new object[] { Edit(b),
                    Item("Move left", () => Dialogs.Run(this, () => MoveBookmarkByAsync(b, -1))), Item("Move right", () => Dialogs.Run(this, () => MoveBookmarkByAsync(b, 1))), Delete(b) } };
            }
            else
            {
                // A folder with no links shows one disabled "Empty" item instead of an empty menu.
                button.Flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft, ItemsSource = links.Count == 0 ? new object[] { new MenuItem { Header = "Empty", IsEnabled = false } }
                    : links.Select(l => { var item = Item(l.Title, () => Open(l.Url)); item.Icon = BrowserApp.Store.Favicons.CreateIcon(l.Url); ToolTip.SetTip(item, l.Url); return item; }).ToArray() };
                // Edit and Delete are offered only when the carried entry has an empty Url. A
                // folder shown through its first link bookmark gets no context menu.
                if (b.Url.Length == 0) button.ContextMenu = new ContextMenu { ItemsSource = new object[] { Edit(b), Delete(b) } };
            }
            bar.Children.Add(button);
        }
    }
    private void DownloadShelfClick(object? sender, RoutedEventArgs e) => ShowDownloadsPopup();
    public Control DownloadCard(Models.DownloadItem item)
    {
        var name = new TextBlock { Text = item.FileName, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        var details = new TextBlock { FontSize = 12, Opacity = .7, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        // Details and progress are bound to the item, so they update without the card being
        // rebuilt.
        details.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(item.Details)) { Source = item });
        var progress = new ProgressBar { Height = 4, Minimum = 0, Maximum = 100 };
        progress.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty, new Avalonia.Data.Binding(nameof(item.Progress)) { Source = item });
        var pause = Dialogs.Button("Pause", () => BrowserApp.Downloads.Pause(item));
        var resume = Dialogs.Button("Resume", () => BrowserApp.Downloads.Resume(item));
        var cancel = Dialogs.Button("Cancel", () => BrowserApp.Downloads.Cancel(item));
        // Files are started on a worker thread through the shell, so they open with their
        // associated application without blocking the UI.
        var open = Dialogs.Button("Open", () => Dialogs.Run(this, () => Task.Run(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.FilePath) { UseShellExecute = true })?.Dispose())));
        var folder = Dialogs.Button("Show in folder", () => Dialogs.Run(this, () => Task.Run(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(item.FilePath)!) { UseShellExecute = true })?.Dispose())));
        var remove = Dialogs.Button("Remove from list", () => Dialogs.Run(this, () => BrowserApp.Downloads.RemoveAsync(item)));
        void Update()
        {
            // Visibility follows the State text: pause only for "In progress", resume for states
            // starting with "Paused" when CanResume is set, open and folder only for "Completed",
            // and remove only when the item is not active.
            pause.IsVisible = item.State == "In progress";
            resume.IsVisible = item.State.StartsWith("Paused") && item.CanResume;
            cancel.IsVisible = item.IsActive;
            progress.IsVisible = item.IsActive;
            open.IsVisible = folder.IsVisible = item.State == "Completed";
            remove.IsVisible = !item.IsActive;
        }
        // Property changes are routed through OnUiThread before Update touches controls.
        void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => OnUiThread(Update);
        var card = new StackPanel { Spacing = 6, Children = { name, details, progress, new WrapPanel { Children = { pause, resume, cancel, open, folder, remove } } } };
        // Removing the handler before adding it keeps reattachment from subscribing twice. The
        // Update call catches changes that happened while the card was detached.
        card.AttachedToVisualTree += (_, _) => { item.PropertyChanged -= Changed; item.PropertyChanged += Changed; Update(); };
        // Unsubscribing on detach keeps cards cleared from the popup from being held by the item.
        card.DetachedFromVisualTree += (_, _) => item.PropertyChanged -= Changed;
        // Sets the button visibility at once, before the card is attached anywhere.
        Update();
        return card;
    }
}
