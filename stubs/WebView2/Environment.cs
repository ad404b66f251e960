// Stand-in for the Microsoft Edge WebView2 runtime off Windows; it renders nothing.
// This file: environment, controller, profiles (HTTP client, cookies, document cache) and the UI-thread dispatcher.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Raises events on the context captured when the controller was created, as the runtime raises them on the UI thread.</summary>
internal sealed class UiContext(SynchronizationContext? context)
{
    /// <summary>Runs on the UI context; completes once the handlers have returned.</summary>
    public Task Run(Action action)
    {
        if (context is null) { Invoke(action); return Task.CompletedTask; }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(_ => { try { action(); } finally { done.TrySetResult(); } }, null);
        return done.Task;
    }

    public void Post(Action action)
    {
        if (context is null) Invoke(action); else context.Post(_ => action(), null);
    }

    // Without a UI context a throwing handler surfaces as an unhandled exception, as it would on a UI thread.
    static void Invoke(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            var error = ExceptionDispatchInfo.Capture(e);
            ThreadPool.QueueUserWorkItem(_ => error.Throw());
        }
    }
}

public class CoreWebView2Environment
{
    internal const string Version = "0.0.0.0";
    readonly Dictionary<(string, bool), CoreWebView2Profile> profiles = [];
    readonly IWebProxy? proxy;
    internal readonly CoreWebView2EnvironmentOptions Options;
    internal readonly string DefaultUserAgent =
        $"Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) WebView2Stub/{Version}";

    CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options)
    {
        UserDataFolder = userDataFolder;
        Options = options;
        string? proxyServer = null, bypass = null;
        foreach (Match m in Regex.Matches(options.AdditionalBrowserArguments ?? "", @"--([\w-]+)(?:=(""[^""]*""|\S+))?"))
        {
            string value = m.Groups[2].Value.Trim('"');
            if (m.Groups[1].Value == "proxy-server") proxyServer = value;
            else if (m.Groups[1].Value == "proxy-bypass-list") bypass = value;
            else if (m.Groups[1].Value == "user-agent" && value.Length > 0) DefaultUserAgent = value;
        }
        if (proxyServer is not null) proxy = new ArgumentProxy(proxyServer, bypass);
    }

    /// <summary>--proxy-server as Chromium reads it: "[scheme://]host:port" or "http=host:port;...", loopback bypassed
    /// unless the bypass list says "&lt;-loopback&gt;"; an unusable value fails closed.</summary>
    sealed class ArgumentProxy : IWebProxy
    {
        readonly Uri server;
        readonly bool proxyLoopback;
        readonly Regex[] bypassed;

        public ArgumentProxy(string value, string? bypassList)
        {
            string first = value.Split(';')[0];
            if (first.Contains('=') && !first.Contains("://")) first = first[(first.IndexOf('=') + 1)..];
            if (first.StartsWith("socks://", StringComparison.OrdinalIgnoreCase)) first = "socks4://" + first[8..];
            if (!first.Contains("://")) first = "http://" + first;
            server = Uri.TryCreate(first, UriKind.Absolute, out var uri) ? uri
                : throw new ArgumentException("The --proxy-server argument is not valid: " + value);
            var rules = (bypassList ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            proxyLoopback = rules.Contains("<-loopback>");
            bypassed = [.. rules.Where(r => !r.StartsWith('<')).Select(r =>
                new Regex("^" + Regex.Escape(r).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase))];
        }

        public ICredentials? Credentials { get; set; }
        public Uri GetProxy(Uri destination) => server;
        public bool IsBypassed(Uri host) => host.IsLoopback && !proxyLoopback || bypassed.Any(r => r.IsMatch(host.Host));
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        string folder = string.IsNullOrEmpty(userDataFolder)
            ? Path.Combine(AppContext.BaseDirectory,
                Path.GetFileNameWithoutExtension(System.Environment.ProcessPath ?? "app") + ".WebView2")
            : userDataFolder;
        try { return Task.FromResult(new CoreWebView2Environment(Path.GetFullPath(folder), options ?? new())); }
        catch (ArgumentException e) { return Task.FromException<CoreWebView2Environment>(e); }
    }

    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => Version;
    public string BrowserVersionString => Version;
    public string UserDataFolder { get; }

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new();

    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow, CoreWebView2ControllerOptions options)
    {
        if (parentWindow == IntPtr.Zero) throw new ArgumentException("A parent window handle is required.", nameof(parentWindow));
        string name = string.IsNullOrEmpty(options?.ProfileName) ? "Default" : options.ProfileName;
        bool inPrivate = options?.IsInPrivateModeEnabled == true;
        CoreWebView2Profile profile;
        lock (profiles)
        {
            var key = (name.ToUpperInvariant(), inPrivate);
            if (!profiles.TryGetValue(key, out profile!))
                profiles[key] = profile = new CoreWebView2Profile(name, inPrivate, inPrivate ? null : UserDataFolder, proxy);
        }
        return Task.FromResult(new CoreWebView2Controller(this, profile, SynchronizationContext.Current));
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);

    public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream? iconStream, CoreWebView2ContextMenuItemKind kind) =>
        new(label, kind);

    public CoreWebView2FindOptions CreateFindOptions() => new();
}

