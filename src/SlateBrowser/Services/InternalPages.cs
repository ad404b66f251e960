namespace SlateBrowser.Services;

/// <summary>Slate's own slate: pages. slate:newtab is the new-tab panel; the others are manager pages.</summary>
public static class InternalPages
{
    static readonly string[] Names = ["Settings", "Site settings", "Bookmarks", "History", "Downloads", "Performance", "About"];
    public static string Url(string name) => "slate:" + name.ToLowerInvariant().Replace(' ', '-');
    public static string? Name(string? url)
    {
        if (url is null) return null;
        int query = url.IndexOf('?');
        string page = query < 0 ? url : url[..query];
        return Names.FirstOrDefault(n => string.Equals(Url(n), page, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>The ?site= part of a Site settings address.</summary>
    public static string? Site(string url)
    {
        int query = url.IndexOf("?site=", StringComparison.Ordinal);
        return query < 0 ? null : Uri.UnescapeDataString(url[(query + 6)..]);
    }
    public static bool IsInternal(string? url) => url?.StartsWith("slate:", StringComparison.OrdinalIgnoreCase) == true;
}
