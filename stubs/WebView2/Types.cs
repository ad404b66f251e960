// Stand-in for the Microsoft Edge WebView2 runtime off Windows; it renders nothing.
// This file: options, settings, deferrals, headers, requests/responses and event-args types.
using System.Collections;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null,
        string? targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
    {
        AdditionalBrowserArguments = additionalBrowserArguments;
        Language = language;
        TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
        AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
    }
    internal string? AdditionalBrowserArguments { get; }
    internal string? Language { get; }
    internal string? TargetCompatibleBrowserVersion { get; }
    internal bool AllowSingleSignOnUsingOSPrimaryAccount { get; }
    public bool AreBrowserExtensionsEnabled { get; set; }
    public bool ExclusiveUserDataFolderAccess { get; set; }
    public bool EnableTrackingPrevention { get; set; } = true;
}

public class CoreWebView2ControllerOptions
{
    internal CoreWebView2ControllerOptions() { }
    public string ProfileName { get; set; } = "";
    public bool IsInPrivateModeEnabled { get; set; }
}

public class CoreWebView2Settings
{
    internal CoreWebView2Settings(string userAgent) => UserAgent = userAgent;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public string UserAgent { get; set; }
}

/// <summary>Counts the deferrals taken on one event; done once the raise and every deferral have completed.</summary>
internal sealed class Deferrals
{
    int pending = 1;
    readonly TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public CoreWebView2Deferral Take() { Interlocked.Increment(ref pending); return new CoreWebView2Deferral(this); }
    public void Release() { if (Interlocked.Decrement(ref pending) == 0) done.TrySetResult(); }
    public Task WhenDone() { Release(); return done.Task; }
}

public class CoreWebView2Deferral : IDisposable
{
    Deferrals? owner;
    internal CoreWebView2Deferral(Deferrals owner) => this.owner = owner;
    public void Complete() => Interlocked.Exchange(ref owner, null)?.Release();
    public void Dispose() => Complete();
}

public class CoreWebView2HttpHeadersCollectionIterator : IEnumerator<KeyValuePair<string, string>>
{
    readonly List<KeyValuePair<string, string>> items;
    int index = -1;
    internal CoreWebView2HttpHeadersCollectionIterator(List<KeyValuePair<string, string>> items) => this.items = [.. items];
    public bool HasCurrentHeader => index >= 0 && index < items.Count;
    public KeyValuePair<string, string> Current => HasCurrentHeader ? items[index] : default;
    object IEnumerator.Current => Current;
    public bool MoveNext() => ++index < items.Count;
    public void Reset() => index = -1;
    public void Dispose() { }
}

/// <summary>Ordered name/value pairs behind both header collections; names compare case-insensitively.</summary>
internal sealed class HeaderStore
{
    readonly List<KeyValuePair<string, string>> items = [];
    public void Add(string name, string value) { lock (items) items.Add(new(name, value)); }
    public void Remove(string name) { lock (items) items.RemoveAll(h => Same(h.Key, name)); }
    public bool Contains(string name) { lock (items) return items.Exists(h => Same(h.Key, name)); }
    public string? Get(string name)
    {
        lock (items)
        {
            var values = items.Where(h => Same(h.Key, name)).Select(h => h.Value).ToList();
            return values.Count == 0 ? null : string.Join(", ", values);
        }
    }
    public CoreWebView2HttpHeadersCollectionIterator Iterate() { lock (items) return new(items); }
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public void Parse(string? raw)
    {
        foreach (string line in (raw ?? "").Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
    }
}

public class CoreWebView2HttpRequestHeaders : IEnumerable<KeyValuePair<string, string>>
{
    internal readonly HeaderStore Store = new();
    internal CoreWebView2HttpRequestHeaders() { }
    public string? GetHeader(string name) => Store.Get(name);
    public bool Contains(string name) => Store.Contains(name);
    internal void SetHeader(string name, string value) { Store.Remove(name); Store.Add(name, value); }
    public CoreWebView2HttpHeadersCollectionIterator GetEnumerator() => Store.Iterate();
    IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CoreWebView2HttpResponseHeaders : IEnumerable<KeyValuePair<string, string>>
{
    internal readonly HeaderStore Store = new();
    internal CoreWebView2HttpResponseHeaders() { }
    public string? GetHeader(string name) => Store.Get(name);
    public bool Contains(string name) => Store.Contains(name);
    public CoreWebView2HttpHeadersCollectionIterator GetEnumerator() => Store.Iterate();
    IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri, string method, CoreWebView2HttpRequestHeaders headers)
    { Uri = uri; Method = method; Headers = headers; }
    public string Uri { get; set; }
    public string Method { get; set; }
    public CoreWebView2HttpRequestHeaders Headers { get; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string? headers)
    {
        Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase;
        Headers.Store.Parse(headers);
    }
    public Stream? Content { get; set; }
    public CoreWebView2HttpResponseHeaders Headers { get; } = new();
    public string ReasonPhrase { get; set; }
    public int StatusCode { get; set; }
}

public class CoreWebView2WebResourceResponseView
{
    readonly byte[]? body;
    internal CoreWebView2WebResourceResponseView(int status, string reason, CoreWebView2HttpResponseHeaders headers, byte[]? body)
    { StatusCode = status; ReasonPhrase = reason; Headers = headers; this.body = body; }
    public CoreWebView2HttpResponseHeaders Headers { get; }
    public int StatusCode { get; }
    public string ReasonPhrase { get; }
    /// <summary>The response body; null for a response that became a download.</summary>
    public Task<Stream?> GetContentAsync() => Task.FromResult<Stream?>(body is null ? null : new MemoryStream(body, false));
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool redirected, ulong id)
    { Uri = uri; IsRedirected = redirected; NavigationId = id; }
    public string Uri { get; }
    public bool IsRedirected { get; }
    public bool IsUserInitiated => false;
    public ulong NavigationId { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool success, ulong id, CoreWebView2WebErrorStatus status, int httpStatus)
    { IsSuccess = success; NavigationId = id; WebErrorStatus = status; HttpStatusCode = httpStatus; }
    public bool IsSuccess { get; }
    public ulong NavigationId { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    public int HttpStatusCode { get; }
}

public class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) => IsNewDocument = isNewDocument;
    public bool IsNewDocument { get; }
}

