// Stand-in for the Microsoft Edge WebView2 runtime off Windows; it renders nothing.
// This file: environment, controller, profiles (HTTP client, cookie jar, document cache) and the UI-thread dispatcher.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Raises events on the context captured when the controller was created (the UI thread), or inline without one.</summary>
internal sealed class UiContext(SynchronizationContext? context)
{
    /// <summary>Completes once the handlers have returned.</summary>
    public Task Run(Action raise)
    {
        if (context is null) { Invoke(raise); return Task.CompletedTask; }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(_ => { try { raise(); } finally { done.TrySetResult(); } }, null);
        return done.Task;
    }

    public void Post(Action raise) { if (context is null) Invoke(raise); else context.Post(_ => raise(), null); }

    // A throwing handler surfaces as an unhandled exception, as it would on a UI thread.
    static void Invoke(Action raise)
    {
        try { raise(); }
        catch (Exception e) { var error = ExceptionDispatchInfo.Capture(e); ThreadPool.QueueUserWorkItem(_ => error.Throw()); }
    }
}

public class CoreWebView2Environment
{
    const string Version = "0.0.0.0";
    readonly Dictionary<(string, bool), CoreWebView2Profile> profiles = [];
    internal readonly string? Language;
    internal const string UserAgent = $"Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) WebView2Stub/{Version}";

    CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options) { UserDataFolder = userDataFolder; Language = options.Language; }

    /// <summary>
    /// The browserExecutableFolder argument is ignored in this stub. In the WebView2 runtime, a
    /// non-null value loads a fixed-version runtime from that folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        string folder = string.IsNullOrEmpty(userDataFolder)
            ? Path.Combine(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(System.Environment.ProcessPath ?? "app") + ".WebView2")
            : userDataFolder;
        return Task.FromResult(new CoreWebView2Environment(Path.GetFullPath(folder), options ?? new()));
    }

    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => Version;
    public string BrowserVersionString => Version;
    public string UserDataFolder { get; }

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

    /// <summary>Controllers with the same ProfileName share a profile; InPrivate ones share a separate, memory-only one.</summary>
    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow, CoreWebView2ControllerOptions options)
    {
        // Only a zero handle is refused. Any other value is accepted and never used, while the
        // WebView2 runtime needs a real window to host the WebView.
        if (parentWindow == IntPtr.Zero) throw new ArgumentException("A parent window handle is required.", nameof(parentWindow));
        string name = string.IsNullOrEmpty(options?.ProfileName) ? "Default" : options.ProfileName;
        var key = (name.ToUpperInvariant(), options?.IsInPrivateModeEnabled == true);
        CoreWebView2Profile? profile;
        lock (profiles) if (!profiles.TryGetValue(key, out profile)) profiles[key] = profile = new(name, key.Item2);
        return Task.FromResult(new CoreWebView2Controller(this, profile, SynchronizationContext.Current));
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);

    /// <summary>The item is never shown, so its CustomItemSelected never fires.</summary>
    public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream? iconStream, CoreWebView2ContextMenuItemKind kind) => new();

    public CoreWebView2FindOptions CreateFindOptions() => new();
}

public class CoreWebView2Controller
{
    bool visible = true;
    double zoom = 1;

    internal CoreWebView2Controller(CoreWebView2Environment environment, CoreWebView2Profile profile, SynchronizationContext? context) =>
        CoreWebView2 = new(this, environment, profile, new UiContext(context));

    public CoreWebView2 CoreWebView2 { get; }
    /// <summary>
    /// The value is only stored, so setting it resizes nothing. In the WebView2 runtime, Bounds
    /// sizes and places the WebView inside its parent window.
    /// </summary>
    public System.Drawing.Rectangle Bounds { get; set; }
    /// <summary>Becoming visible resumes a suspended WebView, as in the runtime.</summary>
    public bool IsVisible { get => visible; set { visible = value; if (value) CoreWebView2.Resume(); } }
    public double ZoomFactor { get => zoom; set => zoom = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value)); }
#pragma warning disable CS0067 // no keyboard reaches a WebView that draws nothing
    public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs>? AcceleratorKeyPressed;
#pragma warning restore CS0067
    /// <summary>
    /// The body is empty, so focus never changes and reason is ignored. In the WebView2 runtime,
    /// this call moves keyboard focus into the WebView.
    /// </summary>
    public void MoveFocus(CoreWebView2MoveFocusReason reason) { }
    /// <summary>Ends the WebView: pending navigations stop silently, downloads are interrupted (UserShutdown).</summary>
    public void Close() => CoreWebView2.Shutdown();
}

