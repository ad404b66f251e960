using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SlateBrowser.Models;

namespace SlateBrowser.Services;

/// <summary>Reads and writes the Netscape bookmark HTML that browsers import and export.</summary>
public static partial class BookmarkTransfer
{
    [GeneratedRegex(@"<(?<close>/?)dl\b[^>]*>|<h3\b(?<attributes>[^>]*)>(?<folder>.*?)</h3\s*>|<a\b(?<attributes>[^>]*)>(?<title>.*?)</a\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Token();

    [GeneratedRegex(@"\bhref\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase)]
    private static partial Regex Href();

    [GeneratedRegex(@"\bpersonal_toolbar_folder\s*=\s*[""']?true", RegexOptions.IgnoreCase)]
    private static partial Regex Toolbar();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tag();

    private static string Text(string html) => WebUtility.HtmlDecode(Tag().Replace(html, "")).Trim();

    /// <summary>How the bookmarks bar and the export show bookmarks: each link without a folder on its own, and each folder name once —
    /// at its folder entry (Head has an empty Url), or at its first link when it has no entry — with the links filed under it.</summary>
    public static List<(string Folder, Bookmark Head, List<Bookmark> Links)> Layout(List<Bookmark> bookmarks)
    {
        var entries = bookmarks.Where(b => b.Url.Length == 0).Select(b => b.Title).ToHashSet();
        var placed = new HashSet<string>();
        var layout = new List<(string, Bookmark, List<Bookmark>)>();
        foreach (var b in bookmarks)
        {
            var folder = b.Url.Length == 0 ? b.Title : b.Folder ?? "";
            if (folder.Length == 0) layout.Add(("", b, []));
            else if ((b.Url.Length == 0 || !entries.Contains(folder)) && placed.Add(folder))
                layout.Add((folder, b, bookmarks.Where(l => l.Url.Length > 0 && l.Folder == folder).ToList()));
        }
        return layout;
    }

    /// <summary>Adds the links of a bookmark file, each filed under its innermost folder (the toolbar folder counts as none), and returns how many.</summary>
    public static async Task<int> ImportAsync(BrowserStore store, string path)
    {
        var html = await File.ReadAllTextAsync(path);
        var folders = (await store.BookmarksAsync()).Where(b => b.Url.Length == 0).Select(b => b.Title).ToHashSet();
        var open = new Stack<string>();
        string? next = null; // the folder the next <DL> opens
        var count = 0;
        foreach (Match m in Token().Matches(html))
        {
            if (m.Groups["close"].Success)
            {
                if (m.Groups["close"].Length > 0) open.TryPop(out _);
                else { open.Push(next ?? ""); next = null; }
            }
            else if (m.Groups["folder"].Success)
            {
                var name = Text(m.Groups["folder"].Value);
                next = Toolbar().IsMatch(m.Groups["attributes"].Value) || name.Equals("Bookmarks bar", StringComparison.OrdinalIgnoreCase) || name.Equals("Bookmarks Toolbar", StringComparison.OrdinalIgnoreCase) ? "" : name;
                if (next.Length > 0 && folders.Add(next)) await store.AddBookmarkAsync(next, "", next);
            }
            else if (Href().Match(m.Groups["attributes"].Value) is { Success: true } href && WebUtility.HtmlDecode(href.Groups["v"].Value).Trim() is { Length: > 0 } url)
            {
                var title = Text(m.Groups["title"].Value);
                await store.AddBookmarkAsync(title.Length > 0 ? title : url, url, open.TryPeek(out var inner) ? inner : "");
                count++;
            }
        }
        return count;
    }

    /// <summary>Writes all bookmarks as a bookmark file: folders as H3 with their links in a nested DL, links without a folder at the top.</summary>
    public static async Task ExportAsync(BrowserStore store, string path)
    {
        static string Encode(string text) => WebUtility.HtmlEncode(text);
        var html = new StringBuilder("""
            <!DOCTYPE NETSCAPE-Bookmark-file-1>
            <META HTTP-EQUIV="Content-Type" CONTENT="text/html; charset=UTF-8">
            <TITLE>Bookmarks</TITLE>
            <H1>Bookmarks</H1>
            <DL><p>

            """);
        void Link(Bookmark b, string indent) => html.Append($"{indent}<DT><A HREF=\"{Encode(b.Url)}\">{Encode(b.Title)}</A>\n");
        foreach (var (folder, head, links) in Layout(await store.BookmarksAsync()))
        {
            if (folder.Length == 0) { Link(head, "    "); continue; }
            html.Append($"    <DT><H3>{Encode(folder)}</H3>\n    <DL><p>\n");
            foreach (var link in links) Link(link, "        ");
            html.Append("    </DL><p>\n");
        }
        await File.WriteAllTextAsync(path, html.Append("</DL><p>\n").ToString());
    }
}
