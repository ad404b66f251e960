// Stand-in for the Microsoft Edge WebView2 runtime off Windows; it renders nothing.
// This file: options, settings, deferrals, headers, requests/responses and event-args types.
using System.Collections;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
    /// <summary>Only the language is used (Accept-Language); browser arguments, such as a proxy, have no effect here.</summary>
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null,
        string? targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        => Language = language;
    internal string? Language { get; }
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

/// <summary>The deferrals taken on one event: done once the raise and every deferral have completed.</summary>
internal sealed class Deferrals
{
    int pending = 1;
    readonly TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public CoreWebView2Deferral Take() { Interlocked.Increment(ref pending); return new(this); }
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

/// <summary>Ordered header pairs; names compare case-insensitively, repeated names join with ", ".</summary>
internal sealed class HeaderStore
{
    readonly List<KeyValuePair<string, string>> items = [];
    public void Add(string name, string value) { lock (items) items.Add(new(name, value)); }
    public void Set(string name, string value) { lock (items) { items.RemoveAll(h => Same(h.Key, name)); items.Add(new(name, value)); } }
    public bool Contains(string name) { lock (items) return items.Exists(h => Same(h.Key, name)); }
    public string? Get(string name)
    {
        lock (items) return items.Exists(h => Same(h.Key, name)) ? string.Join(", ", items.Where(h => Same(h.Key, name)).Select(h => h.Value)) : null;
    }
    public CoreWebView2HttpHeadersCollectionIterator Iterate() { lock (items) return new(items); }
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public class CoreWebView2HttpRequestHeaders : IEnumerable<KeyValuePair<string, string>>
{
    internal readonly HeaderStore Store = new();
    internal CoreWebView2HttpRequestHeaders() { }
    public bool Contains(string name) => Store.Contains(name);
    public string? GetHeader(string name) => Store.Get(name);
    public CoreWebView2HttpHeadersCollectionIterator GetEnumerator() => Store.Iterate();
    IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CoreWebView2HttpResponseHeaders : IEnumerable<KeyValuePair<string, string>>
{
    internal readonly HeaderStore Store = new();
    internal CoreWebView2HttpResponseHeaders(IEnumerable<KeyValuePair<string, string>>? items = null) { foreach (var h in items ?? []) Store.Add(h.Key, h.Value); }
    public bool Contains(string name) => Store.Contains(name);
    public string? GetHeader(string name) => Store.Get(name);
    public CoreWebView2HttpHeadersCollectionIterator GetEnumerator() => Store.Iterate();
    IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri, CoreWebView2HttpRequestHeaders headers) { Uri = uri; Headers = headers; }
    public string Uri { get; set; }
    public string Method { get; set; } = "GET";
    public CoreWebView2HttpRequestHeaders Headers { get; }
}

public class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string? headers)
    {
        Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase;
        foreach (string line in (headers ?? "").Split('\n'))
            if (line.IndexOf(':') is > 0 and var colon) Headers.Store.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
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
    /// <summary>The body; null for a response that became a download.</summary>
    public Task<Stream?> GetContentAsync() => Task.FromResult<Stream?>(body is null ? null : new MemoryStream(body, false));
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, bool redirected, ulong id) { Uri = uri; IsRedirected = redirected; NavigationId = id; }
    public string Uri { get; }
    public bool IsRedirected { get; }
    /// <summary>
    /// Fixed to false. The WebView2 runtime gives true for navigations the user started, such as
    /// clicking a link.
    /// </summary>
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
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
    { Request = request; ResourceContext = context; }
    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceContext ResourceContext { get; }
    /// <summary>Always Document: every request here is issued by the page's document.</summary>
    public CoreWebView2WebResourceRequestSourceKinds RequestedSourceKind => CoreWebView2WebResourceRequestSourceKinds.Document;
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

// Below: members of events that a WebView which draws nothing and runs no script never raises.
#pragma warning disable CS0067
public class CoreWebView2ContextMenuItem { internal CoreWebView2ContextMenuItem() { } public string Name => ""; public event EventHandler<object>? CustomItemSelected; }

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
    internal CoreWebView2NewWindowRequestedEventArgs() { }
    public string Uri => "";
    public bool IsUserInitiated => false;
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
    /// <summary>
    /// The deferral belongs to a Deferrals that nothing waits on, so completing it has no effect.
    /// In the WebView2 runtime, the event's outcome is held back until its deferral completes.
    /// </summary>
    public CoreWebView2Deferral GetDeferral() => new Deferrals().Take();
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs() { }
    public string Uri => "";
    public CoreWebView2PermissionKind PermissionKind => default;
    public CoreWebView2PermissionState State { get; set; }
    public bool SavesInProfile { get; set; } = true;
    public CoreWebView2Deferral GetDeferral() => new Deferrals().Take();
}

public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
{
    internal CoreWebView2LaunchingExternalUriSchemeEventArgs() { }
    public string Uri => "";
    public bool Cancel { get; set; }
    public CoreWebView2Deferral GetDeferral() => new Deferrals().Take();
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{ internal CoreWebView2ProcessFailedEventArgs() { } public CoreWebView2ProcessFailedKind ProcessFailedKind => default; }

public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
{
    internal CoreWebView2AcceleratorKeyPressedEventArgs() { }
    public CoreWebView2KeyEventKind KeyEventKind => default;
    public uint VirtualKey => 0;
    public bool Handled { get; set; }
}

public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
{ internal CoreWebView2ServerCertificateErrorDetectedEventArgs() { } public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default; }

public class CoreWebView2BasicAuthenticationResponse
{ internal CoreWebView2BasicAuthenticationResponse() { } public string UserName { get; set; } = ""; public string Password { get; set; } = ""; }

public class CoreWebView2BasicAuthenticationRequestedEventArgs : EventArgs
{
    internal CoreWebView2BasicAuthenticationRequestedEventArgs() { }
    public string Uri => "";
    public string Challenge => "";
    public CoreWebView2BasicAuthenticationResponse Response { get; } = new();
    public bool Cancel { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{ internal CoreWebView2WebMessageReceivedEventArgs() { } public string Source => ""; public string WebMessageAsJson => "null"; }

public class CoreWebView2FrameCreatedEventArgs : EventArgs
{ internal CoreWebView2FrameCreatedEventArgs() { } public CoreWebView2Frame Frame { get; } = new(); }

/// <summary>An iframe. Iframes are not loaded here, so none is created; the members exist for handlers.</summary>
public class CoreWebView2Frame
{
    internal CoreWebView2Frame() { }
    public event EventHandler<object>? Destroyed;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs>? DOMContentLoaded;
    /// <summary>
    /// The javaScript argument is ignored and the result is always "null". The WebView2 runtime
    /// runs the script in the frame and gives its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null"); // no script engine
}
#pragma warning restore CS0067
