/*
 * Process entry point that picks one of three paths. Runs the Tor launcher when the executable
 * name or exact arguments ask for it. Exits when the single-instance lock is not acquired.
 * Otherwise runs the Avalonia desktop app, then releases the instance lock and flushes logs.
 */
using Avalonia;
using Serilog;
using SlateBrowser.Services;
using System;
using System.IO;
using System.Linq;

namespace SlateBrowser;

internal static class Program
{
    public static string[] Arguments { get; private set; } = Array.Empty<string>();
    public static SingleInstance Instance { get; } = new();

    [STAThread]
    public static void Main(string[] args)
    {
        var executable = Path.GetFileName(Environment.ProcessPath);
        // Arguments must match a flag exactly; any extra argument falls through to normal startup.
        if (string.Equals(executable, "SlateTorHost.exe", StringComparison.OrdinalIgnoreCase) ||
            args.SequenceEqual(["--tor-host"]) ||
            args.SequenceEqual(["--install-tor-guard"]))
        {
            Environment.ExitCode = SlateBrowser.Tor.TorLauncher.Run(args);
            return;
        }

        // Stored before Avalonia starts so App can pass them to StartAsync.
        Arguments = args;
        if (!Instance.Acquire(args))
        {
            return;
        }

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args, _ => { });
        }
        finally
        {
            // Runs even if the app throws, releasing the instance before the final log flush.
            Instance.Dispose();
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
