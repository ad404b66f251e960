using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Web.WebView2.Core;
using SlateBrowser.Engine;
using SlateBrowser.Models;
using SlateBrowser.Services;
using Xunit;

namespace SlateBrowser.Tests;

/// <summary>
/// Covers AdFilterRules, which reads Adblock Plus filter text, and AdBlockService, which compiles
/// an EasyList and an EasyPrivacy list and answers from both.
/// </summary>
public class AdFilterRulesTests
{
    const string Page = "https://news.example/article";

    /// <summary>
    /// Every case asks about a script request from a page on another site, and a false last
    /// argument queries blocking rules, not exceptions.
    /// </summary>
    [Theory]
    // ||host^: the host or any subdomain, up to a separator or the end
    [InlineData("||doubleclick.net^", "https://ad.DoubleClick.net/x.js", true)]
    [InlineData("||doubleclick.net^", "https://doubleclick.net", true)]
    [InlineData("||ad.doubleclick.net^", "https://bad.doubleclick.net/", false)]
    [InlineData("||doubleclick.net^", "https://doubleclick.network/", false)]
    [InlineData("||doubleclick.net^", "https://example.com/?u=doubleclick.net", false)]
    // | anchors at the start and the end
    [InlineData("|https://ads.", "https://ads.example.com/", true)]
    [InlineData("|https://ads.", "https://x.com/?u=https://ads.example.com", false)]
    [InlineData("banner.gif|", "https://x.com/banner.gif", true)]
    [InlineData("banner.gif|", "https://x.com/banner.gif?x=1", false)]
    // * and ^ inside a pattern, plain substrings
    [InlineData("/ads/*/banner_", "https://x.com/ads/a/b/banner_1.png", true)]
    [InlineData("/ads/*/banner_", "https://x.com/ads/banner_1.png", false)]
    [InlineData("&ad_type=", "https://x.com/q?a=1&ad_type=2", true)]
    [InlineData("^ad^", "https://x.com/ad/1", true)]
    [InlineData("^ad^", "https://x.com/ad-1", false)]
    [InlineData("/banner\\d+\\.gif/", "https://x.com/banner42.gif", true)]
    // comments and headers are not rules, nor are rules with an unknown option
    [InlineData("[Adblock Plus 2.0]\n! ||doubleclick.net^", "https://doubleclick.net/", false)]
    [InlineData("||doubleclick.net^$match-case", "https://doubleclick.net/", false)]
    [InlineData("||doubleclick.net^$script,rewrite=abp-resource:blank-js", "https://doubleclick.net/", false)]
    public void PatternsFollowAdblockPlus(string rules, string url, bool blocked) =>
        Assert.Equal(blocked, new AdFilterRules(rules).Matches(url, Page, "script", false));

    /// <summary>
    /// With no type option, a rule blocks every type except document and popup; ~script excludes
    /// script but still leaves popup out, which only $popup reaches.
    /// </summary>
    [Theory]
    [InlineData("||ads.com^", "image", true)]
    [InlineData("||ads.com^", "subdocument", true)]
    [InlineData("||ads.com^", "document", false)]
    [InlineData("||ads.com^", "popup", false)]
    [InlineData("||ads.com^$script,image", "image", true)]
    [InlineData("||ads.com^$script,image", "media", false)]
    [InlineData("||ads.com^$~script", "script", false)]
    [InlineData("||ads.com^$~script", "xmlhttprequest", true)]
    [InlineData("||ads.com^$~script", "popup", false)]
    [InlineData("||ads.com^$popup", "popup", true)]
    [InlineData("||ads.com^$popup", "script", false)]
    public void TypeOptions(string rule, string type, bool blocked) =>
        Assert.Equal(blocked, new AdFilterRules(rule).Matches("https://ads.com/a", Page, type, false));

    [Theory]
    [InlineData("||cdn.com^$third-party", "https://cdn.com/x", "https://www.cdn.com/", false)]
    [InlineData("||cdn.com^$third-party", "https://cdn.com/x", "https://other.com/", true)]
    [InlineData("||cdn.com^$~third-party", "https://cdn.com/x", "https://www.cdn.com/", true)]
    [InlineData("||cdn.com^$~third-party", "https://cdn.com/x", "https://other.com/", false)]
    // registrable domain: three labels under a shared second level of a country code
    [InlineData("||co.uk^$third-party", "https://img.shop.co.uk/x", "https://www.shop.co.uk/", false)]
    [InlineData("||co.uk^$third-party", "https://img.shop.co.uk/x", "https://www.other.co.uk/", true)]
    [InlineData("||cdn.com^$third-party", "https://cdn.com/x", null, true)]
    // domain= covers the page's host and its subdomains; the most specific entry wins
    [InlineData("||cdn.com^$domain=a.com|~b.a.com", "https://cdn.com/x", "https://www.a.com/", true)]
    [InlineData("||cdn.com^$domain=a.com|~b.a.com", "https://cdn.com/x", "https://x.b.a.com/", false)]
    [InlineData("||cdn.com^$domain=a.com|~b.a.com", "https://cdn.com/x", "https://c.com/", false)]
    [InlineData("||cdn.com^$domain=~b.com", "https://cdn.com/x", "https://c.com/", true)]
    [InlineData("||cdn.com^$domain=~b.com", "https://cdn.com/x", "https://b.com/", false)]
    [InlineData("$script,domain=a.com", "https://any.net/x.js", "https://a.com/", true)]
    public void PartyAndDomainOptions(string rule, string url, string? page, bool blocked) =>
        Assert.Equal(blocked, new AdFilterRules(rule).Matches(url, page, "script", false));

