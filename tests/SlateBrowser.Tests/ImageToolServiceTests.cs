using System.Net;
using System.Net.Sockets;
using System.Text;
using SkiaSharp;
using SlateBrowser.Services;
using Xunit;

namespace SlateBrowser.Tests;

public class ImageToolServiceTests
{
    private static byte[] Encode(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    // Gradient with noise, so the PNG is photo-like and contains every byte value.
    private static byte[] Photo(int width = 96, int height = 64)
    {
        var random = new Random(7);
        using var bitmap = new SKBitmap(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bitmap.SetPixel(x, y, new SKColor((byte)(x * 2 + random.Next(40)), (byte)(y * 3 + random.Next(40)), (byte)random.Next(256)));
        return Encode(bitmap);
    }

    // Answers one request on 127.0.0.1 and returns its address.
    private static string Serve(byte[] body, string type)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            listener.Stop();
            var stream = client.GetStream();
            var buffer = new byte[8192];
            var request = "";
            while (!request.Contains("\r\n\r\n")) request += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            try
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
            catch (IOException) { }
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/image";
    }

    private static void AssertPng(byte[] png, int width, int height)
    {
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        var info = SKBitmap.DecodeBounds(png);
        Assert.Equal((width, height), (info.Width, info.Height));
    }

    [Fact]
    public async Task LoadsWebImageAsPng()
    {
        var jpeg = SKImage.FromEncodedData(Photo()).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        AssertPng(await ImageToolService.LoadAsync(Serve(jpeg, "image/jpeg"), CancellationToken.None), 96, 64);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LoadsDataUrl(bool base64)
    {
        var png = Photo();
        // Percent-encoding leaves '+' as it is, as browsers do.
        string payload = base64 ? Convert.ToBase64String(png)
            : string.Concat(png.Select(b => char.IsAsciiLetterOrDigit((char)b) || b == '+' ? ((char)b).ToString() : $"%{b:X2}"));
        Assert.Contains((byte)'+', png);
        var result = await ImageToolService.LoadAsync($"data:image/png{(base64 ? ";base64" : "")},{payload}", CancellationToken.None);
        AssertPng(result, 96, 64);
        using var expected = SKBitmap.Decode(png);
        using var actual = SKBitmap.Decode(result);
        Assert.Equal(expected.Pixels, actual.Pixels);
    }

    [Theory]
    [InlineData("page")]
    [InlineData("oversized")]
    [InlineData("scheme")]
    [InlineData("badbase64")]
    public async Task RejectsWhatIsNotAnImage(string kind)
    {
        string url = kind switch
        {
            "page" => Serve(Encoding.UTF8.GetBytes("<html><body>Not found</body></html>"), "text/html"),
            // Decoders ignore what follows the image, so only the size cap rejects this.
            "oversized" => Serve([.. Photo(), .. new byte[21 * 1024 * 1024]], "image/png"),
            "scheme" => "file:///etc/hosts",
            _ => "data:image/png;base64,***"
        };
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ImageToolService.LoadAsync(url, CancellationToken.None));
        Assert.NotEmpty(error.Message);
    }

    private static byte[] RingOnWhite()
    {
        // A red ring with a white hole in its middle, on a white background.
        using var bitmap = new SKBitmap(80, 60);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var red = new SKPaint { Color = SKColors.Red };
            canvas.DrawRect(20, 15, 40, 30, red);
            using var white = new SKPaint { Color = new SKColor(250, 250, 250) };
            canvas.DrawRect(35, 25, 10, 10, white);
        }
        return Encode(bitmap);
    }

    [Fact]
    public void RemovesBackgroundConnectedToBorder()
    {
        using var result = SKBitmap.Decode(ImageToolService.RemoveBackground(RingOnWhite(), 24, CancellationToken.None));
        Assert.Equal((80, 60), (result.Width, result.Height));
        foreach (var (x, y) in new[] { (0, 0), (79, 59), (10, 30), (70, 5) }) Assert.Equal(0, result.GetPixel(x, y).Alpha);
        Assert.Equal(SKColors.Red, result.GetPixel(22, 17));
        Assert.Equal(SKColors.Red, result.GetPixel(59, 44));
        Assert.Equal(new SKColor(250, 250, 250), result.GetPixel(40, 30));
    }

    [Fact]
    public void RemoveBackgroundStopsWhenCancelled() =>
        Assert.Throws<OperationCanceledException>(() => ImageToolService.RemoveBackground(RingOnWhite(), 24, new CancellationToken(true)));

    [Theory]
    [InlineData("https://example.com/photo?id=1", true)]
    [InlineData("http://example.com/", true)]
    [InlineData("https://user:secret@example.com/", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///etc/hosts", false)]
    [InlineData("data:text/html,hi", false)]
    [InlineData("/relative/page", false)]
    [InlineData("", false)]
    public void AllowsOnlyPlainWebAddresses(string url, bool allowed) => Assert.Equal(allowed, ImageToolService.AllowedUrl(url));
}
