/*
 * Keeps one observable favicon entry per http or https origin, loading saved PNG bytes from disk
 * in the background and writing new icons back. Get creates the entry on first request and starts
 * the disk load. SaveAsync decodes the new bytes, swaps the image in, and writes the file through
 * a temporary file, one write at a time. CreateIcon binds a placeholder-and-image grid to the
 * entry, so the icon appears whenever Image is set.
 */
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SlateBrowser.Services;

public partial class FaviconEntry : ObservableObject
{
    /// <summary>
    /// The generated Image property raises change notifications that the bindings in CreateIcon
    /// follow.
    /// </summary>
    [ObservableProperty]
    private Bitmap? image;
}

public sealed class FaviconCache(AppPaths paths)
{
    private readonly Dictionary<string, FaviconEntry> entries = [];
    private readonly SemaphoreSlim writes = new(1, 1);
    private string DirectoryPath => Path.Combine(paths.Root, "Cache", "Favicons");

    public static string? Key(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// The SHA-256 hex of the key gives a fixed 64-character file name whatever the origin text
    /// holds.
    /// </summary>
    private string FilePath(string key) => Path.Combine(DirectoryPath,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".png");

    public FaviconEntry Get(string url)
    {
        var key = Key(url);
        // Non-web URLs get a fresh, unshared entry that never loads an image.
        if (key == null) return new();
        if (entries.TryGetValue(key, out var existing)) return existing;

        var entry = new FaviconEntry();
        entries.Add(key, entry);
        _ = LoadAsync(key, entry);
        return entry;
    }

    private async Task LoadAsync(string key, FaviconEntry entry)
    {
        try
        {
            var data = await File.ReadAllBytesAsync(FilePath(key));
            // This skips the file if SaveAsync already set an image meanwhile, and it ignores
            // empty files or files of 1 MiB or more.
            if (entry.Image == null && data.Length is > 0 and < 1024 * 1024) entry.Image = Decode(data);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    public static Bitmap Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        return Bitmap.DecodeToWidth(stream, 32, BitmapInterpolationMode.HighQuality);
    }

    public async Task SaveAsync(string url, byte[] bytes)
    {
        var key = Key(url);
        // Only 32 bytes to 256 KiB that decode to a bitmap are accepted.
        if (key == null || bytes.Length is < 32 or > 256 * 1024 || !DecodeSafe(bytes, out var image)) return;
        var entry = Get(url);
        var old = entry.Image;
        entry.Image = image;
        // The old bitmap is disposed only after the entry points at the new one.
        old?.Dispose();
        await writes.WaitAsync();
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var path = FilePath(key);
            var temporary = path + ".tmp";
            await File.WriteAllBytesAsync(temporary, bytes);
            // Writing to .tmp and then moving over the target means a reader never opens a
            // half-written file.
            File.Move(temporary, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
        finally { writes.Release(); }

        bool DecodeSafe(byte[] value, out Bitmap? bitmap)
        {
            try { bitmap = Decode(value); return true; }
            catch { bitmap = null; return false; }
        }
    }

    public Control CreateIcon(string url)
    {
        var entry = Get(url);

        // Show a neutral placeholder until the site icon is loaded.
        var placeholder = new TextBlock { Text = "◇", FontSize = 14, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // The placeholder shows only while Image is null.
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("Image") { Converter = ObjectConverters.IsNull });
        var icon = new Image { Width = 16, Height = 16 };
        icon.Bind(Image.SourceProperty, new Binding("Image"));
        return new Grid
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 6, 0),
            DataContext = entry,
            Children =
            {
                placeholder,
                icon
            }
        };
    }
}
