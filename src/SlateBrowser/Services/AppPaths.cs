/*
 * Resolves the data root to an absolute path, falling back to a SlateBrowser folder under local
 * application data when the given root is null or blank. Construction creates the root and its
 * Logs folder.
 */
namespace SlateBrowser.Services;

/// <summary>Where Slate keeps its data: SLATE_DATA_DIR, else the user's local application data.</summary>
public sealed class AppPaths
{
    public AppPaths(string? root)
    {
        Root = Path.GetFullPath(string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SlateBrowser")
            : root);
        Logs = Path.Combine(Root, "Logs");
        Database = Path.Combine(Root, "slate.db");
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Logs);
    }
    public string Root { get; }
    public string Logs { get; }
    public string Database { get; }
}
