/*
 * Starts Tor mode as a separate run of the Slate executable. OpenAsync first checks the network
 * guard. If verification fails, it runs the executable elevated with --install-tor-guard and then
 * verifies again. After that it launches the executable with --tor-host. Run handles those two
 * argument sets. The host takes a per-user mutex, so only the first instance starts TorApplication
 * and later instances hand off over the named pipe.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;

namespace SlateBrowser.Tor;

public static class TorLauncher
{
    /// <summary>
    /// The name is the first 24 hex characters of the SHA-256 of the user name, and the mutex and
    /// the pipe both use it.
    /// </summary>
    public static string PipeName => "SlateTor-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName)))[..24];
    public static async Task OpenAsync()
    {
        if (!File.Exists(TorNetworkGuard.HostPath)) throw new InvalidOperationException("The Slate executable required for Tor Mode is missing. Rebuild or reinstall Slate.");
        TorNetworkGuard.CheckOverrides();
        try { TorNetworkGuard.Verify(); }
        catch (InvalidOperationException)
        {
            var setup = new ProcessStartInfo(TorNetworkGuard.HostPath)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            setup.ArgumentList.Add("--install-tor-guard");
            using var process = Process.Start(setup) ?? throw new IOException("Tor network guard setup did not start.");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException("Tor needs its Windows network guard. Setup was cancelled or blocked by device policy; no Tor window was opened.");
            TorNetworkGuard.Verify();
        }
        var info = new ProcessStartInfo(TorNetworkGuard.HostPath) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("--tor-host");
        Process.Start(info)?.Dispose();
    }
    public static int Run(string[] args)
    {
        if (args.AsSpan().SequenceEqual(["--install-tor-guard"]))
        {
            try { TorNetworkGuard.Install(); return 0; } catch { return 1; }
        }
        // Any other arguments return exit code 2.
        if (!args.AsSpan().SequenceEqual(["--tor-host"])) return 2;
        using var mutex = new Mutex(true, "Local\\" + PipeName, out var first);
        try
        {
            if (!first)
            {
                // A later instance waits up to ten seconds to connect, then writes byte 1, which
                // the running app turns into a new window.
                try { using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly); pipe.Connect(10000); pipe.WriteByte(1); }
                catch (IOException) { return 1; }
                catch (TimeoutException) { return 1; }
                return 0;
            }
            AppBuilder.Configure<TorApplication>().UsePlatformDetect().StartWithClassicDesktopLifetime([]);
            return 0;
        }
        finally { mutex.Dispose(); }
    }
}
