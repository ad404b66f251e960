// Stand-in for the Microsoft Edge WebView2 runtime off Windows; it renders nothing.
// This file: fetching over HTTP(S) and file:, failures as WebErrorStatus, and reading what a document says.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using S = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core;

/// <summary>A response whose body has not been read yet.</summary>
internal sealed class Fetched(int status, string reason, IEnumerable<KeyValuePair<string, string>> headers, Stream body, long? length = null)
{
    public readonly int Status = status;
    public readonly string Reason = reason;
    public readonly CoreWebView2HttpResponseHeaders Headers = new(headers);
    public readonly Stream Body = body;
    public readonly long? Length = length;
    public bool FromNetwork;
    public string? Header(string name) => Headers.GetHeader(name);
}

/// <summary>A loaded document: title, visible text, icon link and the sub-resources it names.</summary>
internal sealed record Page(string Url, int Status, byte[]? Body, string Title, string Text, string? Icon,
    List<(string Url, CoreWebView2WebResourceContext Context, string Type)> Resources)
{
    public static Page Empty(string url) => new(url, 0, null, "", "", null, []);
}

internal static class Net
{
    const RegexOptions Markup = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled;
    static readonly Regex Title = new(@"<title\b[^>]*>(.*?)</title\s*>", Markup);
    static readonly Regex Tags = new(@"<!--.*?-->|<(script|style)\b([^>]*)>.*?</\1\s*>|<(img|iframe|link|base)\b([^>]*)>", Markup);
    static readonly Regex Attribute = new(@"([^\s=/>""']+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?", RegexOptions.Compiled);
    static readonly Regex Hidden = new(@"<!--.*?-->|<(script|style|title|noscript|template|head)\b[^>]*>.*?</\1\s*>", Markup);
    static readonly Regex Inline = new(@"</?(?:a|abbr|b|bdi|bdo|cite|code|data|del|dfn|em|font|i|ins|kbd|mark|q|s|samp|small|span|strong|sub|sup|time|u|var|wbr)\b[^>]*>", Markup);
    static readonly Regex Space = new(@"\s+", RegexOptions.Compiled);

