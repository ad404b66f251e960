using Avalonia;
using SlateBrowser.Engine;
using SlateBrowser.Models;
using SlateBrowser.Services;

namespace SlateBrowser.Tests;

public class WindowTests
{
    /// <summary>
    /// Two instances built on the same paths share storage, which lets a second start read what the
    /// first saved.
    /// </summary>
    static BrowserApplication Browser(AppPaths paths)
    {
        var store = new BrowserStore(paths);
        return new BrowserApplication(store, new BrowserEnvironment(paths), new DownloadService(store), new RecentlyClosedService(), paths);
    }

    [Fact]
    public Task Starting_again_restores_windows_tabs_selection_and_placement_but_nothing_private() => Headless.Run(async () =>
    {
        var paths = Headless.Paths();
        var first = Browser(paths);
        await first.StartAsync([]);
        first.Settings.Theme = "Dark";
        await first.SaveSettingsAsync();
        var window = first.Windows[0];
        Assert.True(window.Vm.NewTabVisible);
        window.AddTab("https://a.example/");
        var selected = window.AddTab("https://b.example/");
        window.AddTab("https://c.example/");
        window.Vm.SelectedTab = selected;
        window.Width = 900; window.Height = 640; window.Position = new PixelPoint(40, 30);
        // The private window's tab must not come back. Assert.Single below proves only the normal
        // window was restored.
        first.NewWindow(isPrivate: true).AddTab("https://private.example/");
        // State is persisted as windows close, so every window is closed before the second start.
        foreach (var open in first.Windows.ToArray()) await first.CloseWindowAsync(open);

        var second = Browser(paths);
        await second.StartAsync([]);
        var restored = Assert.Single(second.Windows);
        Assert.Equal("Dark", second.Settings.Theme);
        // The first entry is the new-tab page the window opened with, since NewTabVisible was
        // true.
        Assert.Equal(["slate:newtab", "https://a.example/", "https://b.example/", "https://c.example/"], restored.Vm.Tabs.Select(t => t.Url));
        Assert.Equal("https://b.example/", restored.Vm.SelectedTab?.Url);
        Assert.Equal((900d, 640d, new PixelPoint(40, 30)), (restored.Width, restored.Height, restored.Position));
        await second.CloseWindowAsync(restored);
    });

    [Fact]
    public Task Moving_a_tab_takes_it_to_a_new_window_and_loads_it_once() => Headless.Run(async () =>
    {
        using var site = new TestSite().Page("/", "<title>A</title>");
        var browser = Browser(Headless.Paths());
        await browser.StartAsync([]);
        var window = browser.Windows[0];
        var tab = window.AddTab(site.Url("/"));
        browser.MoveTabToNewWindow(window, tab);
        Assert.DoesNotContain(tab, window.Vm.Tabs);
        // The source window must still select some tab after losing this one.
        Assert.NotNull(window.Vm.SelectedTab);
        var moved = browser.Windows[1];
        // Only an attached window brings its tab to Visible.
        Headless.Attach(moved);
        Assert.Same(tab, Assert.Single(moved.Vm.Tabs));
        Assert.Same(tab, moved.Vm.SelectedTab);
        await Headless.Until(() => tab.Lifecycle == TabLifecycle.Visible);
        // The delay gives any second navigation time to happen. CanGoBack false then shows the
        // page loaded once.
        await Task.Delay(300);
        Assert.False(moved.Coordinator.Current!.Core!.CanGoBack);
        foreach (var open in browser.Windows.ToArray()) await browser.CloseWindowAsync(open);
    });

    [Fact]
    public Task Waking_brings_a_slept_background_tab_back_and_it_counts_as_active() => Headless.Run(async () =>
    {
        using var site = new TestSite().Page("/", "<title>A</title>");
        var browser = Browser(Headless.Paths());
        await browser.StartAsync([]);
        var window = browser.Windows[0];
        Headless.Attach(window);
        var tab = window.AddTab(site.Url("/"));
        await Headless.Until(() => tab.Lifecycle == TabLifecycle.Visible);
        // A second tab pushes the first into the background, which is required before it can be
        // slept.
        window.AddTab(site.Url("/"));
        await window.Coordinator.SleepAsync(tab);
        Assert.Equal(TabLifecycle.Sleeping, tab.Lifecycle);
        // Backdating makes the tab eligible for sleep. The final SleepAsync returning false shows
        // that waking refreshed its activity.
        tab.LastActive = DateTimeOffset.UtcNow.AddHours(-1);
        await window.Coordinator.WakeAsync();
        var live = window.Coordinator.Live.Single(t => t.Model == tab);
        Assert.Equal(TabLifecycle.Ready, tab.Lifecycle);
        Assert.False(live.Core!.IsSuspended);
        Assert.False(await live.SleepAsync(browser.Settings));
        foreach (var open in browser.Windows.ToArray()) await browser.CloseWindowAsync(open);
    });

    [Fact]
    public Task A_tab_that_cannot_open_shows_why() => Headless.Run(async () =>
    {
        var browser = Browser(Headless.Paths());
        await browser.StartAsync([]);
        var window = browser.Windows[0];
        Headless.Attach(window);
        // An unparseable address ends in Crashed, and its error text is copied to the window.
        var tab = window.AddTab("not a web address");
        await Headless.Until(() => tab.Lifecycle == TabLifecycle.Crashed);
        Assert.True(window.Vm.ErrorVisible);
        Assert.Equal(tab.Error, window.Vm.Error);
        Assert.NotEmpty(tab.Error);
        foreach (var open in browser.Windows.ToArray()) await browser.CloseWindowAsync(open);
    });

    [Fact]
    public void A_second_start_hands_its_addresses_to_the_first()
    {
        // Synchronous: the first instance's mutex belongs to the thread that took it, as in Program.Main.
        using var first = new SingleInstance();
        Assert.True(first.Acquire([]));
        var received = new TaskCompletionSource<string[]>();
        // The listener is started before the second instance connects. The task is discarded
        // because the test waits on the callback.
        _ = first.ListenAsync(args => received.TrySetResult(args));
        // The second instance runs on another thread because a mutex is re-entrant for its owner,
        // so a second acquire on the same thread would succeed.
        Assert.False(Task.Run(() => { using var second = new SingleInstance(); return second.Acquire(["https://example.com/"]); }).Result);
        // A bounded wait makes a lost hand-off fail the test instead of hanging it.
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(["https://example.com/"], received.Task.Result);
    }
}
