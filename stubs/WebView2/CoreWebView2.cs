// Stand-in for the Microsoft Edge WebView2 runtime off Windows (Microsoft.Web.WebView2.Core).
// It renders nothing and runs no script. Each navigation loads the document (HTTP(S) with the profile's
// cookies, file:, about:blank), passes the main request and the sub-resources the document names through
// the interception the runtime offers (DevTools Fetch domain, WebResourceRequested), and raises the
// navigation events in the runtime's order on the UI thread the controller was created on.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using S = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    static readonly TimeSpan PauseTimeout = TimeSpan.FromSeconds(5);
    readonly CoreWebView2Controller controller;
    internal readonly UiContext Ui;
    readonly CancellationTokenSource life = new();
    readonly object gate = new();
    readonly List<string> history = [];
    int historyIndex = -1;
    volatile Page page = Page.Empty("about:blank");
    long navigationIds, pausedIds, scriptIds;
    Task navigation = Task.CompletedTask;
    CancellationTokenSource? navigationCts;
    volatile bool securityEnabled, fetchEnabled;
    List<(Regex Url, string? Type)> fetchPatterns = [];
    readonly ConcurrentDictionary<string, TaskCompletionSource<(string Method, JsonElement Params)>> paused = new();
    readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = [];
    readonly List<(string Pattern, Regex Url, CoreWebView2WebResourceContext Context, CoreWebView2WebResourceRequestSourceKinds Kinds)> filters = [];
    volatile string? userAgentOverride, languageOverride;
    volatile Dictionary<string, string> extraHeaders = [];
    readonly string frameId = Guid.NewGuid().ToString("N").ToUpperInvariant();

    internal CoreWebView2(CoreWebView2Controller controller, CoreWebView2Environment environment, CoreWebView2Profile profile, UiContext ui)
    {
        this.controller = controller;
        Environment = environment;
        Profile = profile;
        Ui = ui;
        Settings = new(environment.DefaultUserAgent);
        Find = new(this);
    }

    public uint BrowserProcessId => (uint)System.Environment.ProcessId;
    public bool CanGoBack { get { lock (gate) return historyIndex > 0; } }
    public bool CanGoForward { get { lock (gate) return historyIndex < history.Count - 1; } }
    public bool ContainsFullScreenElement => false;
    public string DocumentTitle => page.Title;
    public string Source => page.Url;
    public CoreWebView2Settings Settings { get; }
    public CoreWebView2Profile Profile { get; }
    public CoreWebView2CookieManager CookieManager => Profile.CookieManager;
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Find Find { get; }
    public bool IsSuspended { get; private set; }
    public bool IsDocumentPlayingAudio => false;
    public bool IsMuted { get; set; }
    internal string VisibleText => page.Text;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<object>? HistoryChanged;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs>? DOMContentLoaded;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<object>? FaviconChanged;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning disable CS0067 // nothing renders, so nothing asks for these
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<CoreWebView2FrameCreatedEventArgs>? FrameCreated;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
    public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs>? BasicAuthenticationRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<object>? ContainsFullScreenElementChanged;
    public event EventHandler<object>? IsDocumentPlayingAudioChanged;
