// Stand-in for the Microsoft Edge WebView2 runtime off Windows; it renders nothing.
// This file: fetching over HTTP(S) and file:, mapping failures to WebErrorStatus, reading HTML, favicons to PNG.
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using S = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core;

/// <summary>A response whose body has not been read yet.</summary>
internal sealed class Fetched : IDisposable
{
    public int Status = 200;
    public string Reason = "OK";
    public readonly CoreWebView2HttpResponseHeaders Headers = new();
    public Stream Body = Stream.Null;
    public long? Length;
    public HttpResponseMessage? Owner;
    public bool Cacheable;
    public string? Header(string name) => Headers.GetHeader(name);
    public void Dispose() { Body.Dispose(); Owner?.Dispose(); }

    public static Fetched From(int status, string reason, IEnumerable<KeyValuePair<string, string>> headers, Stream body)
    {
        var f = new Fetched { Status = status, Reason = reason, Body = body };
        foreach (var h in headers) f.Headers.Store.Add(h.Key, h.Value);
        return f;
    }
}

/// <summary>A loaded document as this stand-in understands it.</summary>
internal sealed record Page(string Url, int Status, byte[]? Body, string Title, string Text, string? Icon,
    List<(string Url, CoreWebView2WebResourceContext Context, string Type)> Resources)
{
    public static Page Empty(string url) => new(url, 0, null, "", "", null, []);
}

internal static class Net
{
    const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled;
    static readonly Regex TitleTag = new(@"<title\b[^>]*>(.*?)</title\s*>", Html);
    static readonly Regex Tokens = new(@"<!--.*?-->|<(script|style)\b([^>]*)>.*?</\1\s*>|<(img|iframe|link|base)\b([^>]*)>", Html);
    static readonly Regex Attributes = new(@"([^\s=/>""']+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?", RegexOptions.Compiled);
    static readonly Regex Hidden = new(@"<!--.*?-->|<(script|style|title|noscript|template|head)\b[^>]*>.*?</\1\s*>", Html);
    static readonly Regex InlineTag = new(@"</?(?:a|abbr|b|bdi|bdo|cite|code|data|del|dfn|em|font|i|ins|kbd|mark|q|s|samp|small|span|strong|sub|sup|time|u|var|wbr)\b[^>]*>", Html);
    static readonly Regex AnyTag = new(@"<[^>]*>", RegexOptions.Compiled);
    static readonly Regex Space = new(@"\s+", RegexOptions.Compiled);

    public static bool IsHttp(string url) => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    public static string WithoutFragment(string url) => url.Split('#')[0];
    public static string MediaType(string? contentType) => (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();

    /// <summary>GET over the profile's client (no automatic redirects) or from the file system; offset asks for a range.</summary>
    public static async Task<Fetched> FetchAsync(CoreWebView2Profile profile, string url, CoreWebView2HttpRequestHeaders? headers, long offset, CancellationToken ct)
    {
        var uri = new Uri(url);
        if (uri.IsFile) return OpenFile(uri.LocalPath, offset);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        foreach (var h in (IEnumerable<KeyValuePair<string, string>>?)headers ?? []) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        var response = await profile.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        var f = new Fetched { Status = (int)response.StatusCode, Reason = response.ReasonPhrase ?? "", Owner = response, Cacheable = true };
        foreach (var h in response.Headers.Concat(response.Content.Headers))
            if (h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)) foreach (string v in h.Value) f.Headers.Store.Add(h.Key, v);
            else f.Headers.Store.Add(h.Key, string.Join(", ", h.Value));
        f.Length = response.Content.Headers.ContentLength;
        f.Body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        if (f.Headers.Contains("Set-Cookie")) profile.SaveCookies();
        return f;
    }