public class CoreWebView2Controller
{
    bool visible = true;
    double zoom = 1;

    internal CoreWebView2Controller(CoreWebView2Environment environment, CoreWebView2Profile profile, SynchronizationContext? context)
    {
        CoreWebView2 = new CoreWebView2(this, environment, profile, new UiContext(context));
    }

    public CoreWebView2 CoreWebView2 { get; }
    public System.Drawing.Rectangle Bounds { get; set; }

    /// <summary>Becoming visible resumes a suspended WebView, as in the runtime.</summary>
    public bool IsVisible
    {
        get => visible;
        set { visible = value; if (value) CoreWebView2.Resume(); }
    }

    public double ZoomFactor
    {
        get => zoom;
        set => zoom = value > 0 ? value : throw new ArgumentException("The zoom factor must be positive.", nameof(value));
    }

#pragma warning disable CS0067 // no keyboard reaches a WebView that draws nothing
    public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs>? AcceleratorKeyPressed;
#pragma warning restore CS0067

    public void MoveFocus(CoreWebView2MoveFocusReason reason) { }
    public void Close() => CoreWebView2.Shutdown();
}

/// <summary>What one profile keeps: its HTTP client and cookie jar, its cache of loaded documents, TLS details per host.</summary>
public class CoreWebView2Profile
{
    internal sealed record CachedPage(int Status, string Reason, List<KeyValuePair<string, string>> Headers, byte[] Body, DateTime Time);
    internal sealed record TlsState(string Protocol, string Issuer, string Subject, long ValidFrom, long ValidTo, CoreWebView2WebErrorStatus? Error);
    sealed record SavedCookie(string Name, string Value, string Domain, string Path, DateTime Expires, bool Secure, bool HttpOnly);

    internal readonly CookieContainer Jar = new();
    internal readonly HttpClient Http;
    internal readonly ConcurrentDictionary<string, CachedPage> Cache = new();
    internal readonly ConcurrentDictionary<string, TlsState> Tls = new(StringComparer.OrdinalIgnoreCase);
    readonly string? cookieFile;
    string downloadFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");