    /// <summary>
    /// A true last argument asks the exception rules only, so an exception that matches returns
    /// true even though a blocking rule also matches.
    /// </summary>
    [Fact]
    public void ExceptionsAreSeparateAndTyped()
    {
        var rules = new AdFilterRules("||ads.com^\n@@||ads.com/ok^\n@@||site.com^$document\n@@||frame.com^$elemhide\n@@||news.com^$generichide");
        Assert.True(rules.Matches("https://ads.com/ok", Page, "image", true));
        Assert.False(rules.Matches("https://ads.com/x", Page, "image", true));
        Assert.False(rules.Matches("https://site.com/ok", Page, "image", false));
        // An exception without a type does not cover document requests.
        Assert.False(rules.Matches("https://ads.com/ok", "https://ads.com/ok", "document", true));
        Assert.True(rules.Matches("https://site.com/a", "https://site.com/a", "document", true));
        // $document answers only document requests; it does not make this check true for the
        // page's sub-resources.
        Assert.False(rules.Matches("https://site.com/a.js", "https://site.com/a", "script", true));
        Assert.True(rules.Matches("https://frame.com/", Page, "elemhide", true));
        // $elemhide and $generichide are kept apart: an elemhide exception does not answer a
        // generichide query.
        Assert.False(rules.Matches("https://frame.com/", Page, "generichide", true));
        Assert.True(rules.Matches("https://news.com/", Page, "generichide", true));
        // A null URL or one that does not parse never matches.
        Assert.False(rules.Matches(null, Page, "image", false));
        Assert.False(rules.Matches("not a url", Page, "image", false));
    }

    /// <summary>
    /// The #?#, #$# and ##+js lines never show up in the expected selectors; #@#.generic removes
    /// .generic on every site.
    /// </summary>
    const string Hiding = """
        ##.ad-banner
        ##.generic
        ~skip.com##.not-on-skip
        example.com##.site-ad
        a.com,b.com##.multi
        ~shop.example.com,example.com##.not-shop
        example.com#@#.ad-banner
        #@#.generic
        example.com#?#div:-abp-has(.ad)
        example.com#$#abort-on-property-read x
        ##+js(noeval)
        """;

    /// <summary>
    /// With genericHide set, only selectors tied to an included domain remain, so a rule with only
    /// ~ exclusions counts as generic. The results are sorted so the comparison does not depend on
    /// the order Selectors returns.
    /// </summary>
    [Theory]
    [InlineData("other.com", false, ".ad-banner,.not-on-skip")]
    [InlineData("skip.com", false, ".ad-banner")]
    [InlineData("www.example.com", false, ".not-on-skip,.not-shop,.site-ad")]
    [InlineData("shop.example.com", false, ".not-on-skip,.site-ad")]
    [InlineData("www.example.com", true, ".not-shop,.site-ad")]
    [InlineData("b.com", true, ".multi")]
    [InlineData("", false, ".ad-banner,.not-on-skip")]
    public void SelectorsBySite(string site, bool genericHide, string expected) =>
        Assert.Equal(expected, string.Join(",", new AdFilterRules(Hiding).Selectors(site, genericHide).Order(StringComparer.Ordinal)));

    static AdBlockService Service(string easyList, string easyPrivacy)
    {
        var service = new AdBlockService();
        service.CompileRules(easyList);
        service.CompilePrivacyRules(easyPrivacy);
        return service;
    }

    [Theory]
    [InlineData("https://ads.com/x", "https://news.com/", "script", true)]
    [InlineData("https://ads.com/ok", "https://news.com/", "script", false)]
    [InlineData("https://ads.com/x", "https://trusted.com/", "script", false)]
    [InlineData("https://img.com/x", "https://news.com/", "script", false)]
    [InlineData("https://img.com/x", "https://news.com/", "image", true)]
    // EasyPrivacy blocks despite EasyList's exceptions, unless it excepts the page itself
    [InlineData("https://tracker.com/t", "https://trusted.com/", "script", true)]
    [InlineData("https://tracker.com/ok", "https://news.com/", "script", false)]
    [InlineData("https://tracker.com/t", "https://private.com/", "script", false)]
    public void ShouldBlockCombinesBothLists(string request, string page, string type, bool blocked)
    {
        var service = Service("||ads.com^\n||img.com^$image\n@@||ads.com/ok^\n@@||trusted.com^$document\n@@||tracker.com^",
            "||tracker.com^\n@@||tracker.com/ok^\n@@||private.com^$document");
        Assert.Equal(blocked, service.ShouldBlock(request, page, new BrowserSettings(), false, type));
    }

