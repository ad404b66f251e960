/*
 * Resolve turns address-bar text into an address by checks run in a fixed order. Empty text opens
 * slate:newtab, slate: pages are lowercased, and text with a space goes to search. Absolute
 * addresses that carry an explicit scheme are kept as typed. Anything else is retried as an http
 * address: localhost and IP hosts stay on http, and dotted names with an all-letter last label get
 * https. Everything left over becomes a search. CommandLineUrls turns existing files and http,
 * https or file arguments into absolute URIs and drops the rest.
 */
using System.Net;
using System.Text.RegularExpressions;
using SlateBrowser.Models;

namespace SlateBrowser.Services;

/// <summary>Turns what is typed into the address bar into an address.</summary>
public static partial class NavigationService
{
    [GeneratedRegex(@"^[^\s/:?#]+:\d{1,5}([/?#]|$)")]
    private static partial Regex HostWithPort();

    /// <summary>
    /// Every engine other than DuckDuckGo uses the second base. The query is escaped, so "a
    /// b&amp;c" becomes "a%20b%26c".
    /// </summary>
    static string SearchUrl(string query, SearchEngine engine) => (engine switch
    {
        SearchEngine.DuckDuckGo => "https://duckduckgo.com/?q=",
        _ => "https://search.example/search?q="
    }) + Uri.EscapeDataString(query);

    public static string Resolve(string input, SearchEngine engine)
    {
        string text = input.Trim();
        if (text.Length == 0) return "slate:newtab";
        if (InternalPages.IsInternal(text)) return text.ToLowerInvariant();
        if (text.Contains(' ')) return SearchUrl(text, engine);
        if (!HostWithPort().IsMatch(text) && Uri.TryCreate(text, UriKind.Absolute, out var absolute) &&
            (text.Contains("://") || absolute.Scheme is not ("http" or "https")))
            return text;
        if (!Uri.TryCreate("http://" + text, UriKind.Absolute, out var uri)) return SearchUrl(text, engine);
        string host = uri.IdnHost;
        bool local = host == "localhost" || IPAddress.TryParse(host, out _);
        if (local) return uri.AbsoluteUri;
        if (host.Contains('.') && Uri.CheckHostName(host) == UriHostNameType.Dns && !host.EndsWith('.') &&
            host[(host.LastIndexOf('.') + 1)..].All(char.IsLetter))
            return "https://" + text;
        return SearchUrl(text, engine);
    }

    /// <summary>The web addresses and files named on the command line.</summary>
    public static string[] CommandLineUrls(string[] args) => args
        .Where(a => !a.StartsWith("--", StringComparison.Ordinal))
        .Select(a => File.Exists(a) ? new Uri(Path.GetFullPath(a)).AbsoluteUri
            : Uri.TryCreate(a, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "file" ? uri.AbsoluteUri : null)
        .OfType<string>().ToArray();
}