    internal CoreWebView2Profile(string name, bool inPrivate, string? userDataFolder, IWebProxy? proxy)
    {
        ProfileName = name;
        IsInPrivateModeEnabled = inPrivate;
        CookieManager = new(this);
        var handler = new SocketsHttpHandler
        {
            CookieContainer = Jar,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        };
        if (proxy is not null) { handler.Proxy = proxy; handler.UseProxy = true; }
        handler.SslOptions.RemoteCertificateValidationCallback = Validate;
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        if (userDataFolder is null) return; // InPrivate: memory only
        cookieFile = Path.Combine(userDataFolder, "EBWebView", name, "Cookies.json");
        try
        {
            foreach (var c in JsonSerializer.Deserialize<List<SavedCookie>>(File.ReadAllText(cookieFile)) ?? [])
                if (c.Expires > DateTime.UtcNow)
                    Jar.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain) { Expires = c.Expires, Secure = c.Secure, HttpOnly = c.HttpOnly });
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or CookieException) { }
    }

    // Records the server certificate and protocol of each TLS connection; invalid certificates are refused.
    bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        var ssl = sender as SslStream;
        string protocol;
        try { protocol = ssl?.SslProtocol switch { SslProtocols.Tls13 => "TLS 1.3", SslProtocols.Tls12 => "TLS 1.2", { } p => p.ToString(), _ => "TLS" }; }
        catch (InvalidOperationException) { protocol = "TLS"; }
        CoreWebView2WebErrorStatus? error = errors == SslPolicyErrors.None ? null
            : errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
            : chain?.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.NotTimeValid) == true ? CoreWebView2WebErrorStatus.CertificateExpired
            : chain?.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.Revoked) == true ? CoreWebView2WebErrorStatus.CertificateRevoked
            : CoreWebView2WebErrorStatus.CertificateIsInvalid;
        if (certificate is not null && ssl?.TargetHostName is { } host)
        {
            var c = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            Tls[host] = new(protocol, c.GetNameInfo(X509NameType.SimpleName, true), c.GetNameInfo(X509NameType.SimpleName, false),
                new DateTimeOffset(c.NotBefore).ToUnixTimeSeconds(), new DateTimeOffset(c.NotAfter).ToUnixTimeSeconds(), error);
        }
        return error is null;
    }

    internal void SaveCookies()
    {
        if (cookieFile is null) return;
        try
        {
            var saved = Jar.GetAllCookies().Where(c => !c.Expired && c.Expires != DateTime.MinValue)
                .Select(c => new SavedCookie(c.Name, c.Value, c.Domain, c.Path, c.Expires.ToUniversalTime(), c.Secure, c.HttpOnly)).ToList();
            lock (Jar)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cookieFile)!);
                File.WriteAllText(cookieFile, JsonSerializer.Serialize(saved));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public string ProfileName { get; }
    public bool IsInPrivateModeEnabled { get; }
    public CoreWebView2CookieManager CookieManager { get; }

    public string DefaultDownloadFolderPath
    {
        get => downloadFolder;
        set => downloadFolder = !string.IsNullOrWhiteSpace(value) && Path.IsPathFullyQualified(value)
            ? value : throw new ArgumentException("The download folder must be an absolute path.", nameof(value));
    }

    /// <summary>Clears what this stand-in holds: cookies (Cookies, AllSite, AllProfile) and cached documents (DiskCache, AllSite, AllProfile).</summary>
    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds, DateTime startTime, DateTime endTime)
    {
        DateTime from = startTime.ToUniversalTime(), to = endTime.ToUniversalTime();
        bool Within(DateTime t) => t.ToUniversalTime() >= from && t.ToUniversalTime() <= to;
        const CoreWebView2BrowsingDataKinds everything = CoreWebView2BrowsingDataKinds.AllSite | CoreWebView2BrowsingDataKinds.AllProfile;
        if ((dataKinds & (CoreWebView2BrowsingDataKinds.Cookies | everything)) != 0)
        {
            foreach (Cookie c in Jar.GetAllCookies()) if (Within(c.TimeStamp)) c.Expired = true;
            SaveCookies();
        }
        if ((dataKinds & (CoreWebView2BrowsingDataKinds.DiskCache | everything)) != 0)
            foreach (var entry in Cache) if (Within(entry.Value.Time)) Cache.TryRemove(entry.Key, out _);
        return Task.CompletedTask;
    }
}

/// <summary>The profile's cookies: those set by the Set-Cookie headers of responses it received.</summary>
public class CoreWebView2CookieManager
{
    readonly CoreWebView2Profile profile;
    internal CoreWebView2CookieManager(CoreWebView2Profile profile) => this.profile = profile;

    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
    {
        CookieCollection found = string.IsNullOrEmpty(uri) ? profile.Jar.GetAllCookies()
            : Uri.TryCreate(uri, UriKind.Absolute, out var u) ? (u.Scheme is "http" or "https" ? profile.Jar.GetCookies(u) : [])
            : throw new ArgumentException("The URI is not valid.", nameof(uri));
        return Task.FromResult(found.Select(c => new CoreWebView2Cookie(c)).ToList());
    }

    public void DeleteCookie(CoreWebView2Cookie cookie) => Delete(c =>
        c.Name == cookie.Name && string.Equals(c.Domain, cookie.Domain, StringComparison.OrdinalIgnoreCase) && c.Path == cookie.Path);

    public void DeleteAllCookies() => Delete(_ => true);

    void Delete(Func<Cookie, bool> match)
    {
        foreach (Cookie c in profile.Jar.GetAllCookies()) if (match(c)) c.Expired = true;
        profile.SaveCookies();
    }
}
