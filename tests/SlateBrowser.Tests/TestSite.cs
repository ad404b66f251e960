using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using SlateBrowser.Engine;
using SlateBrowser.Services;
using SlateBrowser.Views;

namespace SlateBrowser.Tests;

/// <summary>Serves fixed answers on 127.0.0.1 for the tests' pages and downloads.</summary>
sealed class TestSite : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly Dictionary<string, (string Headers, byte[] Body)> pages = [];

    public TestSite() { listener.Start(); _ = AcceptAsync(); }
    public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";
    public TestSite Page(string path, string html) => Add(path, "Content-Type: text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
    public TestSite Add(string path, string headers, byte[] body) { pages[path] = (headers, body); return this; }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var buffer = new byte[8192]; var request = "";
                    while (!request.Contains("\r\n\r\n")) { int n = await stream.ReadAsync(buffer); if (n == 0) return; request += Encoding.ASCII.GetString(buffer, 0, n); }
                    var path = request.Split(' ')[1];
                    var (headers, body) = pages.TryGetValue(path, out var page) ? page : ("Content-Type: text/plain", "missing"u8.ToArray());
                    try
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(pages.ContainsKey(path) ? "200 OK" : "404 Not Found")}\r\n{headers}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        await stream.WriteAsync(body);
                    }
                    catch (IOException) { }
                }
            });
        }
    }

    public void Dispose() => listener.Stop();
}

/// <summary>Runs test code on a headless Avalonia app, as the browser's services expect.</summary>
public static class Headless
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(Headless));
    public static Task Run(Func<Task> test) => Session.Dispatch(async () => { await test(); return true; }, CancellationToken.None);

    /// <summary>Headless windows make no native child window: gives the browser host the handle a platform would.</summary>
    public static void Attach(BrowserWindow window)
    {
        var host = window.FindControl<NativeBrowserHost>("BrowserHost")!;
        typeof(NativeBrowserHost).GetProperty(nameof(NativeBrowserHost.Handle))!.SetValue(host, new IntPtr(1));
        window.Coordinator.Start();
    }

    public static AppPaths Paths() => new(Path.Combine(Path.GetTempPath(), "slate-tests", Guid.NewGuid().ToString("N")));

    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));
    public static async Task Until(Func<Task<bool>> condition)
    {
        for (var wait = DateTime.UtcNow.AddSeconds(10); !await condition(); await Task.Delay(20))
            if (DateTime.UtcNow > wait) throw new TimeoutException("The condition was not met in time.");
    }
}