    public static bool IsHttp(string url) => Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase);
    public static bool IsFile(string url) => url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
    public static string WithoutFragment(string url) => url.Split('#')[0];
    public static string MediaType(string? contentType) => (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();

    /// <summary>GET with the profile's client and cookies (redirects are the caller's), or a file; offset asks for a range.</summary>
    public static async Task<Fetched> FetchAsync(CoreWebView2Profile profile, string url, CoreWebView2HttpRequestHeaders headers, long offset, CancellationToken ct)
    {
        var uri = new Uri(url);
        if (uri.IsFile)
        {
            var file = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true);
            file.Seek(Math.Min(offset, file.Length), SeekOrigin.Begin);
            string type = Path.GetExtension(uri.LocalPath).ToLowerInvariant() switch
            {
                ".html" or ".htm" => "text/html", ".xhtml" => "application/xhtml+xml", ".txt" => "text/plain", _ => "application/octet-stream"
            };
            return new(offset > 0 ? 206 : 200, "OK", [new("Content-Type", type)], file, file.Length - file.Position);
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        foreach (var h in headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        var response = await profile.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        var received = response.Headers.Concat(response.Content.Headers).SelectMany(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)
            ? h.Value.Select(v => KeyValuePair.Create(h.Key, v)) : [KeyValuePair.Create(h.Key, string.Join(", ", h.Value))]);
        return new((int)response.StatusCode, response.ReasonPhrase ?? "", received,
            await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), response.Content.Headers.ContentLength) { FromNetwork = true };
    }

    public static async Task<byte[]> ReadAllAsync(Stream body, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        await using (body) await body.CopyToAsync(buffer, ct).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <summary>The WebErrorStatus the runtime reports for a load that failed with this exception.</summary>
    public static S ErrorOf(Exception e, CoreWebView2Profile profile, string url)
    {
        var socket = e.InnerException as SocketException ?? e.InnerException?.InnerException as SocketException;
        return (e as HttpRequestException)?.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => S.HostNameNotResolved,
            HttpRequestError.SecureConnectionError => profile.Tls.TryGetValue(new Uri(url).Host, out var tls) && tls.Error is { } bad ? bad : S.ConnectionAborted,
            HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse => S.ErrorHttpInvalidServerResponse,
            _ when socket is not null => socket.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => S.HostNameNotResolved,
                SocketError.ConnectionReset => S.ConnectionReset,
                SocketError.ConnectionAborted or SocketError.Shutdown => S.ConnectionAborted,
                SocketError.TimedOut => S.Timeout,
                SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.NetworkDown => S.ServerUnreachable,
                _ => S.CannotConnect
            },
            HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError => S.CannotConnect,
            _ => e is TaskCanceledException or TimeoutException ? S.Timeout
                : e is HttpRequestException or IOException and not (FileNotFoundException or DirectoryNotFoundException) ? S.ConnectionAborted : S.Unknown
        };
    }

    /// <summary>
    /// Title, visible text and sub-resources come from regular expressions over the markup, and no
    /// script runs, unlike the WebView2 runtime, which builds a DOM and runs the page's scripts.
    /// </summary>
    public static Page Parse(string url, int status, byte[] body, string? contentType)
    {
        // The charset of Content-Type, else UTF-8 (a byte-order mark wins).
        Encoding encoding = Encoding.UTF8;
        try { if (Regex.Match(contentType ?? "", @"charset=""?([\w.:-]+)", RegexOptions.IgnoreCase) is { Success: true } m) encoding = Encoding.GetEncoding(m.Groups[1].Value); }
        catch (ArgumentException) { encoding = Encoding.Latin1; }
        string text = new StreamReader(new MemoryStream(body), encoding, true).ReadToEnd();
        if (MediaType(contentType) == "text/plain") return new(url, status, body, "", Space.Replace(text, " ").Trim(), null, []);
        var baseUri = new Uri(url);
        string? icon = null;
        var resources = new List<(string, CoreWebView2WebResourceContext, string)>();
        foreach (Match tag in Tags.Matches(text))
        {
            bool script = tag.Groups[1].Success;
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match a in Attribute.Matches(tag.Groups[script ? 2 : 4].Value))
                attributes.TryAdd(a.Groups[1].Value, WebUtility.HtmlDecode(a.Groups[2].Value + a.Groups[3].Value + a.Groups[4].Value).Trim());
            string[] rel = attributes.GetValueOrDefault("rel", "").ToLowerInvariant().Split(' ');
            string? Resolve(string name) => attributes.TryGetValue(name, out var v) && v.Length > 0 && Uri.TryCreate(baseUri, v, out var u)
                && u.Scheme is "http" or "https" or "file" ? u.AbsoluteUri : null;
            switch (tag.Groups[script ? 1 : 3].Value.ToLowerInvariant())
            {
                case "base" when Resolve("href") is { } href: baseUri = new Uri(href); break;
                case "img" when Resolve("src") is { } src: resources.Add((src, CoreWebView2WebResourceContext.Image, "Image")); break;
                case "script" when Resolve("src") is { } src: resources.Add((src, CoreWebView2WebResourceContext.Script, "Script")); break;
                case "iframe" when Resolve("src") is { } src: resources.Add((src, CoreWebView2WebResourceContext.Document, "Document")); break;
                case "link" when rel.Contains("stylesheet") && Resolve("href") is { } href: resources.Add((href, CoreWebView2WebResourceContext.Stylesheet, "Stylesheet")); break;
                case "link" when rel.Contains("icon"): icon ??= Resolve("href"); break;
            }
        }
        string Clean(string html) => Space.Replace(WebUtility.HtmlDecode(html).Replace('\u00A0', ' '), " ").Trim();
        var title = Title.Match(text);
        string visible = Regex.Replace(Inline.Replace(Hidden.Replace(text, " "), ""), "<[^>]*>", " ");
        return new(url, status, body, title.Success ? Clean(title.Groups[1].Value) : "", Clean(visible), icon, resources);
    }

    /// <summary>Matches of the find term in the visible text, as find in page counts them.</summary>
    public static int Count(string text, CoreWebView2FindOptions options)
    {
        string term = Space.Replace(options.FindTerm ?? "", " ");
        var comparison = options.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        bool Edge(int i) => i < 0 || i >= text.Length || !char.IsLetterOrDigit(text[i]);
        int count = 0;
        for (int i = term.Trim().Length == 0 ? -1 : text.IndexOf(term, comparison); i >= 0; i = text.IndexOf(term, i, comparison))
            if (!options.ShouldMatchWord || Edge(i - 1) && Edge(i + term.Length)) { count++; i += term.Length; }
            else i++;
        return count;
    }

    /// <summary>Where a download goes by default: the folder plus the Content-Disposition name, else the URL's; made unique.</summary>
    public static string DownloadPath(string folder, Fetched response, string url)
    {
        string? name = null;
        try { var d = ContentDispositionHeaderValue.Parse(response.Header("Content-Disposition") ?? ""); name = (d.FileNameStar ?? d.FileName)?.Trim('"'); }
        catch (FormatException) { }
        name = string.Concat(Path.GetFileName((name ?? Uri.UnescapeDataString(new Uri(url).Segments[^1])).Replace('\\', '/'))
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim(' ', '.');
        if (name.Length == 0) name = "download";
        string path = Path.Combine(folder, name);
        for (int n = 1; File.Exists(path); n++) path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        return path;
    }
}
