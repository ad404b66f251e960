using SlateBrowser.Models;
using SlateBrowser.Services;

namespace SlateBrowser.Tests;

public class TabRulesTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    static TabModel Idle(double minutes) => new() { Url = "https://example.com/", LastActive = Now.AddMinutes(-minutes) };

    [Theory]
    [InlineData(16, 15, PerformanceMode.Balanced, true)]
    [InlineData(14, 15, PerformanceMode.Balanced, false)]
    [InlineData(8, 15, PerformanceMode.LowMemory, true)]
    [InlineData(16, 15, PerformanceMode.MaximumPerformance, false)]
    [InlineData(31, 15, PerformanceMode.MaximumPerformance, true)]
    [InlineData(600, 0, PerformanceMode.Balanced, false)]
    public void Sleep_waits_for_the_timeout_of_the_mode(double idle, int timeout, PerformanceMode mode, bool eligible) =>
        Assert.Equal(eligible, SleepPolicy.Eligible(Idle(idle), new BrowserSettings { SleepMinutes = timeout, PerformanceMode = mode }, Now, false));

    [Fact]
    public void Sleep_never_takes_a_protected_tab_and_manual_skips_the_timeout()
    {
        var settings = new BrowserSettings { SleepMinutes = 0 };
        Assert.True(SleepPolicy.Eligible(Idle(0), settings, Now, true));
        foreach (var busy in new Action<TabModel>[] { t => t.Selected = true, t => t.PlayingAudio = true, t => t.Downloading = true,
            t => t.ProtectedFromSleep = true, t => t.BusyOperation = true, t => t.Pinned = true })
        {
            var tab = Idle(600); busy(tab);
            Assert.False(SleepPolicy.Eligible(tab, settings, Now, true));
        }
        var pinned = Idle(600); pinned.Pinned = true;
        Assert.True(SleepPolicy.Eligible(pinned, new BrowserSettings { ProtectPinned = false }, Now, false));
    }

    [Fact]
    public void Recently_closed_reopens_newest_first_and_keeps_nothing_private()
    {
        var closed = new RecentlyClosedService();
        closed.Push(new TabModel { Url = "https://a.example/" });
        closed.Push(new TabModel { Url = "https://b.example/", Pinned = true });
        closed.Push(new TabModel { Url = "https://private.example/", IsPrivate = true });
        var restored = new RecentlyClosedService();
        restored.Restore(closed.Snapshot());
        Assert.Equal("https://b.example/", restored.Pop()!.Url);
        Assert.Equal("https://a.example/", restored.Pop()!.Url);
        Assert.Null(restored.Pop());
    }

    [Fact]
    public void Tab_strip_overflows_past_the_narrowest_tabs()
    {
        Assert.False(TabStripLayout.Calculate(1000, 4).Overflow);
        var crowded = TabStripLayout.Calculate(1000, 30);
        Assert.True(crowded.Overflow);
        Assert.Equal(64, crowded.TabWidth);
    }
}