    static Fetched OpenFile(string path, long offset)
    {
        if (Directory.Exists(path))
        {
            var list = new StringBuilder($"<!DOCTYPE html><title>Index of {WebUtility.HtmlEncode(path)}</title><h1>Index of {WebUtility.HtmlEncode(path)}</h1><ul>");
            foreach (string entry in Directory.EnumerateFileSystemEntries(path).Order())
                list.Append($"<li><a href=\"{Uri.EscapeDataString(Path.GetFileName(entry))}{(Directory.Exists(entry) ? "/" : "")}\">{WebUtility.HtmlEncode(Path.GetFileName(entry))}</a>");
            byte[] html = Encoding.UTF8.GetBytes(list.Append("</ul>").ToString());
            return Fetched.From(200, "OK", [new("Content-Type", "text/html; charset=utf-8")], new MemoryStream(html));
        }
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, true);
        if (offset > 0) file.Seek(Math.Min(offset, file.Length), SeekOrigin.Begin);
        string type = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" or ".htm" or ".shtml" => "text/html",
            ".xhtml" or ".xht" => "application/xhtml+xml",
            ".txt" or ".text" or ".log" => "text/plain",
            _ => "application/octet-stream"
        };
        var f = Fetched.From(offset > 0 ? 206 : 200, offset > 0 ? "Partial Content" : "OK", [new("Content-Type", type)], file);
        f.Length = file.Length - file.Position;
        f.Headers.Store.Add("Content-Length", f.Length.ToString()!);
        return f;
    }

    public static async Task<byte[]> ReadAllAsync(Stream body, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        await body.CopyToAsync(buffer, ct).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <summary>The WebErrorStatus the runtime reports for a failed load.</summary>
    public static S ErrorOf(Exception e, CoreWebView2Profile profile, string url)
    {
        if (e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
            return profile.Tls.TryGetValue(new Uri(url).Host, out var tls) && tls.Error is { } certificate ? certificate : S.ConnectionAborted;
        if (e is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }) return S.HostNameNotResolved;
        for (Exception? inner = e; inner is not null; inner = inner.InnerException)
            if (inner is SocketException socket)
                return socket.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => S.HostNameNotResolved,
                    SocketError.ConnectionReset => S.ConnectionReset,
                    SocketError.ConnectionAborted or SocketError.Shutdown => S.ConnectionAborted,
                    SocketError.TimedOut => S.Timeout,
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.NetworkDown => S.ServerUnreachable,
                    _ => S.CannotConnect
                };
        return e switch
        {
            HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError } => S.CannotConnect,
            HttpRequestException { HttpRequestError: HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse } => S.ErrorHttpInvalidServerResponse,
            HttpRequestException { HttpRequestError: HttpRequestError.ResponseEnded } => S.ConnectionAborted,
            TaskCanceledException or TimeoutException => S.Timeout,
            IOException and not (FileNotFoundException or DirectoryNotFoundException) => S.ConnectionAborted,
            _ => S.Unknown
        };
    }

    /// <summary>Reads a document: title, visible text, icon link and the sub-resources it names.</summary>
    public static Page Parse(string url, int status, byte[] body, string? contentType)
    {
        string text = Decode(body, contentType);
        if (MediaType(contentType) == "text/plain") return new(url, status, body, "", Space.Replace(text, " ").Trim(), null, []);
        var title = TitleTag.Match(text);
        var baseUri = new Uri(url);
        string? icon = null;
        var resources = new List<(string, CoreWebView2WebResourceContext, string)>();
        foreach (Match token in Tokens.Matches(text))
        {
            string tag = (token.Groups[1].Success ? token.Groups[1].Value : token.Groups[3].Value).ToLowerInvariant();
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match a in Attributes.Matches(token.Groups[1].Success ? token.Groups[2].Value : token.Groups[4].Value))
                attributes.TryAdd(a.Groups[1].Value, WebUtility.HtmlDecode(a.Groups[2].Value + a.Groups[3].Value + a.Groups[4].Value).Trim());
            string rel = attributes.GetValueOrDefault("rel", "").ToLowerInvariant();
            string? Resolve(string name) =>
                attributes.TryGetValue(name, out var v) && v.Length > 0 && Uri.TryCreate(baseUri, v, out var u)
                && u.Scheme is "http" or "https" or "file" ? u.AbsoluteUri : null;
            switch (tag)
            {
                case "base" when Resolve("href") is { } b: baseUri = new Uri(b); break;
                case "img" when Resolve("src") is { } src: resources.Add((src, CoreWebView2WebResourceContext.Image, "Image")); break;
                case "script" when Resolve("src") is { } src: resources.Add((src, CoreWebView2WebResourceContext.Script, "Script")); break;
                case "iframe" when Resolve("src") is { } src: resources.Add((src, CoreWebView2WebResourceContext.Document, "Document")); break;
                case "link" when rel.Split(' ').Contains("stylesheet") && Resolve("href") is { } href:
                    resources.Add((href, CoreWebView2WebResourceContext.Stylesheet, "Stylesheet")); break;
                case "link" when rel.Split(' ').Contains("icon") && icon is null: icon = Resolve("href"); break;
            }
        }
        string visible = Hidden.Replace(text, " ");
        visible = AnyTag.Replace(InlineTag.Replace(visible, ""), " ");
        visible = Space.Replace(WebUtility.HtmlDecode(visible).Replace('\u00A0', ' '), " ").Trim();
        string pageTitle = title.Success ? Space.Replace(WebUtility.HtmlDecode(title.Groups[1].Value), " ").Trim() : "";
        return new(url, status, body, pageTitle, visible, icon, resources);
    }

    static string Decode(byte[] body, string? contentType)
    {
        string? charset = Regex.Match(contentType ?? "", @"charset\s*=\s*[""']?([\w.:-]+)", RegexOptions.IgnoreCase).Groups[1].Value;
        if (charset.Length == 0)
            charset = Regex.Match(Encoding.ASCII.GetString(body, 0, Math.Min(body.Length, 2048)),
                @"<meta[^>]+charset\s*=\s*[""']?([\w.:-]+)", RegexOptions.IgnoreCase).Groups[1].Value;
        Encoding encoding;
        try { encoding = charset.Length > 0 ? Encoding.GetEncoding(charset) : Encoding.UTF8; }
        catch (ArgumentException) { encoding = charset.Contains("1252") || charset.Contains("8859") ? Encoding.Latin1 : Encoding.UTF8; }
        using var reader = new StreamReader(new MemoryStream(body), encoding, true);
        return reader.ReadToEnd();
    }

    /// <summary>Counts the term in visible text as find-in-page would.</summary>
    public static int Count(string text, CoreWebView2FindOptions options)
    {
        string term = Space.Replace(options.FindTerm ?? "", " ");
        if (term.Trim().Length == 0) return 0;
        var comparison = options.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        bool Edge(int i) => i < 0 || i >= text.Length || !char.IsLetterOrDigit(text[i]);
        int count = 0;
        for (int i = text.IndexOf(term, comparison); i >= 0; i = text.IndexOf(term, i, comparison))
            if (!options.ShouldMatchWord || Edge(i - 1) && Edge(i + term.Length)) { count++; i += term.Length; }
            else i++;
        return count;
    }

    /// <summary>A file name for a download: Content-Disposition, else the URL's last segment; unique in its folder.</summary>
    public static string DownloadPath(string folder, Fetched response, string url)
    {
        string? name = null;
        try
        {
            var disposition = ContentDispositionHeaderValue.Parse(response.Header("Content-Disposition") ?? "");
            name = (disposition.FileNameStar ?? disposition.FileName)?.Trim('"');
        }
        catch (FormatException) { }
        if (string.IsNullOrWhiteSpace(name)) name = Uri.UnescapeDataString(new Uri(url).Segments[^1]);
        name = string.Concat(Path.GetFileName(name.Replace('\\', '/')).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        if (name.Length == 0 || name is "." or "..") name = "download";
        string path = Path.Combine(folder, name);
        for (int n = 1; File.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        return path;
    }

    /// <summary>Favicon bytes as PNG: PNG as is, an ICO's best PNG or 32/24-bit bitmap image re-encoded; anything else unchanged.</summary>
    public static byte[] ToPng(byte[] data)
    {
        if (data.Length < 22 || data[0] != 0 || data[1] != 0 || data[2] != 1 || data[3] != 0) return data;
        int best = -1, bestSize = 0;
        for (int i = 0; i < BitConverter.ToUInt16(data, 4) && 6 + 16 * i + 16 <= data.Length; i++)
        {
            int size = data[6 + 16 * i] == 0 ? 256 : data[6 + 16 * i];
            if (size > bestSize) { best = i; bestSize = size; }
        }
        if (best < 0) return data;
        int length = BitConverter.ToInt32(data, 6 + 16 * best + 8), offset = BitConverter.ToInt32(data, 6 + 16 * best + 12);
        if (offset < 0 || length < 40 || offset + length > data.Length) return data;
        var image = data.AsSpan(offset, length);
        if (image[0] == 0x89 && image[1] == (byte)'P') return image.ToArray();
        int width = BitConverter.ToInt32(image[4..]), height = BitConverter.ToInt32(image[8..]) / 2, bits = BitConverter.ToUInt16(image[14..]);
        int headerSize = BitConverter.ToInt32(image), stride = (width * bits / 8 + 3) & ~3;
        if (bits is not (32 or 24) || width <= 0 || height <= 0 || headerSize + stride * height > length) return data;
        var rgba = new byte[height * (1 + width * 4)];
        for (int y = 0; y < height; y++)
        {
            var row = image.Slice(headerSize + stride * (height - 1 - y), stride);
            for (int x = 0; x < width; x++)
            {
                int o = y * (1 + width * 4) + 1 + x * 4, p = x * bits / 8;
                rgba[o] = row[p + 2]; rgba[o + 1] = row[p + 1]; rgba[o + 2] = row[p]; rgba[o + 3] = bits == 32 ? row[p + 3] : (byte)255;
            }
        }
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 6; // 8-bit RGBA
        Chunk(png, "IHDR", header);
        using (var packed = new MemoryStream())
        {
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(rgba);
            Chunk(png, "IDAT", packed.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] content)
    {
        var block = new byte[content.Length + 12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(block, content.Length);
        Encoding.ASCII.GetBytes(type, block.AsSpan(4));
        content.CopyTo(block, 8);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in block.AsSpan(4, content.Length + 4))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(content.Length + 8), ~crc);
        png.Write(block);
    }
}