#pragma warning restore CS0067

    void Live()
    {
        if (life.IsCancellationRequested)
            throw new InvalidOperationException("CoreWebView2 members cannot be accessed after the WebView2 control is disposed.");
    }

    internal void Shutdown()
    {
        if (life.IsCancellationRequested) return;
        life.Cancel();
        foreach (var id in paused.Keys) if (paused.TryRemove(id, out var answer)) answer.TrySetCanceled();
    }

    // ----- history and navigation -----

    public void Navigate(string uri)
    {
        Live();
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) throw new ArgumentException("The URI is not valid.", nameof(uri));
        Begin(parsed.Scheme is "http" or "https" or "file" ? parsed.AbsoluteUri : uri, -1, false);
    }

    public void Reload() { Live(); lock (gate) Begin(historyIndex >= 0 ? history[historyIndex] : Source, historyIndex, false); }
    public void GoBack() { Live(); lock (gate) if (historyIndex > 0) Begin(history[historyIndex - 1], historyIndex - 1, true); }
    public void GoForward() { Live(); lock (gate) if (historyIndex < history.Count - 1) Begin(history[historyIndex + 1], historyIndex + 1, true); }
    public void Stop() { Live(); lock (gate) navigationCts?.Cancel(); }

    /// <summary>Starts a navigation after the previous one (cancelled here) has wound down. entry -1 pushes a history entry.</summary>
    void Begin(string url, int entry, bool fromHistory)
    {
        IsSuspended = false;
        lock (gate)
        {
            navigationCts?.Cancel();
            var cts = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            navigationCts = cts;
            Task previous = navigation;
            navigation = Task.Run(async () => { await previous.ContinueWith(_ => { }); await NavigateAsync(url, entry, fromHistory, cts.Token); });
        }
    }

    Task On(CancellationToken ct, Action raise) { ct.ThrowIfCancellationRequested(); return Ui.Run(raise); }

    async Task<bool> StartingAsync(string url, bool redirected, ulong id, CancellationToken ct)
    {
        var args = new CoreWebView2NavigationStartingEventArgs(url, redirected, id);
        await On(ct, () => NavigationStarting?.Invoke(this, args));
        return !args.Cancel;
    }

    Task CompletedAsync(bool success, ulong id, S status, int httpStatus) =>
        Ui.Run(() => NavigationCompleted?.Invoke(this, new(success, id, status, httpStatus)));

    async Task NavigateAsync(string url, int entry, bool fromHistory, CancellationToken ct)
    {
        ulong id = (ulong)Interlocked.Increment(ref navigationIds);
        try
        {
            if (!await StartingAsync(url, false, id, ct)) { await CompletedAsync(false, id, S.OperationCanceled, 0); return; }
            Page current = page;
            if (entry < 0 && url.Contains('#') && current.Body is not null && Net.WithoutFragment(url) == Net.WithoutFragment(current.Url))
            {   // same-document (fragment) navigation: nothing is loaded
                await CommitAsync(current with { Url = url }, entry, false, ct);
                await CompletedAsync(true, id, S.Unknown, 0);
                return;
            }
            Fetched? response = null;
            CoreWebView2HttpRequestHeaders headers = new();
            for (int hop = 0; !url.StartsWith("about:", StringComparison.OrdinalIgnoreCase); hop++)
            {
                if (hop > 0 && !await StartingAsync(url, true, id, ct)) { await CompletedAsync(false, id, S.OperationCanceled, 0); return; }
                if (hop > 20) { await FailAsync(url, entry, id, S.RedirectFailed, ct); return; }
                if (!Net.IsHttp(url) && !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {   // another application's scheme: the runtime hands it out and aborts the navigation
                    await CompletedAsync(false, id, S.ConnectionAborted, 0);
                    return;
                }
                headers = RequestHeaders(url, null, true);
                var (blocked, replaced) = await InterceptAsync(url, "Document", CoreWebView2WebResourceContext.Document, headers, ct);
                if (blocked is { } reason) { await FailAsync(url, entry, id, reason, ct); return; }
                try
                {
                    response = replaced
                        ?? (fromHistory && Profile.Cache.TryGetValue(Net.WithoutFragment(url), out var cached)
                            ? Fetched.From(cached.Status, cached.Reason, cached.Headers, new MemoryStream(cached.Body))
                            : await Net.FetchAsync(Profile, url, headers, 0, ct));
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    await FailAsync(url, entry, id, Net.ErrorOf(e, Profile, url), ct);
                    return;
                }
                if (replaced is null && response.Status is 301 or 302 or 303 or 307 or 308 && response.Header("Location") is { } location)
                {
                    response.Dispose();
                    url = new Uri(new Uri(url), location).AbsoluteUri;
                    continue;
                }
                break;
            }
            var request = new CoreWebView2WebResourceRequest(url, "GET", headers);
            if (response is null)
            {
                await CommitAsync(Page.Empty(url), entry, true, ct);
                await SecurityAsync(url, true, ct);
                await On(ct, () => DOMContentLoaded?.Invoke(this, new(id)));
                await CompletedAsync(true, id, S.Unknown, 0);
                return;
            }
            bool isFile = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
            string? disposition = response.Header("Content-Disposition");
            string media = Net.MediaType(response.Header("Content-Type"));
            if (response.Status is >= 200 and < 300 && (disposition?.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase) == true
                || media is not ("" or "text/html" or "application/xhtml+xml" or "text/plain")))
            {
                await DownloadAsync(url, response, request, id, isFile ? 0 : response.Status, ct);
                return;
            }
            byte[] body;
            try { body = await Net.ReadAllAsync(response.Body, ct); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                await FailAsync(url, entry, id, Net.ErrorOf(e, Profile, url), ct);
                return;
            }
            finally { response.Dispose(); }
            if (response.Cacheable && response.Status == 200 && Net.IsHttp(url) && response.Header("Cache-Control")?.Contains("no-store") != true)
            {
                Profile.Cache[Net.WithoutFragment(url)] = new(response.Status, response.Reason, [.. response.Headers], body, DateTime.UtcNow);
                foreach (var old in Profile.Cache.OrderBy(c => c.Value.Time).Take(Profile.Cache.Count - 200)) Profile.Cache.TryRemove(old.Key, out _);
            }
            var view = new CoreWebView2WebResourceResponseView(response.Status, response.Reason, response.Headers, body);
            await On(ct, () => WebResourceResponseReceived?.Invoke(this, new(request, view)));
            Page loaded = Net.Parse(url, isFile ? 0 : response.Status, body, response.Header("Content-Type"));
            await CommitAsync(loaded, entry, true, ct);
            await SecurityAsync(url, true, ct);
            var subresources = loaded.Resources.Select(r => InterceptAsync(r.Url, r.Type, r.Context, RequestHeaders(r.Url, url, false), ct));
            foreach (var (_, fulfilled) in await Task.WhenAll(subresources)) fulfilled?.Dispose();
            await On(ct, () => DOMContentLoaded?.Invoke(this, new(id)));
            ct.ThrowIfCancellationRequested();
            await CompletedAsync(true, id, S.Unknown, loaded.Status);
            await On(ct, () => FaviconChanged?.Invoke(this, null!));
        }
        catch (Exception) when (life.IsCancellationRequested) { } // closed: nothing more is raised
        catch (Exception e) when (e is OperationCanceledException || ct.IsCancellationRequested)
        {
            await CompletedAsync(false, id, S.OperationCanceled, 0); // Stop() or a newer navigation
        }
        catch (Exception)
        {
            await CompletedAsync(false, id, S.Unknown, 0);
        }
    }

    /// <summary>A failed load shows the runtime's error page: it is committed, then completes unsuccessfully.</summary>
    async Task FailAsync(string url, int entry, ulong id, S status, CancellationToken ct)
    {
        await CommitAsync(Page.Empty(url), entry, true, ct);
        await SecurityAsync(url, false, ct);
        await CompletedAsync(false, id, status, 0);
    }

    async Task CommitAsync(Page loaded, int entry, bool newDocument, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            if (entry < 0 || history.Count == 0)
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
                history.Add(loaded.Url);
                historyIndex = history.Count - 1;
            }
            else history[historyIndex = Math.Min(entry, history.Count - 1)] = loaded.Url;
            page = loaded;
        }
        await Ui.Run(() =>
        {
            SourceChanged?.Invoke(this, new(newDocument));
            HistoryChanged?.Invoke(this, null!);
            if (newDocument) DocumentTitleChanged?.Invoke(this, null!);
            if (newDocument) Find.Set(0, -1);
        });
    }

    async Task DownloadAsync(string url, Fetched response, CoreWebView2WebResourceRequest request, ulong id, int httpStatus, CancellationToken ct)
    {
        var operation = new CoreWebView2DownloadOperation(url, response, Ui,
            (offset, token) => Net.FetchAsync(Profile, url, RequestHeaders(url, null, true), offset, token), life.Token);
        var args = new CoreWebView2DownloadStartingEventArgs(operation, Net.DownloadPath(Profile.DefaultDownloadFolderPath, response, url));
        try
        {
            var view = new CoreWebView2WebResourceResponseView(response.Status, response.Reason, response.Headers, null);
            await On(ct, () => WebResourceResponseReceived?.Invoke(this, new(request, view)));
            await On(ct, () => DownloadStarting?.Invoke(this, args));
        }
        catch { operation.Refuse(); throw; }
        // The download outlives the navigation: it waits for the handlers' deferrals, then writes.
        _ = Task.Run(async () =>
        {
            try { await args.Deferrals.WhenDone().WaitAsync(life.Token); }
            catch (OperationCanceledException) { operation.Refuse(); return; }
            if (args.Cancel || string.IsNullOrWhiteSpace(args.ResultFilePath)) operation.Refuse();
            else operation.Begin(Path.GetFullPath(args.ResultFilePath));
        });
        await CompletedAsync(false, id, S.OperationCanceled, httpStatus);
    }

    CoreWebView2HttpRequestHeaders RequestHeaders(string url, string? referrer, bool document)
    {
        var headers = new CoreWebView2HttpRequestHeaders();
        headers.SetHeader("User-Agent", userAgentOverride ?? Settings.UserAgent);
        headers.SetHeader("Accept", document ? "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8" : "*/*");
        headers.SetHeader("Accept-Language", languageOverride ?? Environment.Options.Language ?? "en-US");
        if (referrer is not null && Net.IsHttp(referrer) && Net.IsHttp(url)) headers.SetHeader("Referer", Net.WithoutFragment(referrer));
        foreach (var h in extraHeaders) headers.SetHeader(h.Key, h.Value);
        return headers;
    }

    // ----- interception: DevTools Fetch first, then WebResourceRequested -----

    async Task<(S? Blocked, Fetched? Response)> InterceptAsync(string url, string type, CoreWebView2WebResourceContext context,
        CoreWebView2HttpRequestHeaders headers, CancellationToken ct)
    {
        if (fetchEnabled && FetchMatches(url, type) && Receiver("Fetch.requestPaused") is { Listened: true } receiver)
        {
            string requestId = "interception-job-" + Interlocked.Increment(ref pausedIds) + ".0";
            var answer = new TaskCompletionSource<(string Method, JsonElement Params)>(TaskCreationOptions.RunContinuationsAsynchronously);
            paused[requestId] = answer;
            try
            {
                var sent = new Dictionary<string, string>();
                foreach (var h in headers) sent[h.Key] = h.Value;
                string json = JsonSerializer.Serialize(new { requestId, request = new { url, method = "GET", headers = sent }, frameId, resourceType = type });
                await On(ct, () => receiver.Raise(json));
                var (method, p) = await answer.Task.WaitAsync(PauseTimeout, ct);
                if (method == "Fetch.failRequest") return (FailureOf(Text(p, "errorReason")), null);
                if (method == "Fetch.fulfillRequest") return (null, Fulfilled(p));
            }
            catch (TimeoutException) { } // unanswered: continued
            finally { paused.TryRemove(requestId, out _); }
        }
        bool matched;
        lock (filters)
            matched = filters.Exists(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context)
                && (f.Kinds & CoreWebView2WebResourceRequestSourceKinds.Document) != 0 && f.Url.IsMatch(url));
        if (!matched) return (null, null);
        var args = new CoreWebView2WebResourceRequestedEventArgs(new(url, "GET", headers), context,
            CoreWebView2WebResourceRequestSourceKinds.Document);
        await On(ct, () => WebResourceRequested?.Invoke(this, args));
        await args.Deferrals.WhenDone().WaitAsync(ct);
        return args.Response is { } r ? (null, Fetched.From(r.StatusCode, r.ReasonPhrase, r.Headers, r.Content ?? Stream.Null)) : (null, null);
    }

    bool FetchMatches(string url, string type)
    {
        lock (gate)
            return fetchPatterns.Count == 0 || fetchPatterns.Exists(p =>
                (p.Type is null || p.Type.Equals(type, StringComparison.OrdinalIgnoreCase)) && p.Url.IsMatch(url));
    }

    static S FailureOf(string? reason) => reason switch
    {
        "Aborted" => S.OperationCanceled,
        "TimedOut" => S.Timeout,
        "ConnectionRefused" or "ConnectionFailed" => S.CannotConnect,
        "ConnectionReset" => S.ConnectionReset,
        "NameNotResolved" => S.HostNameNotResolved,
        "InternetDisconnected" => S.Disconnected,
        "AddressUnreachable" => S.ServerUnreachable,
        _ => S.ConnectionAborted // Failed, ConnectionClosed, ConnectionAborted, AccessDenied, BlockedByClient, BlockedByResponse
    };

    static Fetched Fulfilled(JsonElement p)
    {
        var headers = new List<KeyValuePair<string, string>>();
        if (p.TryGetProperty("responseHeaders", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var h in list.EnumerateArray()) headers.Add(new(Text(h, "name") ?? "", Text(h, "value") ?? ""));
        byte[] body = Text(p, "body") is { } b ? Convert.FromBase64String(b) : [];
        int code = p.TryGetProperty("responseCode", out var c) && c.TryGetInt32(out int n) ? n : 200;
        return Fetched.From(code, Text(p, "responsePhrase") ?? "", headers, new MemoryStream(body));
    }

    static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static Regex Wildcard(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext,
        CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
    {
        lock (filters) filters.Add((uri, Wildcard(uri), ResourceContext, requestSourceKinds));
    }

    public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext,
        CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
    {
        lock (filters)
        {
            int i = filters.FindIndex(f => f.Pattern == uri && f.Context == ResourceContext && f.Kinds == requestSourceKinds);
            if (i >= 0) filters.RemoveAt(i);
        }
    }

    // ----- DevTools protocol -----

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
    {
        lock (receivers)
            return receivers.TryGetValue(eventName, out var r) ? r : receivers[eventName] = new();
    }

    CoreWebView2DevToolsProtocolEventReceiver? Receiver(string eventName)
    {
        lock (receivers) return receivers.GetValueOrDefault(eventName);
    }

    /// <summary>Security.*, Fetch.* and user-agent/header overrides take effect; any other method is accepted and returns "{}".</summary>
    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        Live();
        JsonElement p;
        try { p = JsonDocument.Parse(string.IsNullOrWhiteSpace(parametersAsJson) ? "{}" : parametersAsJson).RootElement.Clone(); }
        catch (JsonException e) { throw new ArgumentException("The parameters are not valid JSON.", nameof(parametersAsJson), e); }
        switch (methodName)
        {
            case "Security.enable": securityEnabled = true; break;
            case "Security.disable": securityEnabled = false; break;
            case "Fetch.enable":
                var patterns = new List<(Regex, string?)>();
                if (p.TryGetProperty("patterns", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var pattern in list.EnumerateArray())
                        if (Text(pattern, "requestStage") is null or "Request")
                            patterns.Add((Wildcard(Text(pattern, "urlPattern") ?? "*"), Text(pattern, "resourceType")));
                lock (gate)
                {
                    // Patterns given but all for the response stage: nothing pauses at the request stage.
                    fetchPatterns = patterns.Count == 0 && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0
                        ? [(new Regex("(?!)"), null)] : patterns;
                    fetchEnabled = true;
                }
                break;
            case "Fetch.disable":
                fetchEnabled = false;
                foreach (var id in paused.Keys) Answer(id, "Fetch.continueRequest", p);
                break;
            case "Fetch.continueRequest" or "Fetch.failRequest" or "Fetch.fulfillRequest" or "Fetch.continueWithAuth":
                if (Text(p, "requestId") is { } requestId) Answer(requestId, methodName, p);
                break;
            case "Emulation.setUserAgentOverride" or "Network.setUserAgentOverride":
                userAgentOverride = Text(p, "userAgent") is { Length: > 0 } agent ? agent : null;
                languageOverride = Text(p, "acceptLanguage") is { Length: > 0 } language ? language : null;
                break;
            case "Network.setExtraHTTPHeaders":
                var extra = new Dictionary<string, string>();
                if (p.TryGetProperty("headers", out var given) && given.ValueKind == JsonValueKind.Object)
                    foreach (var h in given.EnumerateObject()) extra[h.Name] = h.Value.ToString();
                extraHeaders = extra;
                break;
        }
        return Task.FromResult("{}");
    }

    void Answer(string requestId, string method, JsonElement p)
    {
        if (paused.TryRemove(requestId, out var answer)) answer.TrySetResult((method, p));
    }

    /// <summary>Raises Security.visibleSecurityStateChanged (after Security.enable), computed from the scheme and the TLS connection.</summary>
    async Task SecurityAsync(string url, bool loaded, CancellationToken ct)
    {
        if (!securityEnabled || Receiver("Security.visibleSecurityStateChanged") is not { } receiver) return;
        var uri = new Uri(url);
        var state = new Dictionary<string, object>
        {
            ["securityState"] = !loaded ? "neutral" : uri.Scheme == "https" ? "secure" : uri.Scheme == "http" ? "insecure" : "neutral",
            ["securityStateIssueIds"] = Array.Empty<string>(),
        };
        if (loaded && uri.Scheme == "https" && Profile.Tls.TryGetValue(uri.Host, out var tls))
            state["certificateSecurityState"] = new
            {
                protocol = tls.Protocol, issuer = tls.Issuer, subjectName = tls.Subject,
                validFrom = tls.ValidFrom, validTo = tls.ValidTo, certificate = Array.Empty<string>()
            };
        string json = JsonSerializer.Serialize(new { visibleSecurityState = state });
        await On(ct, () => receiver.Raise(json));
    }

    // ----- everything else -----

    /// <summary>The document's icon link, else /favicon.ico for http(s), fetched and given as PNG; null if there is none.</summary>
    public async Task<Stream?> GetFaviconAsync(CoreWebView2FaviconImageFormat format)
    {
        Live();
        Page current = page;
        string? icon = current.Icon ?? (current.Body is not null && Net.IsHttp(current.Url) ? new Uri(new Uri(current.Url), "/favicon.ico").AbsoluteUri : null);
        if (icon is null) return null;
        try
        {
            using var f = await Net.FetchAsync(Profile, icon, RequestHeaders(icon, current.Url, false), 0, life.Token).ConfigureAwait(false);
            if (f.Status != 200) return null;
            byte[] bytes = await Net.ReadAllAsync(f.Body, life.Token).ConfigureAwait(false);
            return bytes.Length == 0 ? null : new MemoryStream(Net.ToPng(bytes));
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>There is no script engine: every script yields no value.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) { Live(); return Task.FromResult("null"); }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        Live();
        return Task.FromResult(Interlocked.Increment(ref scriptIds).ToString());
    }

    public Task<bool> TrySuspendAsync()
    {
        Live();
        if (controller.IsVisible)
            throw new COMException("The WebView must be hidden before it is suspended.", unchecked((int)0x8007139F));
        IsSuspended = true;
        return Task.FromResult(true);
    }

    public void Resume() => IsSuspended = false;

    // No user interface exists here.
    public void OpenDevToolsWindow() { }
    public void ShowPrintUI() { }
    public Task<CoreWebView2SaveAsUIResult> ShowSaveAsUIAsync() => Task.FromResult(CoreWebView2SaveAsUIResult.Cancelled);
}

/// <summary>Find in page over the document's visible text (markup, scripts and styles removed, entities decoded).</summary>
public class CoreWebView2Find
{
    readonly CoreWebView2 core;
    internal CoreWebView2Find(CoreWebView2 core) => this.core = core;

    public int ActiveMatchIndex { get; private set; } = -1;
    public int MatchCount { get; private set; }
    public event EventHandler<object>? ActiveMatchIndexChanged;
    public event EventHandler<object>? MatchCountChanged;

    public async Task StartAsync(CoreWebView2FindOptions options)
    {
        string text = core.VisibleText;
        int count = await Task.Run(() => Net.Count(text, options));
        await core.Ui.Run(() => Set(count, count > 0 ? 0 : -1));
    }

    public void FindNext() { if (MatchCount > 0) Set(MatchCount, (ActiveMatchIndex + 1) % MatchCount); }
    public void FindPrevious() { if (MatchCount > 0) Set(MatchCount, (ActiveMatchIndex - 1 + MatchCount) % MatchCount); }
    public void Stop() => Set(0, -1);

    internal void Set(int count, int index)
    {
        bool countChanged = count != MatchCount, indexChanged = index != ActiveMatchIndex;
        MatchCount = count;
        ActiveMatchIndex = index;
        if (countChanged) MatchCountChanged?.Invoke(this, null!);
        if (indexChanged) ActiveMatchIndexChanged?.Invoke(this, null!);
    }
}
