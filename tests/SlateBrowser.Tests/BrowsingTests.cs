using System.Drawing;
using SlateBrowser.Engine;
using SlateBrowser.Models;
using SlateBrowser.Services;

namespace SlateBrowser.Tests;

public class BrowsingTests
{
    const string Home = "<html><head><title>Home &amp; more</title></head><body>apple" +
        "<img src=\"https://doubleclick.net/ad.gif\"><img src=\"/logo.png\"></body></html>";

    static async Task<(BrowserTab Tab, BrowserStore Store, BrowserSettings Settings)> OpenAsync(TabModel model)
    {
        var paths = Headless.Paths();
        var store = new BrowserStore(paths);
        await store.InitializeAsync();
        var settings = new BrowserSettings { DownloadDirectory = Path.Combine(paths.Root, "Downloads") };
        var tab = new BrowserTab(model, new BrowserEnvironment(paths), store, () => settings);
        await tab.InitializeAsync(new IntPtr(1), new Rectangle(0, 0, 800, 600));
        return (tab, store, settings);
    }

    [Fact]
    public Task A_page_shows_its_title_source_connection_and_history_and_its_ads_are_blocked() => Headless.Run(async () =>
    {
        using var site = new TestSite().Page("/", Home);
        var model = new TabModel { Selected = true };
        var (tab, store, _) = await OpenAsync(model);
        tab.Navigate(site.Url("/"));
        await Headless.Until(() => model.Lifecycle == TabLifecycle.Visible);
        await Headless.Until(async () => (await store.HistoryAsync()).Count == 1);
        Assert.Equal("Home & more", model.Title);
        Assert.Equal(site.Url("/"), model.Url);
        Assert.Equal("Not secure", model.Connection);
        Assert.Equal(1, model.BlockedRequests);
        Assert.Equal("Home & more", (await store.HistoryAsync()).Single().Title);
        Assert.Contains("<title>Home &amp; more</title>", await tab.ReadSourceAsync());
        tab.Dispose();
    });

    [Fact]
    public Task A_private_tab_keeps_no_history_and_an_unknown_host_leaves_its_error() => Headless.Run(async () =>
    {
        var model = new TabModel { Selected = true, IsPrivate = true };
        var (tab, store, _) = await OpenAsync(model);
        tab.Navigate("http://nowhere.invalid/");
        await Headless.Until(() => model.Error.Length > 0);
        Assert.Contains("HostNameNotResolved", model.Error);
        using var site = new TestSite().Page("/", Home);
        tab.Navigate(site.Url("/"));
        await Headless.Until(() => model.Title == "Home & more" && model.Lifecycle == TabLifecycle.Visible);
        Assert.Empty(await store.HistoryAsync());
        tab.Dispose();
    });

    [Fact]
    public Task A_background_tab_sleeps_and_wakes_when_shown() => Headless.Run(async () =>
    {
        using var site = new TestSite().Page("/", Home);
        var model = new TabModel();
        var (tab, _, settings) = await OpenAsync(model);
        tab.Navigate(site.Url("/"));
        await Headless.Until(() => model.Lifecycle == TabLifecycle.Ready);
        Assert.True(await tab.SleepAsync(settings, manual: true));
        Assert.Equal(TabLifecycle.Sleeping, model.Lifecycle);
        tab.Show(true, new Rectangle(0, 0, 800, 600));
        Assert.Equal(TabLifecycle.Visible, model.Lifecycle);
        tab.Dispose();
    });

    [Fact]
    public Task A_download_lands_beside_an_earlier_copy_and_survives_a_restart() => Headless.Run(async () =>
    {
        var body = new byte[300_000];
        using var site = new TestSite().Page("/", Home)
            .Add("/report.bin", "Content-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"report.bin\"", body);
        var model = new TabModel { Selected = true };
        var (tab, store, settings) = await OpenAsync(model);
        var downloads = new DownloadService(store);
        // As TabCoordinator does for every tab.
        tab.Download += e =>
        {
            e.ResultFilePath = DownloadService.UniquePath(settings.DownloadDirectory, Path.GetFileName(e.ResultFilePath));
            e.Handled = true;
            downloads.Track(e.DownloadOperation, model, e.ResultFilePath);
            return Task.CompletedTask;
        };
        Directory.CreateDirectory(settings.DownloadDirectory);
        File.WriteAllText(Path.Combine(settings.DownloadDirectory, "report.bin"), "earlier");
        tab.Navigate(site.Url("/"));
        await Headless.Until(() => model.Lifecycle == TabLifecycle.Visible);
        tab.Navigate(site.Url("/report.bin"));
        await Headless.Until(() => downloads.Items.Count == 1 && downloads.Items[0].State == "Completed");
        var item = downloads.Items[0];
        Assert.Equal("report (1).bin", item.FileName);
        Assert.Equal(body.Length, new FileInfo(item.FilePath).Length);
        Assert.Equal(100, item.Progress);
        Assert.False(model.Downloading);
        Assert.Equal(site.Url("/"), model.Url);
        await store.SaveDownloadAsync(new DownloadItem { FilePath = item.FilePath + ".2", State = "In progress", Total = 10 });
        var restarted = new DownloadService(store);
        await restarted.LoadAsync();
        Assert.Equal(["Completed", "Interrupted by shutdown"], restarted.Items.OrderBy(i => i.FilePath).Select(i => i.State));
        tab.Dispose();
    });
}
