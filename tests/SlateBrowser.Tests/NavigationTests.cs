using SlateBrowser.Models;
using SlateBrowser.Services;

namespace SlateBrowser.Tests;

public class NavigationTests
{
    [Theory]
    [InlineData("https://example.com/a?b=1", "https://example.com/a?b=1")]
    [InlineData("example.com", "https://example.com")]
    [InlineData("example.com:8443/path", "https://example.com:8443/path")]
    [InlineData("127.0.0.1:8000", "http://127.0.0.1:8000/")]
    [InlineData("localhost:3000/app", "http://localhost:3000/app")]
    [InlineData("about:blank", "about:blank")]
    [InlineData("file:///tmp/page.html", "file:///tmp/page.html")]
    [InlineData("slate:Settings", "slate:settings")]
    [InlineData("", "slate:newtab")]
    [InlineData("cats and dogs", "https://search.example/search?q=cats%20and%20dogs")]
    [InlineData("singleword", "https://search.example/search?q=singleword")]
    [InlineData("version1.2", "https://search.example/search?q=version1.2")]
    public void Resolve_tells_addresses_from_searches(string typed, string expected) =>
        Assert.Equal(expected, NavigationService.Resolve(typed, SearchEngine.SlateSearch));

    [Fact]
    public void Resolve_searches_with_the_chosen_engine() =>
        Assert.Equal("https://duckduckgo.com/?q=a%26b%20c", NavigationService.Resolve("a&b c", SearchEngine.DuckDuckGo));

    [Fact]
    public void CommandLineUrls_keeps_web_addresses_and_files()
    {
        var file = Path.GetTempFileName();
        var urls = NavigationService.CommandLineUrls(["--restore-update", "https://example.com/", file, "not a url", "ftp://x/"]);
        Assert.Equal(["https://example.com/", new Uri(file).AbsoluteUri], urls);
    }

    [Fact]
    public void Internal_pages_round_trip_with_their_site()
    {
        foreach (var name in new[] { "Settings", "Site settings", "Bookmarks", "History", "Downloads", "Performance", "About" })
            Assert.Equal(name, InternalPages.Name(InternalPages.Url(name)));
        var site = InternalPages.Url("Site settings") + "?site=" + Uri.EscapeDataString("a b.example");
        Assert.Equal("Site settings", InternalPages.Name(site));
        Assert.Equal("a b.example", InternalPages.Site(site));
        Assert.Null(InternalPages.Name("slate:newtab"));
        Assert.True(InternalPages.IsInternal("slate:newtab"));
        Assert.False(InternalPages.IsInternal("https://slate.example/"));
    }

    [Theory]
    [InlineData(Avalonia.Input.Key.T, true, false, true)]
    [InlineData(Avalonia.Input.Key.OemPlus, true, false, true)]
    [InlineData(Avalonia.Input.Key.F5, false, false, true)]
    [InlineData(Avalonia.Input.Key.Left, false, true, true)]
    [InlineData(Avalonia.Input.Key.Left, false, false, false)]
    [InlineData(Avalonia.Input.Key.A, true, false, false)]
    [InlineData(Avalonia.Input.Key.C, true, false, false)]
    [InlineData(Avalonia.Input.Key.T, false, false, false)]
    [InlineData(Avalonia.Input.Key.T, true, true, false)]
    public void Only_browser_shortcuts_leave_the_text_box(Avalonia.Input.Key key, bool ctrl, bool alt, bool shortcut) =>
        Assert.Equal(shortcut, KeyboardService.IsBrowserShortcut(KeyboardService.VirtualKey(key), ctrl, alt));
}
