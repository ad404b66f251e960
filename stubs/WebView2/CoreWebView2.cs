// Stand-in for the Microsoft Edge WebView2 runtime off Windows (Microsoft.Web.WebView2.Core).
// It renders nothing and runs no script. A navigation loads the document (HTTP(S) with the profile's cookies,
// file:, about:blank), passes the main request and the sub-resources the document names through the interception
// the runtime offers (DevTools Fetch domain, then WebResourceRequested), and raises the navigation events in the
// runtime's order on the UI thread the controller was created on. Loading runs off that thread.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using S = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    sealed class LoadFailure(string url, S status) : Exception { public readonly string Url = url; public readonly S Status = status; }

    readonly CoreWebView2Controller controller;
    internal readonly UiContext Ui;
    readonly CancellationTokenSource life = new();
    readonly object gate = new();
    readonly List<string> history = [];
    int index = -1;
    volatile Page page = Page.Empty("about:blank");
    long navigationIds, pauseIds, scriptIds;
    Task navigation = Task.CompletedTask;
    CancellationTokenSource? current;
    volatile bool securityEnabled, fetchEnabled;
    volatile List<(Regex Url, string? Type)> fetchPatterns = [];
    readonly ConcurrentDictionary<string, TaskCompletionSource<(string Method, JsonElement Params)>> paused = new();
    readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = [];
    readonly List<(string Uri, Regex Match, CoreWebView2WebResourceContext Context, CoreWebView2WebResourceRequestSourceKinds Kinds)> filters = [];
    readonly string frameId = Guid.NewGuid().ToString("N").ToUpperInvariant();

    internal CoreWebView2(CoreWebView2Controller controller, CoreWebView2Environment environment, CoreWebView2Profile profile, UiContext ui)
    {
        this.controller = controller; Environment = environment; Profile = profile; Ui = ui;
        Settings = new(CoreWebView2Environment.UserAgent);
        Find = new(this);
    }

    /// <summary>
    /// Returns the host application's own process id, unlike the runtime, which reports its
    /// separate browser process.
    /// </summary>
    public uint BrowserProcessId => (uint)System.Environment.ProcessId;
    public bool CanGoBack { get { lock (gate) return index > 0; } }
    public bool CanGoForward { get { lock (gate) return index < history.Count - 1; } }
    public string Source => page.Url;
    public string DocumentTitle => page.Title;
    public CoreWebView2Settings Settings { get; }
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Profile Profile { get; }
    public CoreWebView2CookieManager CookieManager => Profile.CookieManager;
    public CoreWebView2Find Find { get; }
    public bool IsSuspended { get; private set; }
    public bool IsMuted { get; set; }
    /// <summary>
    /// Always false in this stub, unlike the runtime, which reports whether the document is playing
    /// audio.
    /// </summary>
    public bool IsDocumentPlayingAudio => false;
    public bool ContainsFullScreenElement => false;
    internal string VisibleText => page.Text;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<object>? HistoryChanged, DocumentTitleChanged, FaviconChanged;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs>? DOMContentLoaded;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning disable CS0067 // never raised: nothing is drawn, no script runs, no process can fail
    public event EventHandler<object>? ContainsFullScreenElementChanged, IsDocumentPlayingAudioChanged;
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
#pragma warning restore CS0067

    void Live()
    {
        if (life.IsCancellationRequested) throw new InvalidOperationException("CoreWebView2 members cannot be accessed after the WebView2 control is disposed.");
    }

    internal void Shutdown()
    {
        life.Cancel();
        foreach (var answer in paused.Values) answer.TrySetCanceled();
    }

    // ----- navigation and history -----

    public void Navigate(string uri)
    {
        Live();
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) throw new ArgumentException("The URI is not valid.", nameof(uri));
        Begin(parsed.Scheme is "http" or "https" or "file" ? parsed.AbsoluteUri : uri, -1, false);
    }

    public void Reload() { Live(); lock (gate) Begin(index >= 0 ? history[index] : Source, index, false); }
    public void GoBack() { Live(); lock (gate) if (index > 0) Begin(history[index - 1], index - 1, true); }
    public void GoForward() { Live(); lock (gate) if (index < history.Count - 1) Begin(history[index + 1], index + 1, true); }
    public void Stop() { Live(); lock (gate) current?.Cancel(); }

    /// <summary>Cancels the running navigation and starts this one once it has wound down; entry -1 adds a history entry.</summary>
    void Begin(string url, int entry, bool fromHistory)
    {
        IsSuspended = false;
        lock (gate)
        {
            current?.Cancel();
            var cts = current = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            Task previous = navigation;
            navigation = Task.Run(async () => { await previous.ContinueWith(_ => { }); await NavigateAsync(url, entry, fromHistory, cts.Token); });
        }
    }

    Task On(CancellationToken ct, Action raise) { ct.ThrowIfCancellationRequested(); return Ui.Run(raise); }

    Task CompletedAsync(bool success, ulong id, S status, int httpStatus) =>
        Ui.Run(() => NavigationCompleted?.Invoke(this, new(success, id, status, httpStatus)));

    async Task StartingAsync(string url, bool redirected, ulong id, CancellationToken ct)
    {
        var args = new CoreWebView2NavigationStartingEventArgs(url, redirected, id);
        await On(ct, () => NavigationStarting?.Invoke(this, args));
        if (args.Cancel) throw new OperationCanceledException();
    }

    async Task NavigateAsync(string url, int entry, bool fromHistory, CancellationToken ct)
    {
        ulong id = (ulong)Interlocked.Increment(ref navigationIds);
        try
        {
            await StartingAsync(url, false, id, ct);
            Fetched? response = null;
            var headers = new CoreWebView2HttpRequestHeaders();
            for (int hop = 0; !url.StartsWith("about:", StringComparison.OrdinalIgnoreCase); hop++)
            {
                if (hop > 0) await StartingAsync(url, true, id, ct);
                if (hop > 20) throw new LoadFailure(url, S.RedirectFailed);
                if (!Net.IsHttp(url) && !Net.IsFile(url)) { await CompletedAsync(false, id, S.ConnectionAborted, 0); return; } // another app's scheme
                headers = RequestHeaders(url, null, true);
                var (blocked, replaced) = await InterceptAsync(url, "Document", CoreWebView2WebResourceContext.Document, headers, ct);
                if (blocked is { } reason) throw new LoadFailure(url, reason);
                try
                {
                    response = replaced ?? (fromHistory && Profile.Cache.TryGetValue(Net.WithoutFragment(url), out var c)
                        ? new Fetched(c.Status, c.Reason, c.Headers, new MemoryStream(c.Body))
                        : await Net.FetchAsync(Profile, url, headers, 0, ct));
                }
                catch (Exception e) when (!ct.IsCancellationRequested) { throw new LoadFailure(url, Net.ErrorOf(e, Profile, url)); }
                if (replaced is not null || response.Status is not (301 or 302 or 303 or 307 or 308) || response.Header("Location") is not { } location) break;
                response.Body.Dispose();
                url = Uri.TryCreate(new Uri(url), location, out var next) ? next.AbsoluteUri : throw new LoadFailure(url, S.RedirectFailed);
            }
            var request = new CoreWebView2WebResourceRequest(url, headers);
            Page loaded = Page.Empty(url);
            if (response is not null)
            {
                int status = Net.IsFile(url) ? 0 : response.Status;
                string type = Net.MediaType(response.Header("Content-Type"));
                if (response.Status is >= 200 and < 300 && (type is not ("" or "text/html" or "application/xhtml+xml" or "text/plain")
                    || response.Header("Content-Disposition")?.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase) == true))
                {
                    await DownloadAsync(url, response, request, id, status, ct);
                    return;
                }
                byte[] body;
                try { body = await Net.ReadAllAsync(response.Body, ct); }
                catch (Exception e) when (!ct.IsCancellationRequested) { throw new LoadFailure(url, Net.ErrorOf(e, Profile, url)); }
                if (response.FromNetwork && response.Status == 200 && response.Header("Cache-Control")?.Contains("no-store") != true)
                {
                    Profile.Cache[Net.WithoutFragment(url)] = new(response.Status, response.Reason, [.. response.Headers], body, DateTime.UtcNow);
                    foreach (var old in Profile.Cache.OrderBy(e => e.Value.Time).Take(Profile.Cache.Count - 200)) Profile.Cache.TryRemove(old.Key, out _);
                }
                var view = new CoreWebView2WebResourceResponseView(response.Status, response.Reason, response.Headers, body);
                await On(ct, () => WebResourceResponseReceived?.Invoke(this, new(request, view)));
                loaded = Net.Parse(url, status, body, response.Header("Content-Type"));
            }
            await CommitAsync(loaded, entry, ct);
            await SecurityAsync(url, true, ct);
            var subresources = loaded.Resources.Select(r => InterceptAsync(r.Url, r.Type, r.Context, RequestHeaders(r.Url, url, false), ct));
            foreach (var (_, replaced) in await Task.WhenAll(subresources)) replaced?.Body.Dispose(); // nothing is fetched for them
            await On(ct, () => DOMContentLoaded?.Invoke(this, new(id)));
            ct.ThrowIfCancellationRequested();
            await CompletedAsync(true, id, S.Unknown, loaded.Status);
            // Completed: a newer navigation no longer cancels this one, it only skips the icon.
            if (response is not null && !ct.IsCancellationRequested) await Ui.Run(() => FaviconChanged?.Invoke(this, null!));
        }
        catch (Exception) when (life.IsCancellationRequested) { } // closed: nothing more is raised
        catch (LoadFailure failure)
        {   // the runtime's error page is committed, then the navigation completes unsuccessfully
            await CommitAsync(Page.Empty(failure.Url), entry, default);
            await SecurityAsync(failure.Url, false, default);
            await CompletedAsync(false, id, failure.Status, 0);
        }
        catch (Exception e) when (e is OperationCanceledException || ct.IsCancellationRequested)
        {
            await CompletedAsync(false, id, S.OperationCanceled, 0); // cancelled by a handler, Stop() or a newer navigation
        }
        catch (Exception) { await CompletedAsync(false, id, S.Unknown, 0); }
    }

    async Task CommitAsync(Page loaded, int entry, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            if (entry >= 0 && history.Count > 0) history[index = Math.Min(entry, history.Count - 1)] = loaded.Url;
            else
            {
                history.RemoveRange(index + 1, history.Count - index - 1);
                history.Add(loaded.Url);
                index = history.Count - 1;
            }
            page = loaded;
        }
        await Ui.Run(() =>
        {
            SourceChanged?.Invoke(this, new(true));
            HistoryChanged?.Invoke(this, null!);
            DocumentTitleChanged?.Invoke(this, null!);
            Find.Set(0, -1);
        });
    }

    /// <summary>The response becomes a download; the navigation completes without changing the page, as in the runtime.</summary>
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
        _ = Task.Run(async () =>
        {   // the download outlives the navigation: it waits for the handlers' deferrals, then writes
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
        headers.Store.Add("User-Agent", Settings.UserAgent);
        headers.Store.Add("Accept", document ? "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8" : "*/*");
        headers.Store.Add("Accept-Language", Environment.Language ?? "en-US");
        if (referrer is not null && Net.IsHttp(referrer) && Net.IsHttp(url)) headers.Store.Add("Referer", Net.WithoutFragment(referrer));
        return headers;
    }

    // ----- interception: the DevTools Fetch domain first, then WebResourceRequested -----

    async Task<(S? Blocked, Fetched? Replaced)> InterceptAsync(string url, string type, CoreWebView2WebResourceContext context,
        CoreWebView2HttpRequestHeaders headers, CancellationToken ct)
    {
        if (fetchEnabled && fetchPatterns.Exists(p => (p.Type is null || p.Type.Equals(type, StringComparison.OrdinalIgnoreCase)) && p.Url.IsMatch(url))
            && Receiver("Fetch.requestPaused") is { Listened: true } receiver)
        {
            string requestId = "interception-job-" + Interlocked.Increment(ref pauseIds) + ".0";
            var answer = paused[requestId] = new(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var sent = headers.GroupBy(h => h.Key).ToDictionary(g => g.Key, g => g.Last().Value);
                string json = JsonSerializer.Serialize(new { requestId, request = new { url, method = "GET", headers = sent }, frameId, resourceType = type });
                await On(ct, () => receiver.Raise(json));
                var (method, p) = await answer.Task.WaitAsync(TimeSpan.FromSeconds(5), ct);
                if (method == "Fetch.failRequest") return (FailureOf(Text(p, "errorReason")), null);
            }
            catch (TimeoutException) { } // left unanswered: continued
            finally { paused.TryRemove(requestId, out _); }
        }
        lock (filters)
            if (!filters.Exists(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context)
                && f.Kinds.HasFlag(CoreWebView2WebResourceRequestSourceKinds.Document) && f.Match.IsMatch(url))) return (null, null);
        var args = new CoreWebView2WebResourceRequestedEventArgs(new(url, headers), context);
        await On(ct, () => WebResourceRequested?.Invoke(this, args));
        await args.Deferrals.WhenDone().WaitAsync(ct);
        return (null, args.Response is { } r ? new Fetched(r.StatusCode, r.ReasonPhrase, r.Headers, r.Content ?? Stream.Null) : null);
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

    static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static Regex Wildcard(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
    {
        lock (filters) filters.Add((uri, Wildcard(uri), ResourceContext, requestSourceKinds));
    }

    public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
    {
        lock (filters)
            if (filters.FindIndex(f => f.Uri == uri && f.Context == ResourceContext && f.Kinds == requestSourceKinds) is >= 0 and var i) filters.RemoveAt(i);
    }

    // ----- DevTools protocol -----

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
    {
        lock (receivers) return receivers.TryGetValue(eventName, out var r) ? r : receivers[eventName] = new();
    }

    CoreWebView2DevToolsProtocolEventReceiver? Receiver(string eventName) { lock (receivers) return receivers.GetValueOrDefault(eventName); }

    /// <summary>Security.enable/disable and Fetch.* take effect; any method is accepted and returns "{}".</summary>
    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        Live();
        JsonElement p;
        try { p = JsonDocument.Parse(string.IsNullOrWhiteSpace(parametersAsJson) ? "{}" : parametersAsJson).RootElement.Clone(); }
        catch (JsonException e) { throw new ArgumentException("The parameters are not valid JSON.", nameof(parametersAsJson), e); }
        switch (methodName)
        {
            case "Security.enable" or "Security.disable": securityEnabled = methodName == "Security.enable"; break;
            case "Fetch.enable": // {"patterns":[{"urlPattern":"*","resourceType":"Image"}...]} or {} for every request
                fetchPatterns = p.TryGetProperty("patterns", out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0
                    ? [.. list.EnumerateArray().Select(x => (Wildcard(Text(x, "urlPattern") ?? "*"), Text(x, "resourceType")))] : [(Wildcard("*"), null)];
                fetchEnabled = true;
                break;
            case "Fetch.disable":
                fetchEnabled = false;
                foreach (var id in paused.Keys) Answer(id, "Fetch.continueRequest", p);
                break;
            case "Fetch.continueRequest" or "Fetch.failRequest" or "Fetch.fulfillRequest" or "Fetch.continueWithAuth": // all but fail: continued
                if (Text(p, "requestId") is { } requestId) Answer(requestId, methodName, p);
                break;
        }
        return Task.FromResult("{}");
    }

    void Answer(string requestId, string method, JsonElement p)
    {
        if (paused.TryRemove(requestId, out var answer)) answer.TrySetResult((method, p));
    }

    /// <summary>After Security.enable: Security.visibleSecurityStateChanged from the scheme and the server's TLS connection.</summary>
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
            state["certificateSecurityState"] = new { protocol = tls.Protocol, issuer = tls.Issuer, subjectName = tls.Subject, validFrom = tls.ValidFrom, validTo = tls.ValidTo };
        string json = JsonSerializer.Serialize(new { visibleSecurityState = state });
        await On(ct, () => receiver.Raise(json));
    }

    // ----- the rest -----

    /// <summary>The bytes of the document's icon link, else of /favicon.ico for http(s), as served (not converted); null if none.</summary>
    public async Task<Stream?> GetFaviconAsync(CoreWebView2FaviconImageFormat format)
    {
        Live();
        Page shown = page;
        string? icon = shown.Icon ?? (shown.Body is not null && Net.IsHttp(shown.Url) ? new Uri(new Uri(shown.Url), "/favicon.ico").AbsoluteUri : null);
        if (icon is null) return null;
        try
        {
            var f = await Net.FetchAsync(Profile, icon, RequestHeaders(icon, shown.Url, false), 0, life.Token).ConfigureAwait(false);
            if (f.Status != 200) { f.Body.Dispose(); return null; }
            byte[] bytes = await Net.ReadAllAsync(f.Body, life.Token).ConfigureAwait(false);
            return bytes.Length == 0 ? null : new MemoryStream(bytes);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>No script engine: every script yields no value.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) { Live(); return Task.FromResult("null"); }
    /// <summary>
    /// Only a new id is returned and the script is never run. The runtime runs it on each new
    /// document.
    /// </summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { Live(); return Task.FromResult(Interlocked.Increment(ref scriptIds).ToString()); }

    public Task<bool> TrySuspendAsync()
    {
        Live();
        if (controller.IsVisible) throw new COMException("The WebView must be hidden before it is suspended.", unchecked((int)0x8007139F));
        IsSuspended = true;
        return Task.FromResult(true);
    }

    public void Resume() => IsSuspended = false;

    // No user interface exists here.
    public void OpenDevToolsWindow() { }
    public void ShowPrintUI() { }
    /// <summary>
    /// Always reports Cancelled without saving, unlike the runtime, which shows a Save As dialog.
    /// </summary>
    public Task<CoreWebView2SaveAsUIResult> ShowSaveAsUIAsync() => Task.FromResult(CoreWebView2SaveAsUIResult.Cancelled);
}

/// <summary>Find in page over the document's visible text (markup, scripts and styles removed, entities decoded).</summary>
public class CoreWebView2Find
{
    readonly CoreWebView2 core;
    internal CoreWebView2Find(CoreWebView2 core) => this.core = core;
    public int ActiveMatchIndex { get; private set; } = -1;
    public int MatchCount { get; private set; }
    public event EventHandler<object>? ActiveMatchIndexChanged, MatchCountChanged;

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
        (MatchCount, ActiveMatchIndex) = (count, index);
        if (countChanged) MatchCountChanged?.Invoke(this, null!);
        if (indexChanged) ActiveMatchIndexChanged?.Invoke(this, null!);
    }
}
