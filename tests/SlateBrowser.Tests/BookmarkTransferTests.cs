using SlateBrowser.Models;
using SlateBrowser.Services;
using Xunit;

namespace SlateBrowser.Tests;

public class BookmarkTransferTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("slate-bookmarks-").FullName;
    private int stores;

    public void Dispose() { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); Directory.Delete(folder, true); }

    private async Task<BrowserStore> Store()
    {
        var store = new BrowserStore(new AppPaths(Path.Combine(folder, $"store{++stores}")));
        await store.InitializeAsync();
        return store;
    }

    private static async Task<string[]> Rows(BrowserStore store) =>
        (await store.BookmarksAsync()).Select(b => $"{b.Title}|{b.Url}|{b.Folder}").ToArray();

    [Fact]
    public async Task ExportThenImportGivesTheSameBookmarksAndFolders()
    {
        var source = await Store();
        await source.AddBookmarkAsync("Tom & \"Jerry\"", "https://a.example/?x=1&y=<2>");
        await source.AddBookmarkAsync("R&D <team>", "", "R&D <team>");
        await source.AddBookmarkAsync("Spec's \"draft\"", "https://b.example/", "R&D <team>");
        await source.AddBookmarkAsync("Empty", "", "Empty");
        await source.AddBookmarkAsync("Last", "https://c.example/");
        var file = Path.Combine(folder, "export.html");

        await BookmarkTransfer.ExportAsync(source, file);
        var target = await Store();
        var count = await BookmarkTransfer.ImportAsync(target, file);

        Assert.Equal(3, count);
        Assert.Equal(await Rows(source), await Rows(target));
    }

    [Fact]
    public async Task ImportsABrowserFileWithNestedAndToolbarFolders()
    {
        const string html = """
            <!DOCTYPE NETSCAPE-Bookmark-file-1>
            <META HTTP-EQUIV="Content-Type" CONTENT="text/html; charset=UTF-8">
            <TITLE>Bookmarks</TITLE>
            <H1>Bookmarks</H1>
            <DL><p>
                <DT><H3 ADD_DATE="1700000000" PERSONAL_TOOLBAR_FOLDER="true">Favorites bar</H3>
                <DL><p>
                    <DT><A HREF="https://bar.example/" ADD_DATE="1700000000">On the bar</A>
                    <DT><H3>Work</H3>
                    <DL><p>
                        <DT><a href='https://work.example/?a=1&amp;b=2'>Q&amp;A &lt;wiki&gt;</a>
                        <DT><H3>Deep</H3>
                        <DL><p>
                            <DT><A HREF="https://deep.example/">Deep &quot;one&quot;</A>
                        </DL><p>
                        <DT><A HREF="https://work2.example/">Back in work</A>
                    </DL><p>
                </DL><p>
                <DT><h3>Bookmarks Toolbar</h3>
                <dl><p>
                    <dt><a href="https://toolbar.example/">Toolbar</a>
                </dl><p>
                <DT><H3>Reading</H3>
                <DL><p>
                    <DT><A HREF="https://read.example/" ICON="data:image/png;base64,AAAA">Read&#39;s</A>
                    <DT><A ADD_DATE="1">No address</A>
                </DL><p>
                <DT><A HREF="https://top.example/">Top</A>
            </DL><p>
            """;
        var store = await Store();
        await store.AddBookmarkAsync("Reading", "", "Reading");
        var file = Path.Combine(folder, "import.html");
        await File.WriteAllTextAsync(file, html);

        Assert.Equal(7, await BookmarkTransfer.ImportAsync(store, file));
        Assert.Equal(new[]
        {
            "Reading||Reading",
            "On the bar|https://bar.example/|",
            "Work||Work",
            "Q&A <wiki>|https://work.example/?a=1&b=2|Work",
            "Deep||Deep",
            "Deep \"one\"|https://deep.example/|Deep",
            "Back in work|https://work2.example/|Work",
            "Toolbar|https://toolbar.example/|",
            "Read's|https://read.example/|Reading",
            "Top|https://top.example/|"
        }, await Rows(store));
    }

    [Fact]
    public void LayoutShowsFoldersOnceAtTheirEntryOrFirstBookmark()
    {
        Bookmark B(long id, string title, string url, string folder) => new(id, title, url, folder, id);
        var bookmarks = new List<Bookmark>
        {
            B(1, "News", "https://news.example/", "Daily"),
            B(2, "Plain", "https://plain.example/", ""),
            B(3, "Loose", "https://loose.example/", "Orphan"),
            B(4, "Daily", "", "Daily"),
            B(5, "Weather", "https://weather.example/", "Daily"),
            B(6, "Loose 2", "https://loose2.example/", "Orphan"),
            B(7, "Empty", "", "Empty")
        };

        var layout = BookmarkTransfer.Layout(bookmarks);

        Assert.Equal(new[] { "|2|", "Orphan|3|3,6", "Daily|4|1,5", "Empty|7|" },
            layout.Select(e => $"{e.Folder}|{e.Head.Id}|{string.Join(",", e.Links.Select(l => l.Id))}"));
    }
}