    [Fact]
    public void ShouldBlockHonoursSwitches()
    {
        var service = Service("||ads.com^", "");
        // A true fourth argument, ad blocking turned off, or the page's host in AllowedAdSites
        // each stop blocking.
        Assert.False(service.ShouldBlock("https://ads.com/x", "https://news.com/", new BrowserSettings(), true, "script"));
        Assert.False(service.ShouldBlock("https://ads.com/x", "https://news.com/", new BrowserSettings { AdBlockingEnabled = false }, false, "script"));
        Assert.False(service.ShouldBlock("https://ads.com/x", "https://news.com/", new BrowserSettings { AllowedAdSites = { "news.com" } }, false, "script"));
    }

    [Fact]
    public void CosmeticSelectorsHonourHidingExceptions()
    {
        // $elemhide removes every selector on quiet.com; $generichide on news.com keeps only the
        // site's own selectors.
        var service = Service("##.ad-banner\nnews.com##.site-ad\n@@||quiet.com^$elemhide\n@@||news.com^$generichide", "");
        var settings = new BrowserSettings();
        Assert.Empty(service.CosmeticSelectors("https://quiet.com/", "https://quiet.com/", settings));
        Assert.Equal(new[] { ".site-ad" }, service.CosmeticSelectors("https://news.com/", "https://news.com/", settings));
        Assert.Equal(new[] { ".ad-banner" }, service.CosmeticSelectors("https://other.com/", "https://other.com/", settings));
    }

    [Fact]
    public void MatchesEasyListSizesQuickly()
    {
        // Even i gives a third-party host rule, odd i an image path rule, 70,000 in all; 68000 is
        // even, so ads68000.com has a rule.
        string text = string.Join("\n", Enumerable.Range(0, 70_000).Select(i => i % 2 == 0 ? $"||ads{i}.com^$third-party" : $"/banner{i}/*$image"));
        var watch = Stopwatch.StartNew();
        var rules = new AdFilterRules(text);
        for (int i = 0; i < 1_000; i++) rules.Matches($"https://cdn{i}.example.com/path/image{i}.png?size=large", Page, "image", false);
        Assert.True(rules.Matches("https://x.ads68000.com/a", Page, "script", false));
        // The five-second budget covers parsing the rules as well as the lookups.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
    }

    /// <summary>
    /// The first callback sees each request as URL and type and blocks when it returns true; the
    /// second runs once per blocked request.
    /// </summary>
    [Fact]
    public Task RequestBlockerAnswersPausedRequests() => Headless.Run(async () =>
    {
        using var server = new TestSite().Page("/", "<img src=/ad.png><script src=/app.js></script><iframe src=/frame.html></iframe>")
            .Page("/?blocked", "blocked");
        string root = server.Url("/");
        // Each run gets a fresh folder in the temp directory, so no earlier run's profile data is
        // reused.
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "slate-tests-" + Guid.NewGuid()));
        var core = (await environment.CreateCoreWebView2ControllerAsync(1, environment.CreateCoreWebView2ControllerOptions())).CoreWebView2;
        var asked = new List<string>();
        int blocked = 0;
        var blocker = new RequestBlocker(core, (url, type) =>
        {
            lock (asked) asked.Add(url[root.Length..] + " " + type);
            return url.EndsWith("ad.png") || url.EndsWith("?blocked");
        }, () => Interlocked.Increment(ref blocked));
        await blocker.InitializeAsync();
        async Task<bool> Load(string url)
        {
            var done = new TaskCompletionSource<bool>();
            // Each call adds one more handler; the handlers from earlier calls find their source
            // already set, and TrySetResult leaves it as it was.
            core.NavigationCompleted += (_, e) => done.TrySetResult(e.IsSuccess);
            core.Navigate(url);
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(4)); // an unanswered request would hold the page for 5 s
        }
        Assert.True(await Load(root));
        // The top-level page is reported as subdocument; its path is empty after the root prefix
        // is removed.
        Assert.Equal(new[] { " subdocument", "ad.png image", "app.js script", "frame.html subdocument" }, asked.Order(StringComparer.Ordinal));
        Assert.Equal(1, blocked);
        Assert.False(await Load(root + "?blocked"));
        blocker.Dispose();
        // After Dispose the callback no longer runs, so the page loads and the count stays at the
        // four first requests plus the blocked navigation.
        Assert.True(await Load(root + "?blocked"));
        Assert.Equal(5, asked.Count);
    });
}