public class CoreWebView2Profile
{
    internal sealed record CachedPage(int Status, string Reason, List<KeyValuePair<string, string>> Headers, byte[] Body, DateTime Time);
    internal sealed record TlsState(string Protocol, string Issuer, string Subject, long ValidFrom, long ValidTo, CoreWebView2WebErrorStatus? Error);

    internal readonly CookieContainer Jar = new();
    internal readonly HttpClient Http;
    internal readonly ConcurrentDictionary<string, CachedPage> Cache = new();
    internal readonly ConcurrentDictionary<string, TlsState> Tls = new(StringComparer.OrdinalIgnoreCase);
    string downloads = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");

    internal CoreWebView2Profile(string name, bool inPrivate)
    {
        ProfileName = name;
        IsInPrivateModeEnabled = inPrivate;
        CookieManager = new(this);
        var handler = new SocketsHttpHandler
        {
            CookieContainer = Jar, AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        };
        handler.SslOptions.RemoteCertificateValidationCallback = Validate;
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
    }

    // Keeps each host's certificate and TLS protocol for the Security domain; invalid certificates are refused.
    bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        CoreWebView2WebErrorStatus? error = errors == SslPolicyErrors.None ? null
            : errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
            : chain?.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.NotTimeValid) == true ? CoreWebView2WebErrorStatus.CertificateExpired
            : CoreWebView2WebErrorStatus.CertificateIsInvalid;
        if (sender is SslStream ssl && certificate is not null)
        {
            var c = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            string protocol = ssl.SslProtocol switch { SslProtocols.Tls13 => "TLS 1.3", SslProtocols.Tls12 => "TLS 1.2", var p => p.ToString() };
            Tls[ssl.TargetHostName] = new(protocol, c.GetNameInfo(X509NameType.SimpleName, true), c.GetNameInfo(X509NameType.SimpleName, false),
                new DateTimeOffset(c.NotBefore).ToUnixTimeSeconds(), new DateTimeOffset(c.NotAfter).ToUnixTimeSeconds(), error);
        }
        return error is null;
    }

    public string ProfileName { get; }
    public bool IsInPrivateModeEnabled { get; }
    public CoreWebView2CookieManager CookieManager { get; }
    public string DefaultDownloadFolderPath
    {
        get => downloads;
        set => downloads = Path.IsPathFullyQualified(value ?? "") ? value! : throw new ArgumentException("An absolute path is required.", nameof(value));
    }

    /// <summary>Clears what this stand-in holds: cookies (Cookies, AllSite, AllProfile) and cached documents (DiskCache, AllSite, AllProfile).</summary>
    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds, DateTime startTime, DateTime endTime)
    {
        bool Within(DateTime t) => t.ToUniversalTime() >= startTime.ToUniversalTime() && t.ToUniversalTime() <= endTime.ToUniversalTime();
        var all = CoreWebView2BrowsingDataKinds.AllSite | CoreWebView2BrowsingDataKinds.AllProfile;
        if ((dataKinds & (CoreWebView2BrowsingDataKinds.Cookies | all)) != 0)
            foreach (Cookie c in Jar.GetAllCookies()) if (Within(c.TimeStamp)) c.Expired = true;
        if ((dataKinds & (CoreWebView2BrowsingDataKinds.DiskCache | all)) != 0)
            foreach (var entry in Cache) if (Within(entry.Value.Time)) Cache.TryRemove(entry.Key, out _);
        return Task.CompletedTask;
    }
}

/// <summary>The profile's cookies, as set by the Set-Cookie headers of the responses it received.</summary>
public class CoreWebView2CookieManager
{
    readonly CoreWebView2Profile profile;
    internal CoreWebView2CookieManager(CoreWebView2Profile profile) => this.profile = profile;

    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
    {
        CookieCollection found = string.IsNullOrEmpty(uri) ? profile.Jar.GetAllCookies()
            : !Uri.TryCreate(uri, UriKind.Absolute, out var u) ? throw new ArgumentException("The URI is not valid.", nameof(uri))
            : u.Scheme is "http" or "https" ? profile.Jar.GetCookies(u) : [];
        return Task.FromResult(found.Select(c => new CoreWebView2Cookie(c)).ToList());
    }

    public void DeleteCookie(CoreWebView2Cookie cookie) => Delete(c => c.Name == cookie.Name && c.Path == cookie.Path
        && string.Equals(c.Domain, cookie.Domain, StringComparison.OrdinalIgnoreCase));

    public void DeleteAllCookies() => Delete(_ => true);

    void Delete(Func<Cookie, bool> match) { foreach (Cookie c in profile.Jar.GetAllCookies()) if (match(c)) c.Expired = true; }
}
