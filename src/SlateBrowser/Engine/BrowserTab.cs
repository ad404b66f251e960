/*
 * Wraps one WebView2 controller as a browser tab and keeps its TabModel in step with navigation,
 * title, favicon, audio, security and crash events, raising Changed so the UI can redraw.
 * InitializeAsync must run first: it creates the controller in a private or default profile, sets
 * up request and cosmetic ad filtering, and subscribes the handlers that Dispose later removes.
 * Network blocking goes through a RequestBlocker whose callback asks the shared blocker, while
 * FilterRequest covers requests that come from workers. Popups, downloads, permissions and
 * external protocols are deferred and handed to host events, and each starts from a refusing
 * default. The disposed flag is checked after awaits so that late callbacks leave a closed
 * controller alone.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Web.WebView2.Core;
using Serilog;
using SlateBrowser.Models;
using SlateBrowser.Services;
using System.Diagnostics;
using System.Net.Mime;
using System.Text;
using System.Text.Json;
namespace SlateBrowser.Engine;

public sealed class BrowserTab : IDisposable
{
    /// <summary>
    /// Shared source of the CoreWebView2Environment, awaited once during initialization.
    /// </summary>
    readonly BrowserEnvironment environment;
    readonly BrowserStore store;
    readonly Func<BrowserSettings> settings;
    /// <summary>
    /// Created on the first context menu and reused for every later menu; Dispose unhooks its
    /// handler.
    /// </summary>
    CoreWebView2ContextMenuItem? sourceMenuItem;
    /// <summary>
    /// Pending read of the body of the last top-level response whose address matched Model.Url. It
    /// is paired with responseAddress so ReadSourceAsync only returns it while the tab still shows
    /// that address.
    /// </summary>
    Task<string>? pageSource;
    string responseAddress = "";
    bool disposed;
    /// <summary>
    /// Incremented at each navigation start and each favicon fetch. A fetch whose number no longer
    /// matches when GetFaviconAsync returns is dropped as stale.
    /// </summary>
    int faviconRequest;
    /// <summary>
    /// Address whose icon is currently in Model.Favicon. NavigationStarting compares its cache key
    /// with the new address to decide whether to clear the icon.
    /// </summary>
    string faviconUrl = "";
    /// <summary>
    /// Maps each child frame to the address it is loading, which becomes the source URL for that
    /// frame's cosmetic selectors. Entries are added in FrameCreated, updated on frame navigation,
    /// removed on Destroyed and cleared in Dispose.
    /// </summary>
    readonly Dictionary<CoreWebView2Frame, string> filterFrames = [];
    /// <summary>
    /// Memoized by InitializeAsync, so repeated calls share one task. If initialization fails, the
    /// faulted task stays cached and later calls see the same exception.
    /// </summary>
    Task? initializing;
    RequestBlocker? requestBlocker;
    CoreWebView2DevToolsProtocolEventReceiver? securityReceiver;

    public BrowserTab(TabModel model, BrowserEnvironment environment, BrowserStore store,
        Func<BrowserSettings> settings)
    {
        this.environment = environment;
        this.store = store;
        this.settings = settings;
        Model = model;
    }

    public TabModel Model { get; }
    public CoreWebView2Controller? Controller { get; private set; }
    public CoreWebView2? Core => Controller?.CoreWebView2;

    public event Action? Changed;
    public event Action<int, bool, bool, bool>? Shortcut;
    public event Func<CoreWebView2NewWindowRequestedEventArgs, Task>? NewWindow;
    public event Func<CoreWebView2DownloadStartingEventArgs, Task>? Download;
    public event Func<CoreWebView2PermissionRequestedEventArgs, Task>? Permission;
    public event Func<string, Task<bool>>? ExternalProtocol;
    public event Action<bool>? Fullscreen;
    public event Action? ViewSourceRequested;

    /// <summary>
    /// Only the first call starts initialization; parent is the native window handle that hosts the
    /// controller.
    /// </summary>
    public Task InitializeAsync(IntPtr parent, System.Drawing.Rectangle bounds) =>
        initializing ??= InitializeCoreAsync(parent, bounds);

    async Task InitializeCoreAsync(IntPtr parent, System.Drawing.Rectangle bounds)
    {
        try
        {
            // ConfigureAwait(true) brings each continuation back to the captured context, because
            // WebView2 objects must be used on the thread that created them.
            CoreWebView2Environment environment = await this.environment.GetAsync().ConfigureAwait(true);
            CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
            // Private tabs get a separately named InPrivate profile, so their data never lands in
            // the default profile.
            options.ProfileName = Model.IsPrivate ? "SlatePrivate" : "Default";
            options.IsInPrivateModeEnabled = Model.IsPrivate;
            CoreWebView2Controller controller = await environment
                .CreateCoreWebView2ControllerAsync(parent, options).ConfigureAwait(true);
            // Dispose can run while controller creation is awaited. It sees Controller as null
            // then, so the new controller is closed here instead.
            if (disposed)
            {
                controller.Close();
                return;
            }
            Controller = controller;
            Controller.Bounds = bounds;
            // Only the selected tab starts visible; the others stay hidden until Show selects
            // them.
            Controller.IsVisible = Model.Selected;
            CoreWebView2 core = Core!;
            // Filter lists are loaded before the RequestBlocker starts calling ShouldBlock.
            await store.Blocker.InitializeAsync().ConfigureAwait(true);
            await BrowserIdentity.ApplyAsync(core).ConfigureAwait(true);
            requestBlocker = new RequestBlocker(core,
                (url, type) => store.Blocker.ShouldBlock(
                    url,
                    Model.Url,
                    settings(),
                    Model.AllowAdsOnce,
                    url == Model.Url && type == "subdocument" ? "document" : type),
                () => Model.BlockedRequests++);
            await requestBlocker.InitializeAsync().ConfigureAwait(true);
            // Cosmetic hiding is injected into the main document once its DOM is parsed.
            core.DOMContentLoaded += async (_, _) => await RefreshCosmeticsAsync();
            core.FrameCreated += (_, e) =>
            {
                CoreWebView2Frame frame = e.Frame;
                // A new frame is keyed to the page address until its own NavigationStarting
                // reports its real address.
                filterFrames[frame] = Model.Url;
                frame.Destroyed += (_, _) => filterFrames.Remove(frame);
                frame.NavigationStarting += (_, navigation) => filterFrames[frame] = navigation.Uri;
                frame.DOMContentLoaded += async (_, _) =>
                {
                    try
                    {
                        // The second argument is true only when ads are not allowed once for this
                        // page and the site is not on the allow list. Errors are logged because
                        // frames can disappear mid-script.
                        await frame.ExecuteScriptAsync(AdBlockScript.Create(
                            store.Blocker.CosmeticSelectors(filterFrames.GetValueOrDefault(frame, Model.Url), Model.Url, settings(), Model.AllowAdsOnce),
                            !Model.AllowAdsOnce && !store.Blocker.IsAllowedSite(Model.Url, settings())));
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Frame filtering unavailable: {ErrorType}", ex.GetType().Name);
                    }
                };
            };
            // Disposal may have happened during the awaits above, so nothing more is attached to a
            // closed controller.
            if (disposed) return;
            ApplySettings();
            core.IsMuted = Model.Muted;
            core.NavigationStarting += NavigationStarting;
            core.NavigationCompleted += NavigationCompleted;
            core.SourceChanged += SourceChanged;
            core.DocumentTitleChanged += TitleChanged;
            core.HistoryChanged += StateChanged;
            core.IsDocumentPlayingAudioChanged += AudioChanged;
            core.FaviconChanged += FaviconChanged;
            core.ContextMenuRequested += ContextMenuRequested;
            core.WebResourceResponseReceived += PageResponseReceived;
            // The "*" filter across every context and source kind makes WebResourceRequested fire
            // for all requests. FilterRequest then decides which of them to answer.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += FilterRequest;
            core.ProcessFailed += ProcessFailed;
            core.NewWindowRequested += NewWindowRequested;
            core.DownloadStarting += DownloadStarting;
            core.PermissionRequested += PermissionRequested;
            core.LaunchingExternalUriScheme += LaunchingExternal;
            core.ContainsFullScreenElementChanged += FullscreenChanged;
            Controller!.AcceleratorKeyPressed += Accelerator;
            core.Find.MatchCountChanged += FindChanged;
            core.Find.ActiveMatchIndexChanged += FindChanged;
            // Security state comes from the DevTools Security domain. If the receiver or
            // Security.enable fails, the tab shows a neutral connection label.
            try
            {
                securityReceiver = core.GetDevToolsProtocolEventReceiver(
                    "Security.visibleSecurityStateChanged");
                securityReceiver.DevToolsProtocolEventReceived += SecurityChanged;
                await core.CallDevToolsProtocolMethodAsync("Security.enable", "{}")
                    .ConfigureAwait(true);
            }
            catch
            {
                Model.Connection = "Site information";
            }
        }
        catch (Exception ex)
        {
            // The tab is marked crashed with a message, then the exception is rethrown so callers
            // awaiting InitializeAsync also fail.
            Log.Error("Browser initialization failed: {ErrorType} {Code}", ex.GetType().Name,
                ex.HResult);
            Model.Error = "The page could not start. Check that Microsoft Edge WebView2 Runtime is installed, then reload.";
            Model.Lifecycle = TabLifecycle.Crashed;
            Changed?.Invoke();
            throw;
        }
    }

    /// <summary>
    /// Does nothing until the controller exists and can be called repeatedly. Private tabs never
    /// autosave passwords or autofill, whatever the settings say. The cosmetic script is
    /// re-injected so blocking changes reach the open page.
    /// </summary>
    public void ApplySettings()
    {
        CoreWebView2? core = Core;
        if (core is null) return;
        core.Settings.IsPasswordAutosaveEnabled = settings().SavePasswords && !Model.IsPrivate;
        core.Settings.IsGeneralAutofillEnabled = settings().Autofill && !Model.IsPrivate;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreDevToolsEnabled = true;
        core.Settings.IsStatusBarEnabled = true;
        core.Profile.DefaultDownloadFolderPath = settings().DownloadDirectory;
        _ = RefreshCosmeticsAsync();
    }

    /// <summary>
    /// Injects the main document first and then each tracked frame. Each failure is logged and
    /// skipped, so one dead frame does not stop the rest.
    /// </summary>
    async Task RefreshCosmeticsAsync()
    {
        if (disposed || Core is not { } core) return;
        try
        {
            await core.ExecuteScriptAsync(AdBlockScript.Create(
                store.Blocker.CosmeticSelectors(core.Source, Model.Url, settings(), Model.AllowAdsOnce),
                !Model.AllowAdsOnce && !store.Blocker.IsAllowedSite(Model.Url, settings())));
        }
        catch (Exception ex)
        {
            Log.Debug("Page filtering unavailable: {ErrorType}", ex.GetType().Name);
        }
        // The dictionary is copied because frames can be created or destroyed during the awaits
        // inside the loop.
        foreach (var item in filterFrames.ToArray())
        {
            try
            {
                await item.Key.ExecuteScriptAsync(AdBlockScript.Create(
                    store.Blocker.CosmeticSelectors(item.Value, Model.Url, settings(), Model.AllowAdsOnce),
                    !Model.AllowAdsOnce && !store.Blocker.IsAllowedSite(Model.Url, settings())));
            }
            catch (Exception ex)
            {
                Log.Debug("Frame filtering unavailable: {ErrorType}", ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Sets Model.Url before navigating so filtering and the title fallback already use the new
    /// address. Before initialization only the model changes.
    /// </summary>
    public void Navigate(string url)
    {
        Model.Url = url;
        Model.Error = "";
        Core?.Navigate(url);
    }

    /// <summary>
    /// The view is resumed before being shown because the tab may be suspended. Lifecycle: Loading
    /// and Crashed are left alone, and a hidden Sleeping tab stays Sleeping. Otherwise the tab
    /// becomes Visible when selected and Ready when not, so a Sleeping tab that gets selected
    /// becomes Visible.
    /// </summary>
    public void Show(bool selected, System.Drawing.Rectangle bounds)
    {
        if (Controller is null) return;
        if (selected)
        {
            Core!.Resume();
            Controller.Bounds = bounds;
        }
        Controller.IsVisible = selected;
        if (Model.Lifecycle is not (TabLifecycle.Loading or TabLifecycle.Crashed) &&
            (selected || Model.Lifecycle != TabLifecycle.Sleeping))
            Model.Lifecycle = selected ? TabLifecycle.Visible : TabLifecycle.Ready;
    }

    /// <summary>
    /// Eligibility is checked before the script and again after it, because the tab's state can
    /// change during the await. The script returns the JSON text "true" when an input is focused or
    /// media is playing, and such a tab is kept awake.
    /// </summary>
    public async Task<bool> SleepAsync(BrowserSettings current, bool manual = false)
    {
        if (Core is null || !SleepPolicy.Eligible(Model, current, DateTimeOffset.UtcNow, manual))
            return false;
        try
        {
            string active = await Core.ExecuteScriptAsync(
                "Boolean(document.querySelector('input:focus,textarea:focus,[contenteditable=true]:focus') || Array.from(document.querySelectorAll('video,audio')).some(x => !x.paused && !x.ended))");
            if (active == "true" || !SleepPolicy.Eligible(Model, current, DateTimeOffset.UtcNow, manual))
                return false;
            // The view is hidden first because WebView2 only suspends a view that is not visible.
            Controller!.IsVisible = false;
            bool suspended = await Core.TrySuspendAsync();
            // If the tab was disposed while suspending, the controller is gone and nothing more is
            // touched.
            if (disposed) return false;
            if (Model.Selected)
            {
            // An activation raced suspension. Visibility wins, without leaving
            // the tab in a stale sleeping lifecycle.
                Core.Resume();
                Controller.IsVisible = true;
                return false;
            }
            // The lifecycle becomes Sleeping only when suspension succeeded. On failure the view
            // stays hidden and the lifecycle is unchanged.
            if (suspended) Model.Lifecycle = TabLifecycle.Sleeping;
            return suspended;
        }
        catch (Exception ex)
        {
            Log.Warning("Tab suspension failed: {ErrorType}", ex.GetType().Name);
            return false;
        }
    }

    void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Redirects keep the blocked count, so it covers the whole redirect chain. An ad allowance
        // survives only when navigating to the exact page it was granted for.
        if (!e.IsRedirected) Model.BlockedRequests = 0;
        if (Model.AdsAllowedPage != e.Uri) Model.AllowAdsOnce = false;
        // The icon is cleared only when the old and new addresses give different cache keys;
        // otherwise the current icon is kept during the load.
        if (FaviconCache.Key(faviconUrl) != FaviconCache.Key(e.Uri))
        {
            Bitmap? previous = Model.Favicon;
            Model.Favicon = null;
            previous?.Dispose();
        }
        // Bumping the counter makes any favicon fetch still in flight stale.
        faviconRequest++;
        Model.Lifecycle = TabLifecycle.Loading;
        Model.Error = "";
        Model.Connection = "Loading";
        Model.ConnectionDetails = "The connection is being established.";
        Model.Url = e.Uri;
        Changed?.Invoke();
    }

    void FindChanged(object? sender, object e) => Changed?.Invoke();

    /// <summary>
    /// Only requests whose source is a worker get past the first check, because document-originated
    /// requests return at once. Model and settings values are read once per request.
    /// </summary>
    void FilterRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (e.RequestedSourceKind == CoreWebView2WebResourceRequestSourceKinds.Document)
            return;
        AdBlockService service = store.Blocker;
        string url = e.Request.Uri;
        string pageUrl = Model.Url;
        BrowserSettings current = settings();
        bool allowOnce = Model.AllowAdsOnce;
        string type = e.ResourceContext switch
        {
            CoreWebView2WebResourceContext.Script => "script",
            CoreWebView2WebResourceContext.Image => "image",
            CoreWebView2WebResourceContext.Stylesheet => "stylesheet",
            CoreWebView2WebResourceContext.Font => "font",
            CoreWebView2WebResourceContext.Media => "media",
            CoreWebView2WebResourceContext.XmlHttpRequest or CoreWebView2WebResourceContext.Fetch => "xmlhttprequest",
            CoreWebView2WebResourceContext.Document => e.Request.Uri == Model.Url ? "document" : "subdocument",
            CoreWebView2WebResourceContext.Ping => "ping",
            CoreWebView2WebResourceContext.Websocket => "websocket",
            _ => "other"
        };
        // A blocked request gets a synthetic 403 with no body, and no-store keeps that answer out
        // of the cache.
        if (!service.ShouldBlock(url, pageUrl, current, allowOnce, type)) return;
        if (Core is null) return;
        e.Response = Core.Environment.CreateWebResourceResponse(
            null, 403, "Blocked by Slate", "Content-Type: text/plain\r\nCache-Control: no-store");
        Model.BlockedRequests++;
    }

    void ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        if (Core is null) return;
        // One menu item is created lazily and appended to every context menu for this tab.
        if (sourceMenuItem is null)
        {
            sourceMenuItem = Core.Environment.CreateContextMenuItem(
                "View page source", null, CoreWebView2ContextMenuItemKind.Command);
            sourceMenuItem.CustomItemSelected += SourceMenuSelected;
        }
        e.MenuItems.Add(sourceMenuItem);
    }

    void SourceMenuSelected(object? sender, object e)
    {
        // Posted to the UI dispatcher so host handlers run on the Avalonia UI thread.
        Dispatcher.UIThread.Post(() => ViewSourceRequested?.Invoke());
    }

    void PageResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        // Only responses whose URL exactly matches the tab address and that have no
        // Content-Disposition header are kept. Each match replaces the previous pending read.
        if (e.Request.Uri != Model.Url || e.Response.Headers.Contains("Content-Disposition"))
            return;
        responseAddress = e.Request.Uri;
        pageSource = ReadResponseAsync(e.Response);
        // Faults are only logged here. ReadSourceAsync still rethrows them when it awaits the
        // task.
        _ = pageSource.ContinueWith(task => Log.Debug("Page source unavailable: {ErrorType}",
            task.Exception?.GetBaseException().GetType().Name),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Decodes with the Content-Type charset and falls back to UTF-8 when the charset is missing or
    /// rejected. The reader still honours a byte order mark.
    /// </summary>
    static async Task<string> ReadResponseAsync(CoreWebView2WebResourceResponseView response)
    {
        using Stream stream = await response.GetContentAsync()
            ?? throw new InvalidOperationException("This response has no page source.");
        // The position is reset to read the body from the start.
        if (stream.CanSeek) stream.Position = 0;
        var encoding = Encoding.UTF8;
        try
        {
            var content = new ContentType(response.Headers.GetHeader("Content-Type"));
            if (!string.IsNullOrWhiteSpace(content.CharSet))
                encoding = Encoding.GetEncoding(content.CharSet);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException) { }
        using var reader = new StreamReader(stream, encoding, true);
        var text = new StringBuilder();
        var buffer = new char[8192];
        int count;
        // Reading stops at 2,097,152 characters, and each read asks only for the room left. For
        // example, with 2,093,000 characters read, the next request is at most 4,152.
        while (text.Length < 2_097_152 &&
            (count = await reader.ReadAsync(buffer, 0, Math.Min(buffer.Length, 2_097_152 - text.Length))) > 0)
            text.Append(buffer, 0, count);
        // The notice is added when the text reaches the cap.
        if (text.Length == 2_097_152)
            text.Append("\n\n[Source preview limited to 2 million characters]");
        return text.ToString();
    }

    public async Task<string> ReadSourceAsync()
    {
        // Returns the body only while the captured response still belongs to the displayed
        // address. After navigating elsewhere, the caller gets an error asking for a reload.
        if (pageSource is not null && responseAddress == Model.Url) return await pageSource;
        throw new InvalidOperationException("The original response is no longer available. Reload the page, then choose View page source again.");
    }

    void SecurityChanged(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
            // Maps DevTools securityState values to a label, with any unknown value becoming the
            // neutral one. Certificate details are appended only when the event includes them.
            JsonElement state = document.RootElement.GetProperty("visibleSecurityState");
            string security = state.GetProperty("securityState").GetString() ?? "";
            Model.Connection = security switch
            {
                "secure" => "Secure connection",
                "insecure" or "insecure-broken" => "Not secure",
                _ => "Site information"
            };
            Model.ConnectionDetails = "WebView2 reports: " + security;
            if (state.TryGetProperty("certificateSecurityState", out JsonElement certificate))
                Model.ConnectionDetails +=
                    $"\nProtocol: {certificate.GetProperty("protocol").GetString()}" +
                    $"\nIssuer: {certificate.GetProperty("issuer").GetString()}" +
                    $"\nSubject: {certificate.GetProperty("subjectName").GetString()}";
            Changed?.Invoke();
        }
        catch
        {
            // Malformed event data falls back to the neutral label without raising Changed.
            Model.Connection = "Site information";
        }
    }

    public async Task CaptureViewportAsync()
    {
        // Private tabs never record viewport state.
        if (Core is null || Model.IsPrivate) return;
        try
        {
            // Zoom is stored before the script runs, so it is kept even when the scroll read fails
            // or times out.
            Model.RestoreZoom = Controller!.ZoomFactor;
            // The two-second limit keeps a busy page from stalling the capture.
            string json = await Core.ExecuteScriptAsync("[scrollX,scrollY]")
                .WaitAsync(TimeSpan.FromSeconds(2));
            using JsonDocument scroll = JsonDocument.Parse(json);
            Model.RestoreScrollX = scroll.RootElement[0].GetDouble();
            Model.RestoreScrollY = scroll.RootElement[1].GetDouble();
        }
        catch
        {
            // The page may have navigated away. A normal reload is safe.
        }
    }

    async void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (disposed) return;
        // Any finished navigation, failed or not, leaves the loading state.
        Model.Lifecycle = Model.Selected ? TabLifecycle.Visible : TabLifecycle.Ready;
        // A cancelled navigation, such as one replaced by a newer one, is not shown as an error.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            Model.Error = $"Page could not load: {e.WebErrorStatus}. Check the address or connection and reload.";
        Changed?.Invoke();
        if (e.IsSuccess)
        {
            // The saved viewport is restored once, on the first successful load after it was
            // requested.
            if (Model.RestoreViewport && Core is not null)
            {
                Model.RestoreViewport = false;
                try
                {
                    // Zoom is clamped to 0.25 through 5, so a saved 8 becomes 5. The scroll values
                    // are JSON-serialized so they appear as numeric literals in the script.
                    Controller!.ZoomFactor = Math.Clamp(Model.RestoreZoom, .25, 5);
                    await Core.ExecuteScriptAsync($"scrollTo({JsonSerializer.Serialize(Model.RestoreScrollX)},{JsonSerializer.Serialize(Model.RestoreScrollY)})");
                }
                catch
                {
                    // A failed restoration must never block the loaded page.
                }
            }
            // Each successful load refreshes the icon and writes a history entry, passing the
            // private flag to the store.
            FaviconChanged(sender, EventArgs.Empty);
            try
            {
                await store.AddHistoryAsync(Model.Url, Model.Title, Model.IsPrivate);
            }
            catch (Exception ex)
            {
                Log.Error("History write failed: {ErrorType}", ex.GetType().Name);
            }
        }
    }

    void SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        if (Core is not null) Model.Url = Core.Source;
        Changed?.Invoke();
    }
    void TitleChanged(object? sender, object e)
    {
        // An empty or blank document title falls back to the page address.
        Model.Title = string.IsNullOrWhiteSpace(Core?.DocumentTitle) ? Model.Url : Core!.DocumentTitle;
        Changed?.Invoke();
    }
    void StateChanged(object? sender, object e) => Changed?.Invoke();
    void AudioChanged(object? sender, object e) => Model.PlayingAudio = Core?.IsDocumentPlayingAudio == true;

    /// <summary>
    /// The request number and source address are captured before the fetch. The result is dropped
    /// if the tab was disposed, a newer request started, the page changed or the stream is empty.
    /// </summary>
    async void FaviconChanged(object? sender, object e)
    {
        try
        {
            if (Core is not { } core) return;
            int request = ++faviconRequest;
            string url = core.Source;
            using Stream? stream = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            if (disposed || stream is null || request != faviconRequest || url != core.Source) return;
            if (stream.CanSeek) stream.Position = 0;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] encoded = buffer.ToArray();
            if (encoded.Length == 0) return;
            Bitmap bitmap = FaviconCache.Decode(encoded);
            // The new bitmap is assigned before the old one is disposed, so the model never holds
            // a disposed image.
            Bitmap? previous = Model.Favicon;
            Model.Favicon = bitmap;
            faviconUrl = url;
            previous?.Dispose();
            // Only icons from non-private tabs are saved to the shared favicon store.
            if (!Model.IsPrivate) await store.Favicons.SaveAsync(url, encoded);
        }
        catch (Exception ex)
        {
            Log.Debug("Site icon unavailable: {ErrorType}", ex.GetType().Name);
        }
    }

    void ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Error("WebView process failure: {Kind}", e.ProcessFailedKind);
        // Only browser or renderer exits and an unresponsive renderer mark the tab crashed; any
        // other failure kind is just logged.
        if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            Model.Error = "This tab ran into a problem. Reload to try again.";
            Model.Lifecycle = TabLifecycle.Crashed;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The deferral is completed when disposed at the end, after the host handler finishes. Handled
    /// = true stops WebView2 from opening its own window, so blocked and script-started popups
    /// simply do not open.
    /// </summary>
    async void NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        using CoreWebView2Deferral? deferral = e.GetDeferral();
        e.Handled = true;
        if (store.Blocker.ShouldBlock(e.Uri, Model.Url, settings(), Model.AllowAdsOnce, "popup"))
        {
            Model.BlockedRequests++;
            return;
        }
        if (e.IsUserInitiated && NewWindow is not null)
        {
            try
            {
                await NewWindow(e);
            }
            catch (Exception ex)
            {
                Log.Warning("Popup failed: {ErrorType}", ex.GetType().Name);
            }
        }
        // Script-initiated popups are refused to avoid rapid window abuse.
    }

    /// <summary>
    /// The download is cancelled unless a Download handler exists and completes without throwing.
    /// </summary>
    async void DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        using CoreWebView2Deferral? deferral = e.GetDeferral();
        // A navigation that turns into a download never commits: the tab still shows its page.
        if (Core is not null) { Model.Url = Core.Source; Changed?.Invoke(); }
        if (Download is not null)
        {
            try
            {
                await Download(e);
                return;
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                Log.Error("Download start failed: {ErrorType}", ex.GetType().Name);
                return;
            }
        }
        e.Cancel = true;
    }

    async void PermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        using CoreWebView2Deferral? deferral = e.GetDeferral();
        // Denial is the default, and a handler must change the state for access to be granted.
        e.State = CoreWebView2PermissionState.Deny;
        if (Permission is null)
            return;
        try
        {
            await Permission(e);
        }
        catch (Exception ex)
        {
            Log.Warning("Permission request failed: {ErrorType}", ex.GetType().Name);
        }
    }

    async void LaunchingExternal(object? sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
    {
        using CoreWebView2Deferral? deferral = e.GetDeferral();
        // Launching stays cancelled unless the ExternalProtocol handler returns true.
        e.Cancel = true;
        try
        {
            if (ExternalProtocol is not null)
                e.Cancel = !await ExternalProtocol(e.Uri);
        }
        catch
        {
            // Launching is cancelled, so a failed confirmation must be safe.
        }
    }

    void FullscreenChanged(object? sender, object e) =>
        Fullscreen?.Invoke(Core?.ContainsFullScreenElement == true);

    void Accelerator(object? sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
    {
        // Only key-down events count, and SystemKeyDown covers combinations with Alt.
        if (e.KeyEventKind is not (CoreWebView2KeyEventKind.KeyDown or CoreWebView2KeyEventKind.SystemKeyDown))
            return;
        // Modifier state is read through GetKeyState with the Windows virtual-key codes for Ctrl,
        // Shift and Alt; a set high bit (0x8000) means the key is down.
        bool ctrl = (NativeBrowserHost.GetKeyState(0x11) & 0x8000) != 0;
        bool shift = (NativeBrowserHost.GetKeyState(0x10) & 0x8000) != 0;
        bool alt = (NativeBrowserHost.GetKeyState(0x12) & 0x8000) != 0;
        if (!KeyboardService.IsBrowserShortcut((int)e.VirtualKey, ctrl, alt)) return;
        // Handled shortcuts never reach the page, and the shortcut is raised later on the UI
        // thread.
        e.Handled = true;
        Dispatcher.UIThread.Post(() => Shortcut?.Invoke((int)e.VirtualKey, ctrl, shift, alt));
    }

    /// <summary>
    /// Safe to call twice. Handlers are removed before the controller closes so no more events
    /// reach this tab. The model's favicon bitmap is released and cleared.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        filterFrames.Clear();
        requestBlocker?.Dispose();
        if (Core is { } core)
        {
            core.NavigationStarting -= NavigationStarting;
            core.NavigationCompleted -= NavigationCompleted;
            core.SourceChanged -= SourceChanged;
            core.DocumentTitleChanged -= TitleChanged;
            core.HistoryChanged -= StateChanged;
            core.IsDocumentPlayingAudioChanged -= AudioChanged;
            core.FaviconChanged -= FaviconChanged;
            core.ProcessFailed -= ProcessFailed;
            core.NewWindowRequested -= NewWindowRequested;
            core.ContextMenuRequested -= ContextMenuRequested;
            core.WebResourceRequested -= FilterRequest;
            core.WebResourceResponseReceived -= PageResponseReceived;
            pageSource = null;
            if (sourceMenuItem is not null)
            {
                sourceMenuItem.CustomItemSelected -= SourceMenuSelected;
                sourceMenuItem = null;
            }
            core.DownloadStarting -= DownloadStarting;
            core.PermissionRequested -= PermissionRequested;
            core.LaunchingExternalUriScheme -= LaunchingExternal;
            core.ContainsFullScreenElementChanged -= FullscreenChanged;
            core.Find.MatchCountChanged -= FindChanged;
            core.Find.ActiveMatchIndexChanged -= FindChanged;
            if (securityReceiver is not null)
                securityReceiver.DevToolsProtocolEventReceived -= SecurityChanged;
        }
        if (Controller is not null)
        {
            Controller.AcceleratorKeyPressed -= Accelerator;
            Controller.Close();
            Controller = null;
        }
        Model.Favicon?.Dispose();
        Model.Favicon = null;
    }
}
