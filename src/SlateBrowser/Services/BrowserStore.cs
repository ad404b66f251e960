using Microsoft.Data.Sqlite;
using SlateBrowser.Models;
using System.Text.Json;

namespace SlateBrowser.Services;

public sealed class BrowserStore
{
    private readonly AppPaths paths;
    private readonly SemaphoreSlim gate = new(1, 1);
    public BrowserStore(AppPaths appPaths) { paths = appPaths; Favicons = new(paths); Blocker = new(paths); }
    public FaviconCache Favicons { get; }
    public AdBlockService Blocker { get; }
    /// <summary>
    /// Serializes all database work through the single-slot gate, which is released even when the
    /// action throws.
    /// </summary>
    private async Task<T> Run<T>(Func<SqliteConnection, T> action, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        // Every operation opens its own connection on a pool thread, and the gate lets only one
        // run at a time. The token only cancels the wait for the gate and the start of the work,
        // not a query already running.
        try { return await Task.Run(() => { using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = paths.Database }.ToString()); db.Open(); return action(db); }, cancellationToken); }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Values bind by position as $p0, $p1, and so on; null becomes DBNull.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, string sql, params object?[] values)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
        }

        return command;
    }
    public Task InitializeAsync() => Run(db =>
    {
        using var version = Command(db, "PRAGMA user_version");
        // Version 0 (a new file) and 1 both proceed, so the idempotent creates below are safe to
        // rerun; only a higher version is refused.
        if (Convert.ToInt32(version.ExecuteScalar()) > 1)
        {
            throw new InvalidOperationException("This database was created by a newer version of Slate");
        }

        using var command = Command(db, """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS Setting(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Bookmark(Id INTEGER PRIMARY KEY, Title TEXT NOT NULL, Url TEXT NOT NULL, Folder TEXT NOT NULL DEFAULT '', Position INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS History(Id INTEGER PRIMARY KEY, Url TEXT NOT NULL, Title TEXT NOT NULL, Visited INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS IX_History_Visited ON History(Visited);
CREATE TABLE IF NOT EXISTS Download(Id TEXT PRIMARY KEY, Value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Permission(Origin TEXT NOT NULL, Kind TEXT NOT NULL, State TEXT NOT NULL, PRIMARY KEY(Origin,Kind));
PRAGMA user_version=1;
""");
        command.ExecuteNonQuery();
        return true;
    });
    /// <summary>
    /// Completes once it can take the gate, so any operation holding it has finished.
    /// </summary>
    public Task FlushAsync() => Run(_ => true);
    /// <summary>
    /// A missing key yields default(T).
    /// </summary>
    public Task<T?> LoadAsync<T>(string key) => Run(db => { using var c = Command(db, "SELECT Value FROM Setting WHERE Key=$p0", key); return c.ExecuteScalar() is string json ? JsonSerializer.Deserialize<T>(json) : default; });
    public Task SaveAsync<T>(string key, T value) => Run(db => { using var c = Command(db, "INSERT INTO Setting VALUES($p0,$p1) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value", key, JsonSerializer.Serialize(value)); return c.ExecuteNonQuery(); });
    /// <summary>
    /// A new bookmark goes after the current maximum position, or at 1 when the table is empty.
    /// </summary>
    public Task<long> AddBookmarkAsync(string title,string url,string folder="") => Run(db => { using var c = Command(db, "INSERT INTO Bookmark(Title,Url,Folder,Position) VALUES($p0,$p1,$p2,(SELECT COALESCE(MAX(Position),0)+1 FROM Bookmark)); SELECT last_insert_rowid();", title, url, folder); return (long)c.ExecuteScalar()!; });
    public Task UpdateBookmarkAsync(Bookmark bookmark) => Run(db => { using var c = Command(db, "UPDATE Bookmark SET Title=$p0,Url=$p1,Folder=$p2,Position=$p3 WHERE Id=$p4", bookmark.Title,bookmark.Url,bookmark.Folder,bookmark.Position,bookmark.Id); return c.ExecuteNonQuery(); });
    public Task DeleteBookmarkAsync(long id) => Run(db => { using var c = Command(db, "DELETE FROM Bookmark WHERE Id=$p0", id); return c.ExecuteNonQuery(); });
    public Task MoveBookmarkAsync(long id,long targetId,bool after=false) => Run(db => {
        using var tx = db.BeginTransaction(); var ids = new List<long>(); using (var read = Command(db, "SELECT Id FROM Bookmark ORDER BY Position,Id")) { read.Transaction = tx; using var r = read.ExecuteReader(); while (r.Read()) ids.Add(r.GetInt64(0)); }
        // Returns false for a self-move or an unknown id. Moving C before A in [A,B,C] gives
        // [C,A,B].
        if (id == targetId || !ids.Contains(id) || !ids.Contains(targetId)) return false; ids.Remove(id); ids.Insert(ids.IndexOf(targetId) + (after ? 1 : 0), id);
        // Every row is renumbered 0..n-1 inside the transaction, which also closes gaps and
        // duplicate positions.
        for (var i=0;i<ids.Count;i++) { using var c = Command(db, "UPDATE Bookmark SET Position=$p0 WHERE Id=$p1", i, ids[i]); c.Transaction=tx; c.ExecuteNonQuery(); }
        tx.Commit(); return true;
    });
    public Task<List<Bookmark>> BookmarksAsync(string search="") => Run(db => { using var c = Command(db, "SELECT Id,Title,Url,Folder,Position FROM Bookmark WHERE instr(lower(Title||' '||Url||' '||Folder),lower($p0))>0 ORDER BY Position,Id", search); using var r=c.ExecuteReader(); var list=new List<Bookmark>(); while(r.Read()) list.Add(new Bookmark(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt64(4))); return list; });
    /// <summary>
    /// Private visits and URLs not starting with "http" (which includes https) are never written;
    /// Visited is UTC Unix milliseconds.
    /// </summary>
    public Task AddHistoryAsync(string url,string title,bool isPrivate) => isPrivate || !url.StartsWith("http",StringComparison.OrdinalIgnoreCase) ? Task.CompletedTask : Run(db => { using var c = Command(db, "INSERT INTO History(Url,Title,Visited) VALUES($p0,$p1,$p2)", url, title, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); return c.ExecuteNonQuery(); });
    /// <summary>
    /// The count covers every visit to that URL, not just the matching rows; at most 1000 of the
    /// newest visits are returned.
    /// </summary>
    public Task<List<HistoryEntry>> HistoryAsync(string search="") => Run(db => { using var c = Command(db, "SELECT Id,Url,Title,Visited,(SELECT COUNT(*) FROM History h2 WHERE h2.Url=History.Url) FROM History WHERE instr(lower(Title||' '||Url),lower($p0))>0 ORDER BY Visited DESC LIMIT 1000", search); using var r=c.ExecuteReader(); var list=new List<HistoryEntry>(); while(r.Read()) list.Add(new HistoryEntry(r.GetInt64(0),r.GetString(1),r.GetString(2),DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(3)),r.GetInt64(4))); return list; });
    public Task DeleteHistoryAsync(long id) => Run(db => { using var c = Command(db, "DELETE FROM History WHERE Id=$p0", id); return c.ExecuteNonQuery(); });
    /// <summary>
    /// Removes visits at or after the given moment.
    /// </summary>
    public Task ClearHistoryAsync(DateTimeOffset since) => Run(db => { using var c = Command(db, "DELETE FROM History WHERE Visited >= $p0", since.ToUnixTimeMilliseconds()); return c.ExecuteNonQuery(); });
    /// <summary>
    /// Private downloads are never persisted; saving again replaces the stored snapshot for the
    /// same id.
    /// </summary>
    public Task SaveDownloadAsync(DownloadItem item) => item.IsPrivate ? Task.CompletedTask : Run(db => { using var c = Command(db, "INSERT INTO Download VALUES($p0,$p1) ON CONFLICT(Id) DO UPDATE SET Value=excluded.Value", item.Id.ToString(), JsonSerializer.Serialize(item.Snapshot())); return c.ExecuteNonQuery(); });
    /// <summary>
    /// Rows that deserialize to null are skipped.
    /// </summary>
    public Task<List<DownloadRecord>> DownloadsAsync() => Run(db => { using var c = Command(db, "SELECT Value FROM Download"); using var r=c.ExecuteReader(); var list=new List<DownloadRecord>(); while(r.Read()) { var d = JsonSerializer.Deserialize<DownloadRecord>(r.GetString(0)); if (d is not null) list.Add(d); } return list; });
    public Task RemoveDownloadAsync(Guid id) => Run(db => { using var c = Command(db, "DELETE FROM Download WHERE Id=$p0", id.ToString()); return c.ExecuteNonQuery(); });
    public Task<List<PermissionRecord>> PermissionsAsync() => Run(db => { using var c = Command(db, "SELECT Origin,Kind,State FROM Permission"); using var r=c.ExecuteReader(); var list=new List<PermissionRecord>(); while(r.Read()) list.Add(new PermissionRecord(r.GetString(0),r.GetString(1),r.GetString(2))); return list; });
    public Task DeletePermissionAsync(string origin,string kind) => Run(db => { using var c=Command(db,"DELETE FROM Permission WHERE Origin=$p0 AND Kind=$p1",origin,kind); return c.ExecuteNonQuery(); });
    /// <summary>
    /// Keeps one state per origin and kind, replacing any earlier one.
    /// </summary>
    public Task SetPermissionAsync(PermissionRecord p) => Run(db => { using var c = Command(db, "INSERT INTO Permission VALUES($p0,$p1,$p2) ON CONFLICT(Origin,Kind) DO UPDATE SET State=excluded.State", p.Origin,p.Kind,p.State); return c.ExecuteNonQuery(); });
}
