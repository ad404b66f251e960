/*
 * Gets an image from an http(s) URL or a data: URL, up to 20 MB, and re-encodes it as PNG with
 * SkiaSharp, so later steps handle one format. RemoveBackground takes that PNG and picks the most
 * frequent border colour. It then flood-fills from the border through pixels near that colour and
 * makes the filled pixels transparent. Both paths honour a cancellation token, and downloads also
 * stop after 20 seconds.
 */
using System.Web;
using SkiaSharp;

namespace SlateBrowser.Services;

/// <summary>Loads images picked in Image Studio and removes their backgrounds locally.</summary>
public static class ImageToolService
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes; the limit applies to downloaded bytes and to decoded
    /// data URL bytes.
    /// </summary>
    private const int MaxBytes = 20 * 1024 * 1024;
    /// <summary>
    /// The shared client never times out by itself; each download gets its own 20-second limit
    /// through a linked token.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Addresses a results popup may open as a tab: absolute http(s) without user info.</summary>
    public static bool AllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.UserInfo.Length == 0;

    /// <summary>Downloads or decodes an http(s) or data: image and returns it as PNG.</summary>
    public static async Task<byte[]> LoadAsync(string url, CancellationToken token)
    {
        // data: URLs skip the network and go straight to decoding.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return Png(Data(url));
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidDataException("Only web images can be opened in Image Studio.");
        // The linked source cancels when the caller cancels or after 20 seconds, whichever comes
        // first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // ResponseHeadersRead lets the body be streamed, so the size limit can stop it before
            // it is fully buffered.
            using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var data = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // The check runs before each write: with 20,971,000 bytes held, a further read of
                // 81,920 bytes throws.
                if (data.Length + read > MaxBytes) throw TooLarge();
                data.Write(buffer, 0, read);
            }
            return Png(data.ToArray());
        }
        // The window ignores cancellation, so a time-out has to surface as an error.
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("The image took too long to download."); }
    }

    private static byte[] Data(string url)
    {
        // The header runs up to the first comma, as in "data:image/png;base64,<payload>"; with no
        // comma there is no payload.
        int comma = url.IndexOf(',');
        if (comma < 0) throw NotImage();
        string payload = url[(comma + 1)..];
        byte[] data;
        try
        {
            // Percent-encoded data keeps '+' literally, unlike form encoding.
            data = url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(Uri.UnescapeDataString(payload))
                : HttpUtility.UrlDecodeToBytes(payload.Replace("+", "%2B"));
        }
        catch (FormatException) { throw NotImage(); }
        // The size is checked after decoding, so it limits the image bytes, not the URL length.
        return data.Length > MaxBytes ? throw TooLarge() : data;
    }

    private static byte[] Png(byte[] data)
    {
        // An unrecognised format and a failed decode both surface as the same NotImage error.
        using var codec = SKCodec.Create(new MemoryStream(data)) ?? throw NotImage();
        using var bitmap = SKBitmap.Decode(codec) ?? throw NotImage();
        return Encode(bitmap);
    }

    private static byte[] Encode(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        // PNG keeps the pixels exactly, including alpha, which RemoveBackground depends on.
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    private static InvalidDataException NotImage() => new("This is not an image Slate can open. Try its larger preview or another image.");
    private static InvalidDataException TooLarge() => new("This image is larger than 20 MB.");

    /// <summary>
    /// Makes transparent the pixels connected to the border (4-connected) whose channels all lie
    /// within <paramref name="tolerance"/> of the border's most common colour.
    /// </summary>
    public static byte[] RemoveBackground(byte[] png, int tolerance, CancellationToken token)
    {
        // Decoding as unpremultiplied RGBA8888 at the image's own size lets each channel, alpha
        // included, be compared directly.
        var info = SKBitmap.DecodeBounds(png);
        using var bitmap = SKBitmap.Decode(png, new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul)) ?? throw NotImage();
        int width = bitmap.Width, height = bitmap.Height;
        var pixels = bitmap.Pixels;
        // Lists the top and bottom rows, then the left and right columns; for a 3×2 image this
        // gives 0,3,1,4,2,5,0,2,3,5, so corners appear twice.
        var border = Enumerable.Range(0, width).SelectMany(x => new[] { x, (height - 1) * width + x })
            .Concat(Enumerable.Range(0, height).SelectMany(y => new[] { y * width, y * width + width - 1 })).ToArray();
        // Corners count twice in this vote for the most common border colour.
        var reference = border.GroupBy(i => pixels[i]).MaxBy(g => g.Count())!.Key;
        // Every channel, alpha included, must lie within tolerance; a tolerance of 0 requires an
        // exact colour match.
        bool Near(int i) => Math.Abs(pixels[i].Red - reference.Red) <= tolerance && Math.Abs(pixels[i].Green - reference.Green) <= tolerance
            && Math.Abs(pixels[i].Blue - reference.Blue) <= tolerance && Math.Abs(pixels[i].Alpha - reference.Alpha) <= tolerance;
        var clear = new bool[pixels.Length];
        var pending = new Stack<int>();
        // A pixel is marked before it is pushed, so each pixel enters the stack at most once.
        void Visit(int i) { if (!clear[i] && Near(i)) { clear[i] = true; pending.Push(i); } }
        foreach (int i in border) Visit(i);
        for (int count = 0; pending.Count > 0; count++)
        {
            // Cancellation is checked on the first pop and then every 65,536 pops, keeping the
            // check cheap on large images.
            if (count % 65536 == 0) token.ThrowIfCancellationRequested();
            // x is the column; the x bounds keep the fill from wrapping from one row's edge onto
            // the next row.
            int i = pending.Pop(), x = i % width;
            if (x > 0) Visit(i - 1);
            if (x < width - 1) Visit(i + 1);
            if (i >= width) Visit(i - width);
            if (i + width < pixels.Length) Visit(i + width);
        }
        // Transparent sets all four channels to zero.
        for (int i = 0; i < pixels.Length; i++) if (clear[i]) pixels[i] = SKColors.Transparent;
        // The edited array is assigned back so the bitmap holds the changes before encoding.
        bitmap.Pixels = pixels;
        return Encode(bitmap);
    }
}
