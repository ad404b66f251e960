/*
 * Decides whether a web request is blocked, and which element-hiding selectors a page gets, from
 * two hostname sets and two compiled filter-rule sets. InitializeAsync loads bundled assets, and
 * swaps in cached downloads that pass sanity checks. UpdateAsync downloads all four lists,
 * validates them, writes the cache files, and only then replaces the in-memory fields. Every field
 * is replaced whole, never mutated, so readers copy a field into a local once and see one
 * consistent version. AdBlockScript turns the chosen selectors into a page script that hides
 * matching elements and, on one video site, skips marked ads.
 */
using System.Collections.Frozen;
using System.Net;
using Avalonia.Platform;

namespace SlateBrowser.Services;

public sealed class AdBlockService
{
    /// <summary>
    /// When null the service runs on bundled lists only: the path properties below are read only
    /// behind a paths check, and UpdateAsync refuses to run.
    /// </summary>
    AppPaths? paths;
    public AdBlockService(AppPaths? paths = null) { this.paths = paths; Updated = "Bundled lists"; }
    public const string Repository = "https://github.com/StevenBlack/hosts";
    public const string DownloadUrl = "https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts";
    public const string EasyListUrl = "https://easylist.to/easylist/easylist.txt";
    /// <summary>
    /// Hosts-format list, matched case-insensitively; stays empty until InitializeAsync finishes,
    /// so nothing is blocked by host before then.
    /// </summary>
    FrozenSet<string> domains = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    FrozenSet<string> supplemental = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    public const string SupplementalUrl = "https://raw.githubusercontent.com/hagezi/dns-blocklists/main/wildcard/pro.mini-onlydomains.txt";
    /// <summary>
    /// Empty rule text until CompileRules replaces it, so early Matches calls see no rules.
    /// </summary>
    AdFilterRules rules = new("");
    AdFilterRules privacy = new("");
    string SupplementalFile => Path.Combine(paths!.Root, "Cache", "Blocking", "hagezi-pro-mini.txt");
    string PrivacyFile => Path.Combine(paths!.Root, "Cache", "Blocking", "easyprivacy.txt");
    public const string EasyPrivacyUrl = "https://easylist.to/easylist/easyprivacy.txt";
    string CacheFile => Path.Combine(paths!.Root, "Cache", "Blocking", "hosts.txt");
    string EasyListFile => Path.Combine(paths!.Root, "Cache", "Blocking", "easylist.txt");
    Task? loading;
    /// <summary>
    /// Union counts a domain present in both sets once; it enumerates both sets on every read.
    /// </summary>
    public int Count => domains.Union(supplemental).Count();
    public string Updated { get; private set; }
    /// <summary>
    /// Reads a text file embedded in the app's assets; a missing asset throws and faults the
    /// loading task.
    /// </summary>
    static string Bundled(string name)
    {
        using var reader = new StreamReader(AssetLoader.Open(new Uri("avares://SlateBrowser/Assets/Blocking/" + name)));
        return reader.ReadToEnd();
    }
    /// <summary>
    /// The ??= makes the first caller start loading and hands later callers the same task. Only IO
    /// and access errors on cache files are swallowed; any other exception faults the shared task.
    /// </summary>
    public Task InitializeAsync() => loading ??= Task.Run(() =>
    {
        string supplementalText = Bundled("hagezi-pro-mini.txt");
        if (paths is not null)
        {
            try
            {
                string text = File.ReadAllText(SupplementalFile);
                // The cached list wins only if it has at least 10,000 domains and was written
                // after the assembly file, so an app update with newer bundled lists beats an
                // older cache.
                if (ParseDomains(text).Count >= 10_000 && File.GetLastWriteTimeUtc(SupplementalFile) > File.GetLastWriteTimeUtc(typeof(AdBlockService).Assembly.Location)) supplementalText = text;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        supplemental = ParseDomains(supplementalText);
        domains = Parse(Bundled("hosts.txt"));
        if (paths is not null)
        {
            // The hosts cache is checked by entry count only, with no timestamp comparison.
            try { var parsed = Parse(File.ReadAllText(CacheFile)); if (parsed.Count >= 10_000) domains = parsed; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        string easyListText = Bundled("easylist.txt");
        if (paths is not null)
        {
            try
            {
                string text = File.ReadAllText(EasyListFile);
                // The EasyList cache must start with the Adblock Plus header and be newer than the
                // assembly, else the bundled copy is compiled.
                if (text.StartsWith("[Adblock Plus") && File.GetLastWriteTimeUtc(EasyListFile) > File.GetLastWriteTimeUtc(typeof(AdBlockService).Assembly.Location)) easyListText = text;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        CompileRules(easyListText);
        string easyPrivacyText = Bundled("easyprivacy.txt");
        if (paths is not null)
        {
            try
            {
                string text = File.ReadAllText(PrivacyFile);
                // The privacy cache also needs its title line, so an EasyList file in that slot is
                // rejected.
                if (text.StartsWith("[Adblock Plus") && text.Contains("! Title: EasyPrivacy", StringComparison.Ordinal) && File.GetLastWriteTimeUtc(PrivacyFile) > File.GetLastWriteTimeUtc(typeof(AdBlockService).Assembly.Location)) easyPrivacyText = text;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        CompilePrivacyRules(easyPrivacyText);
    });
    /// <summary>
    /// Expects one bare domain per line: "ads.example.com\r" is trimmed and kept, while "localhost"
    /// (no dot) and "# note" (not a DNS name) are dropped.
    /// </summary>
    public static FrozenSet<string> ParseDomains(string text) => FrozenSet.ToFrozenSet(text.Split('\n').Select(s => s.Trim()).Where(s => s.Contains('.') && Uri.CheckHostName(s) == UriHostNameType.Dns), StringComparer.OrdinalIgnoreCase);
    public static FrozenSet<string> Parse(string text)
    {
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StringReader(text);
        for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0] != "0.0.0.0") continue;
            string host = parts[1].TrimEnd('.').ToLowerInvariant();
            if (host.Contains('.') && Uri.CheckHostName(host) == UriHostNameType.Dns && host != "localhost.localdomain") hosts.Add(host);
        }
        return FrozenSet.ToFrozenSet(hosts, StringComparer.OrdinalIgnoreCase);
    }
    public void CompilePrivacyRules(string text) => privacy = new AdFilterRules(text);
    public void CompileRules(string text) => rules = new AdFilterRules(text);
    /// <summary>
    /// Matches the host or any parent domain: "a.b.example.com." checks "a.b.example.com",
    /// "b.example.com", "example.com", then "com", and returns true at the first listed suffix.
    /// </summary>
    public bool Contains(string host)
    {
        host = host.TrimEnd('.');
        while (true)
        {
            if (domains.Contains(host) || supplemental.Contains(host)) return true;
            int dot = host.IndexOf('.');
            if (dot < 0) return false;
            host = host[(dot + 1)..];
        }
    }
    /// <summary>
    /// Gives the punycode host, lowercased and without a trailing dot; null for relative or
    /// non-http(s) URLs, which callers treat as not blockable.
    /// </summary>
    public static string? Site(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri.IdnHost.TrimEnd('.').ToLowerInvariant() : null;
    /// <summary>
    /// True means "do not filter": no page, a non-http page, blocking switched off, or the page's
    /// site is in the allow list.
    /// </summary>
    public bool IsAllowedSite(string? url, Models.BrowserSettings settings) => url is not { } value || Site(value) is not { } site || !settings.AdBlockingEnabled || settings.AllowedAdSites.Contains(site);
    /// <summary>
    /// Precedence: privacy blocks first unless a privacy exception covers the page or request, then
    /// main-rule exceptions, then host sets and main blocking rules.
    /// </summary>
    public bool ShouldBlock(string request, string? page, Models.BrowserSettings settings, bool allowOnce = false, string resourceType = "other")
    {
        if (!allowOnce && !IsAllowedSite(page, settings) && Site(request) is { } site)
        {
            var protectionRules = privacy;
            // Here a hit from a call with true prevents blocking, so those calls act as
            // exceptions; only the final call with false blocks.
            if (!protectionRules.Matches(page, page, "document", true)
                && !protectionRules.Matches(request, page, resourceType, true)
                && protectionRules.Matches(request, page, resourceType, false)) return true;
            // A main-rule exception lets the request through even when its host is in a host set.
            var filterRules = rules;
            if (filterRules.Matches(page, page, "document", true) || filterRules.Matches(request, page, resourceType, true)) return false;
            return Contains(site) || filterRules.Matches(request, page, resourceType, false);
        }
        return false;
    }
    public string[] CosmeticSelectors(string frame, string? page, Models.BrowserSettings settings, bool allowOnce = false)
    {
        // Local copy so a concurrent UpdateAsync swap cannot mix old and new rules within one
        // call.
        var rules = this.rules;
        // No selectors when filtering is off for the page, or when an exception covers the whole
        // page or element hiding on the frame.
        if (allowOnce || IsAllowedSite(page, settings) || rules.Matches(page, page, "document", true) || rules.Matches(frame, page, "elemhide", true)) return [];
        // A frame URL without an http(s) host passes an empty site, and a generichide exception is
        // passed through as the flag.
        return rules.Selectors(Site(frame) ?? "", rules.Matches(frame, page, "generichide", true));
    }

    public async Task UpdateAsync()
    {
        // Bundled-only instances have no cache directory to write to.
        if (paths is null) throw new InvalidOperationException("This isolated filter uses bundled lists only.");
        // Serializes updates so two downloads cannot interleave their temp files or field swaps.
        await updateGate.WaitAsync();
        try
        {
            // 45-second timeout and 15 MiB per response; exceeding either throws and leaves
            // current lists in place.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(45), MaxResponseContentBufferSize = 15 * 1024 * 1024 };
            string extra = await client.GetStringAsync(SupplementalUrl);
            var extraParsed = ParseDomains(extra);
            // The first list is checked before the others are downloaded, so a bad response stops
            // early.
            if (extraParsed.Count < 10_000) throw new InvalidDataException("Invalid supplementary list; existing protection retained.");
            string hosts = await client.GetStringAsync(DownloadUrl);
            string easy = await client.GetStringAsync(EasyListUrl);
            string tracking = await client.GetStringAsync(EasyPrivacyUrl);
            if (!tracking.StartsWith("[Adblock Plus") || !tracking.Contains("! Title: EasyPrivacy", StringComparison.Ordinal) || tracking.Length < 10_000)
                throw new InvalidDataException("Invalid tracking list; existing protection retained.");
            var privacyCompiled = await Task.Run(() => new AdFilterRules(tracking));
            var parsed = Parse(hosts);
            if (parsed.Count < 10_000 || !easy.StartsWith("[Adblock Plus") || !easy.Contains("! Title: EasyList", StringComparison.Ordinal))
                throw new InvalidDataException("Downloaded block lists are invalid; existing lists were retained.");
            var compiled = await Task.Run(() => new AdFilterRules(easy));
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            // Each file is written to a .tmp sibling and moved over the target, so an interrupted
            // write never leaves a half-written cache file.
            await File.WriteAllTextAsync(CacheFile + ".tmp", hosts);
            await File.WriteAllTextAsync(EasyListFile + ".tmp", easy);
            File.Move(CacheFile + ".tmp", CacheFile, true);
            File.Move(EasyListFile + ".tmp", EasyListFile, true);
            await File.WriteAllTextAsync(PrivacyFile + ".tmp", tracking);
            File.Move(PrivacyFile + ".tmp", PrivacyFile, true);
            await File.WriteAllTextAsync(SupplementalFile + ".tmp", extra);
            File.Move(SupplementalFile + ".tmp", SupplementalFile, true);
            // The fields change only after every file is written; Updated uses local time in the
            // short general format.
            supplemental = extraParsed; privacy = privacyCompiled; domains = parsed; rules = compiled; Updated = DateTime.Now.ToString("g");
        }
        finally { updateGate.Release(); }
    }
    /// <summary>
    /// One permit: at most one UpdateAsync runs at a time; later callers wait.
    /// </summary>
    readonly SemaphoreSlim updateGate = new(1,1);
}
public static class AdBlockScript
{
    /// <summary>
    /// Selectors are embedded as JSON. The script first removes an earlier style element and
    /// cleanup hook, so injecting again replaces the old state, and enabled=false only removes it.
    /// Each selector is wrapped in :is() and excludes the site's player and its ancestors. On the
    /// matched video site it polls every 500 ms, clicking an enabled skip button or seeking a
    /// finite ad of at most 600 s to its end, retrying the same source no sooner than 1 s later and
    /// pausing while the page is hidden.
    /// </summary>
    public static string Create(IEnumerable<string> selectors, bool enabled = true) =>
        "(() => { const selectors = " + System.Text.Json.JsonSerializer.Serialize(selectors) + "; const enabled = " + (enabled ? "true" : "false") + """
;  const id = '__slate_ad_filter_style';
  document.getElementById(id)?.remove();
  globalThis.__slateVideoCleanup?.();
  if (!enabled) return;
  const youtube = /(^|\.)youtube(?:-nocookie)?\.com$/.test(location.hostname);
  const ph = /(^|\.)pornhub\.(com|org)$/.test(location.hostname);
  // Keep content players and their ancestors out of cosmetic hiding rules.
  // Ad children still match normally; do not force visibility on page-owned UI.
  const player = youtube ? '.html5-video-player, video.html5-main-video' : ph ? '#player.mainPlayerDiv, .playerFlvContainer, video.player-html5' : null;
  const protectedSelector = player ? ':not(' + player + '):not(:has(' + player + '))' : '';
  const style = document.createElement('style'); style.id = id;
  style.textContent = selectors.map(s => {
    // :is keeps selector lists together so the exclusion applies to every branch.
    return ':is(' + s + ')' + protectedSelector + '{display:none!important;}';
  }).join('\n');
  (document.head || document.documentElement).appendChild(style);
  if (!youtube) return;
  let timer;
  const attempted = new WeakMap();
  const tick = () => {
    for (const p of document.querySelectorAll('.html5-video-player.ad-showing, .html5-video-player.ad-interrupting')) {
      const skip = p.querySelector('.ytp-skip-ad-button, .ytp-ad-skip-button, .ytp-ad-skip-button-modern');
      if (skip && !skip.disabled) { skip.click(); continue; }
      const v = p.querySelector('video.html5-main-video');
      // Only seek a finite, explicitly marked ad. Never alter ordinary playback,
      // live streams, playback rate, volume, response JSON, or signed media URLs.
      if (!v || !Number.isFinite(v.duration) || v.duration <= 0 || v.duration > 600 || v.readyState < 1) continue;
      const key = v.currentSrc + ':' + v.duration;
      const last = attempted.get(v);
      if (last?.key === key && performance.now() - last.time < 1000) continue;
      if (!p.classList.contains('ad-showing') && !p.classList.contains('ad-interrupting')) continue;
      try { v.currentTime = v.duration; attempted.set(v, {key, time: performance.now()}); } catch {}
    }
  };
  timer = setInterval(tick, 500);
  const pause = () => clearInterval(timer);
  const resume = () => { clearInterval(timer); timer = setInterval(tick, 500); tick(); };
  const cleanup = () => { pause(); removeEventListener('pagehide', pause); removeEventListener('pageshow', resume); delete globalThis.__slateVideoCleanup; };
  globalThis.__slateVideoCleanup = cleanup;
  addEventListener('pagehide', pause);
  addEventListener('pageshow', resume);
  tick();
})();
""";
}
