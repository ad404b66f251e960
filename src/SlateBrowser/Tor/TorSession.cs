/*
 * Starts a bundled Tor client only after the bundle's files match an embedded SHA-256 manifest. It
 * then writes a torrc, waits for Tor to report its control port, reads the SOCKS port over that
 * port and starts a once-per-second monitor that drives Gateway.Ready, Status and Circuits.
 * Control commands each open a fresh cookie-authenticated loopback connection, one at a time.
 * WebView2 environments are built per private profile, and renderer processes are checked and
 * placed in Job. Identity changes run one at a time, mark the session as changing so the monitor
 * reports not ready, and fail closed on error. StartAsync must finish before CommandAsync or
 * EnvironmentAsync, which need controlPort, cookiePath and ProfilePath.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace SlateBrowser.Tor;
public sealed class TorSession : IAsyncDisposable, ITorContext
{
    /// <summary>
    /// Cancelled by Cancel or DisposeAsync; this ends the monitor loop and aborts pending delays,
    /// semaphore waits and control commands.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Lets only one control-port conversation run at a time.
    /// </summary>
    readonly SemaphoreSlim commands = new(1);
    /// <summary>
    /// Serializes NewCircuitAsync and NewIdentityAsync so two rotations or profile wipes never
    /// overlap.
    /// </summary>
    readonly SemaphoreSlim identityChanges = new(1);
    /// <summary>
    /// Renderer processes keyed by process id; each was verified and added to Job, and all are
    /// killed and disposed when the profile is cleaned up.
    /// </summary>
    readonly Dictionary<int, Process> browsers = new();
    string cookiePath = "";
    Process? tor;
    int controlPort;
    Task? monitor;
    Task<CoreWebView2Environment>? environment;
    DateTimeOffset lastIdentity;
    /// <summary>
    /// Set during rotations and read by the monitor loop, which keeps Ready false while it is true.
    /// </summary>
    volatile bool changingIdentity;
    /// <summary>
    /// Once set, the monitor shows this text as Status and keeps Ready false; only a successful
    /// NewIdentityAsync clears it.
    /// </summary>
    string? protectionFailure;

    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SlateBrowser", "Tor");
    public event Action? Changed;
    /// <summary>
    /// Requested when the environment is created and compared afterwards against the version
    /// actually loaded.
    /// </summary>
    string RuntimeVersion => "153.0.4234.32";
    static TorProfileStore Profiles => new(Path.Combine(Root, "Profiles"));
    public string ProfilePath { get; private set; } = "";
    public TorGateway Gateway { get; } = new();
    public TorJob Job { get; } = new();
    public string Status { get; private set; } = "Preparing Tor protections";
    public string Circuits { get; private set; } = "No circuit established";

    /// <summary>
    /// Uses forward slashes and wraps the path in quotes so torrc accepts paths with spaces, e.g.
    /// C:\Users\A B\Tor becomes "C:/Users/A B/Tor".
    /// </summary>
    internal static string QuotePath(string path) => "\"" + path.Replace('\\', '/') + "\"";

    public async Task StartAsync()
    {
        // Leftover profiles are removed and the guard and bundle are verified before any Tor
        // process is launched.
        await CleanupProfilesAsync();
        TorNetworkGuard.CheckOverrides();
        TorNetworkGuard.Verify();
        await VerifyBundleAsync();
        var token = lifetime.Token; token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Root);
        NewProfile();
        var guard = Path.Combine(Root, "GuardState"); Directory.CreateDirectory(guard);
        var ports = Path.Combine(Root, "control-port"); cookiePath = Path.Combine(Root, "control-cookie");
        // Deleting a stale port file makes the wait loop below see only the file written by this
        // Tor process.
        if (File.Exists(ports)) File.Delete(ports);
        var config = Path.Combine(Root, "torrc");
        // Tor picks both ports itself and writes the control address to the port file.
        // IsolateSOCKSAuth gives streams with different SOCKS credentials separate circuits.
        await File.WriteAllTextAsync(config,
            $"""
            DataDirectory {QuotePath(guard)}
            SocksPort auto IsolateSOCKSAuth
            ControlPort auto
            ControlPortWriteToFile {QuotePath(ports)}
            CookieAuthentication 1
            CookieAuthFile {QuotePath(cookiePath)}
            ClientOnly 1
            ClientRejectInternalAddresses 1
            SafeSocks 1
            TestSocks 1
            SafeLogging 1
            AvoidDiskWrites 1
            Log notice stdout
            GeoIPFile {QuotePath(Path.Combine(AppContext.BaseDirectory, "Tor", "data", "geoip"))}
            GeoIPv6File {QuotePath(Path.Combine(AppContext.BaseDirectory, "Tor", "data", "geoip6"))}

            """);
        var executable = Path.Combine(AppContext.BaseDirectory, "Tor", "tor", "tor.exe");
        var start = new ProcessStartInfo(executable)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-f"); start.ArgumentList.Add(config);
        tor = Process.Start(start) ?? throw new IOException("Tor could not start.");
        // If the process cannot join the job, it is killed at once so no untracked Tor keeps
        // running.
        try { Job.Add(tor); }
        catch { tor.Kill(true); throw; }
        // Empty handlers with asynchronous reads drain the redirected output, so Tor never blocks
        // on a full pipe.
        tor.OutputDataReceived += (_, _) => { }; tor.ErrorDataReceived += (_, _) => { };
        tor.BeginOutputReadLine(); tor.BeginErrorReadLine();

        // Waits at most 200 × 50 ms = 10 s. If the file never appears, the read below throws.
        for (int i = 0; i < 200 && !File.Exists(ports); i++)
        {
            if (tor.HasExited) throw new IOException("The bundled Tor client could not start.");
            await Task.Delay(50, lifetime.Token);
        }
        var match = Regex.Match(await File.ReadAllTextAsync(ports), @"127\.0\.0\.1:(\d+)");
        if (!match.Success) throw new IOException("Tor did not expose a loopback control port.");
        controlPort = int.Parse(match.Groups[1].Value);
        // The first loopback listener in the reply becomes the gateway's SOCKS port.
        match = Regex.Match(await CommandAsync("GETINFO net/listeners/socks"), @"127\.0\.0\.1:(\d+)");
        if (!match.Success) throw new IOException("Tor did not expose a loopback SOCKS port.");
        Gateway.SocksPort = int.Parse(match.Groups[1].Value);
        // Not awaited here; DisposeAsync awaits it after cancelling lifetime.
        monitor = MonitorAsync();
    }
    /// Every browsing context receives its own private WebView2 profile.
    void NewProfile() { ProfilePath = Profiles.Create(); environment = null; }
    /// Computed once per Tor context so the fingerprint is identical for
    /// every page and popup window.
    public Task<CoreWebView2Environment> EnvironmentAsync() =>
        environment ??= CreateEnvironmentAsync();
    /// <summary>
    /// Re-checks the guard, disables extensions and requires exclusive access to the profile
    /// folder. The created environment is rejected unless both its runtime version and its user
    /// data folder match. EnvironmentAsync caches the task, including a faulted one, until
    /// NewProfile clears it.
    /// </summary>
    async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        TorNetworkGuard.CheckOverrides();
        TorNetworkGuard.Verify();
        var options = new CoreWebView2EnvironmentOptions(
            TorFingerprint.Arguments(Gateway.Port), "en-US", RuntimeVersion);
        options.AreBrowserExtensionsEnabled = false;
        options.ExclusiveUserDataFolderAccess = true;
        options.EnableTrackingPrevention = true;

        var environment = await CoreWebView2Environment.CreateAsync(TorNetworkGuard.RuntimePath, ProfilePath, options);
        if (environment.BrowserVersionString != RuntimeVersion ||
            !string.Equals(Path.GetFullPath(environment.UserDataFolder), Path.GetFullPath(ProfilePath),
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("The Tor browser runtime or profile did not match the verified configuration.");
        return environment;
    }
    /// <summary>
    /// Public entry that takes the identity lock around RotateCircuitAsync.
    /// </summary>
    public async Task NewCircuitAsync()
    {
        await identityChanges.WaitAsync(lifetime.Token);
        try { await RotateCircuitAsync(); }
        finally { identityChanges.Release(); }
    }
    /// <summary>
    /// Callers must hold identityChanges. Tor limits NEWNYM, so a request made 4 s after the
    /// previous one first waits 6 s. The default lastIdentity makes the first wait negative, so it
    /// sends at once.
    /// </summary>
    async Task RotateCircuitAsync()
    {
        // The gateway is rotated and the session marked as changing before any waiting, so the
        // monitor reports not ready throughout.
        changingIdentity = true; Gateway.Rotate();
        try
        {
            var wait = TimeSpan.FromSeconds(10) - (DateTimeOffset.UtcNow - lastIdentity);
            if (wait > TimeSpan.Zero)
            {
                Status = "Waiting for Tor's identity cooldown";
                Changed?.Invoke();
                await Task.Delay(wait, lifetime.Token);
            }
            await CommandAsync("SIGNAL NEWNYM");
            lastIdentity = DateTimeOffset.UtcNow;
            Status = "Building a new circuit";
            Changed?.Invoke();
        }
        finally { changingIdentity = false; }
    }
    /// Browser deletes the old profile before launching the fresh one.
    public async Task NewIdentityAsync(Func<Task> closePages)
    {
        // Order matters: pages close first, then the renderers are killed and the old profile
        // deleted. The guard is re-verified before a new profile is made and the failure flag
        // cleared.
        await identityChanges.WaitAsync(lifetime.Token);
        changingIdentity = true; Gateway.Rotate();
        try
        {
            await closePages();
            await CleanupCurrentProfileAsync();
            TorNetworkGuard.Verify();
            NewProfile(); protectionFailure = null;
            await RotateCircuitAsync();
        }
        catch
        {
            // Any failure, including in closePages, leaves the session failed closed and rethrows.
            FailClosed("Identity cleanup or protection verification failed. Close Tor and retry.");
            throw;
        }
        finally { changingIdentity = false; identityChanges.Release(); }
    }
    /// <summary>
    /// Blocks the gateway and stays in effect across monitor ticks until a successful
    /// NewIdentityAsync.
    /// </summary>
    public void FailClosed(string reason)
    {
        protectionFailure = reason;
        Gateway.Ready = false; Status = reason; Changed?.Invoke();
    }
    /// <summary>
    /// A known live id is accepted as is. An exited one is dropped, so a reused process id gets
    /// re-checked. A new process must run msedgewebview2.exe from the guarded runtime folder before
    /// it joins Job; on failure its handle is disposed.
    /// </summary>
    public void ProtectBrowser(uint id)
    {
        if (browsers.TryGetValue((int)id, out var known))
        {
            if (!known.HasExited) return;
            known.Dispose();
            browsers.Remove((int)id);
        }
        var process = Process.GetProcessById((int)id);
        try
        {
            if (!string.Equals(process.MainModule?.FileName,
                    Path.Combine(TorNetworkGuard.RuntimePath, "msedgewebview2.exe"),
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("Tor refused an unexpected renderer executable.");
            Job.Add(process);
            browsers.Add((int)id, process);
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Polls Tor once per second until lifetime is cancelled and raises Changed after every tick.
    /// </summary>
    async Task MonitorAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                // After marking the session failed, the rethrow reaches the general catch below,
                // which reports it as disconnected.
                try { TorNetworkGuard.Verify(); }
                catch
                {
                    FailClosed("Tor network guard unavailable - browsing blocked");
                    throw;
                }
                var text = await CommandAsync("GETINFO status/bootstrap-phase status/circuit-established circuit-status");
                var match = Regex.Match(text, @"PROGRESS=(\d+)");
                // Ready only when PROGRESS=100, a circuit is established, no identity change is
                // running and no protection failure is set.
                var ready = match.Success && match.Groups[1].Value == "100"
                    && text.Contains("status/circuit-established=1") && !changingIdentity && protectionFailure is null;
                Gateway.Ready = ready;
                Status = protectionFailure ?? (ready ? "Tor connected" : "Tor connecting" + (match.Success ? " - " + match.Groups[1].Value + "%" : ""));
                // Keeps the first three fields of BUILT lines, e.g. "12 BUILT $A,$B,$C
                // PURPOSE=GENERAL" becomes "12 BUILT $A,$B,$C".
                Circuits = text.Split('\n').Where(l => Regex.IsMatch(l, @"^\d+ BUILT "))
                    .Select(l => string.Join(' ', l.Split(' ').Take(3))).ToArray() is { Length: > 0 } built
                    ? string.Join('\n', built) : "No circuit established";
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch { Gateway.Ready = false; Status = "Tor disconnected - internet access blocked"; Circuits = "Connection unavailable"; }
            Changed?.Invoke();
            try { await Task.Delay(1000, lifetime.Token); }
            catch (OperationCanceledException) { break; }
        }
    }
    /// <summary>
    /// One 5-second deadline, linked to lifetime, covers the lock wait, connect, cookie read,
    /// authentication and the whole reply. A new connection is opened and authenticated with the
    /// 32-byte cookie file in hex for each command.
    /// </summary>
    public async Task<string> CommandAsync(string command)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        await commands.WaitAsync(timeout.Token);
        try
        {
            using var socket = new TcpClient(AddressFamily.InterNetwork);
            await socket.ConnectAsync(IPAddress.Loopback, controlPort, timeout.Token);
            using var reader = new StreamReader(socket.GetStream(), Encoding.ASCII, false, 4096, true);
            using var writer = new StreamWriter(socket.GetStream(), Encoding.ASCII, 4096, true) { NewLine = "\r\n", AutoFlush = true };
            var cookie = await File.ReadAllBytesAsync(cookiePath, timeout.Token);
            if (cookie.Length != 32) throw new IOException("Invalid Tor authentication cookie.");
            await writer.WriteLineAsync("AUTHENTICATE " + Convert.ToHexString(cookie));
            if (await reader.ReadLineAsync(timeout.Token) != "250 OK")
                throw new IOException("Tor control authentication failed.");
            await writer.WriteLineAsync(command);
            var reply = new StringBuilder();
            bool data = false;
            // Reply lines use "250-" to continue, "250 " to end and "250+" to start a data block
            // ending at ".", with a leading ".." unescaped. Any other code throws, and replies
            // past 256 Ki characters are rejected.
            while (reply.Length < 256 * 1024)
            {
                var line = await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("Tor control disconnected.");
                if (data)
                {
                    if (line == ".") data = false;
                    else reply.AppendLine(line.StartsWith("..") ? line[1..] : line);
                    continue;
                }
                if (line.Length < 4 || !line.StartsWith("250")) throw new IOException("Tor rejected the control command.");
                // Strips the three-digit code and its separator character.
                reply.AppendLine(line[4..]);
                if (line[3] == ' ') return reply.ToString();
                data = line[3] == '+';
            }
            throw new IOException("Tor control response exceeded its limit.");
        }
        finally { commands.Release(); }
    }
    /// <summary>
    /// Every file under Tor and TorRuntime must be listed under its forward-slash relative path.
    /// Then every listed file is hashed and compared case-insensitively, and a listed file that is
    /// missing makes OpenRead throw.
    /// </summary>
    static async Task VerifyBundleAsync()
    {
        using var stream = typeof(TorSession).Assembly.GetManifestResourceStream("SlateBrowser.Tor.bundle-manifest.json")
            ?? throw new IOException("Tor bundle verification metadata is missing.");
        var manifest = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream)
            ?? throw new IOException("Invalid Tor manifest.");
        foreach (var folder in new[] { "Tor", "TorRuntime" })
            foreach (var path in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, folder), "*", SearchOption.AllDirectories))
                if (!manifest.ContainsKey(Path.GetRelativePath(AppContext.BaseDirectory, path).Replace('\\', '/')))
                    throw new IOException("Unexpected file in the Tor runtime. Reinstall Slate.");
        foreach (var (name, hash) in manifest)
        {
            using var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, name));
            if (!Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(hash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("A bundled Tor component failed its integrity check. Reinstall Slate before using Tor.");
        }
    }
    /// <summary>
    /// Kills each renderer tree and waits for it; a process that exits between the check and Kill
    /// is ignored. Handles are disposed even on failure before the profile folder is deleted.
    /// </summary>
    async Task CleanupCurrentProfileAsync()
    {
        foreach (var browser in browsers.Values)
        {
            try
            {
                if (!browser.HasExited)
                {
                    try { browser.Kill(true); }
                    catch (InvalidOperationException) when (browser.HasExited) { }
                    await browser.WaitForExitAsync();
                }
            }
            finally { browser.Dispose(); }
        }
        browsers.Clear();
        if (ProfilePath.Length > 0) await Profiles.DeleteAsync(ProfilePath);
    }
    public static Task CleanupProfilesAsync() => Profiles.DeleteAllAsync();
    /// <summary>
    /// The gateway closes and lifetime is cancelled first. The monitor is then awaited so no
    /// command is running when Tor is killed, the renderers and profile are removed and the
    /// semaphores are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Gateway.Dispose();
        lifetime.Cancel();
        if (monitor is not null) await monitor;
        Job.Dispose();
        if (tor is not null)
        {
            try
            {
                if (!tor.HasExited) tor.Kill(true);
                await tor.WaitForExitAsync();
            }
            catch (InvalidOperationException) { }
            tor.Dispose();
        }
        await CleanupCurrentProfileAsync();
        lifetime.Dispose();
        commands.Dispose();
    }
    /// <summary>
    /// Blocks traffic and stops the monitor and pending commands without releasing processes or
    /// profiles; DisposeAsync still does that.
    /// </summary>
    public void Cancel()
    {
        Gateway.Ready = false;
        lifetime.Cancel();
    }
}