public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
{
    internal CoreWebView2DOMContentLoadedEventArgs(ulong id) => NavigationId = id;
    public ulong NavigationId { get; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal readonly Deferrals Deferrals = new();
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request,
        CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kind)
    { Request = request; ResourceContext = context; RequestedSourceKind = kind; }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceContext ResourceContext { get; }
    public CoreWebView2WebResourceRequestSourceKinds RequestedSourceKind { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
    public CoreWebView2Deferral GetDeferral() => Deferrals.Take();
}

public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceResponseView response)
    { Request = request; Response = response; }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponseView Response { get; }
}

public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
{
    internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string json) => ParameterObjectAsJson = json;
    public string ParameterObjectAsJson { get; }
    public string SessionId => "";
}

public class CoreWebView2DevToolsProtocolEventReceiver
{
    internal CoreWebView2DevToolsProtocolEventReceiver() { }
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;
    internal bool Listened => DevToolsProtocolEventReceived is not null;
    internal void Raise(string json) => DevToolsProtocolEventReceived?.Invoke(this, new(json));
}

public class CoreWebView2FindOptions
{
    internal CoreWebView2FindOptions() { }
    public string FindTerm { get; set; } = "";
    public bool IsCaseSensitive { get; set; }
    public bool ShouldHighlightAllMatches { get; set; } = true;
    public bool ShouldMatchWord { get; set; }
    public bool SuppressDefaultFindDialog { get; set; }
}

public class CoreWebView2Cookie
{
    internal readonly System.Net.Cookie Inner;
    internal CoreWebView2Cookie(System.Net.Cookie inner) => Inner = inner;
    public string Name => Inner.Name;
    public string Value => Inner.Value;
    public string Domain => Inner.Domain;
    public string Path => Inner.Path;
}

// The following exist so handlers can be written; with no renderer they are never raised.
public class CoreWebView2ContextMenuItem
{
    internal CoreWebView2ContextMenuItem(string label, CoreWebView2ContextMenuItemKind kind) { Label = label; Kind = kind; }
    public string Name => "";
    internal string Label { get; }
    internal CoreWebView2ContextMenuItemKind Kind { get; }
#pragma warning disable CS0067
    public event EventHandler<object>? CustomItemSelected;
#pragma warning restore CS0067
}

public class CoreWebView2ContextMenuTarget
{
    internal CoreWebView2ContextMenuTarget() { }
    public CoreWebView2ContextMenuTargetKind Kind => CoreWebView2ContextMenuTargetKind.Page;
    public bool HasSourceUri => false;
    public string SourceUri => "";
}

public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
{
    internal CoreWebView2ContextMenuRequestedEventArgs() { }
    public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
    public CoreWebView2ContextMenuTarget ContextMenuTarget { get; } = new();
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    readonly Deferrals deferrals = new();
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool IsUserInitiated => false;
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
    public CoreWebView2Deferral GetDeferral() => deferrals.Take();
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    readonly Deferrals deferrals = new();
    internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }
    public string Uri { get; }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public CoreWebView2PermissionState State { get; set; }
    public bool SavesInProfile { get; set; } = true;
    public CoreWebView2Deferral GetDeferral() => deferrals.Take();
}

public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
{
    readonly Deferrals deferrals = new();
    internal CoreWebView2LaunchingExternalUriSchemeEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
    public CoreWebView2Deferral GetDeferral() => deferrals.Take();
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
{
    internal CoreWebView2AcceleratorKeyPressedEventArgs(CoreWebView2KeyEventKind kind, uint key) { KeyEventKind = kind; VirtualKey = key; }
    public CoreWebView2KeyEventKind KeyEventKind { get; }
    public uint VirtualKey { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
{
    internal CoreWebView2ServerCertificateErrorDetectedEventArgs() { }
    public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
}

public class CoreWebView2BasicAuthenticationResponse
{
    internal CoreWebView2BasicAuthenticationResponse() { }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
}

public class CoreWebView2BasicAuthenticationRequestedEventArgs : EventArgs
{
    internal CoreWebView2BasicAuthenticationRequestedEventArgs(string uri, string challenge) { Uri = uri; Challenge = challenge; }
    public string Uri { get; }
    public string Challenge { get; }
    public CoreWebView2BasicAuthenticationResponse Response { get; } = new();
    public bool Cancel { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
}

public class CoreWebView2FrameCreatedEventArgs : EventArgs
{
    internal CoreWebView2FrameCreatedEventArgs(CoreWebView2Frame frame) => Frame = frame;
    public CoreWebView2Frame Frame { get; }
}

/// <summary>An iframe. This stand-in loads no iframes, so none is created; the members exist for handlers.</summary>
public class CoreWebView2Frame
{
    internal CoreWebView2Frame() { }
#pragma warning disable CS0067
    public event EventHandler<object>? Destroyed;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs>? DOMContentLoaded;
#pragma warning restore CS0067
    /// <summary>There is no script engine: a script yields no value.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
}
