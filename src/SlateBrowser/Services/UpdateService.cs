/*
 * Checks a remote release feed, downloads and verifies the matching Windows installer, then hands
 * installation to a hidden PowerShell helper that runs after the browser exits. Start schedules
 * CheckAsync. CheckAsync fills `release` and may reuse a cached installer. DownloadAsync streams
 * the installer to a `.partial` file, checks its size, SHA-256 and embedded product metadata, and
 * then sets `installer`. LaunchInstallerAsync re-hashes that file and starts the helper, which
 * writes result.txt for the next Start to read. The single-slot `gate` keeps the check, download
 * and launch from overlapping, and the UI-facing state lives in the generated observable
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using SlateBrowser.Engine;
using SlateBrowser.Models;
using SlateBrowser.Views;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;

namespace SlateBrowser.Services;

/// <summary>Checks, downloads, verifies and installs official Slate updates.</summary>
public sealed partial class UpdateService(BrowserApplication app) : ObservableObject
{
    /// <summary>
    /// Release metadata endpoint polled by CheckAsync; an HTTP 204 reply means nothing is
    /// published.
    /// </summary>
    public const string Feed = "https://updates.example/updates/latest.php";
    /// <summary>
    /// Redirects are disabled, so a 3xx reply reaches EnsureSuccessStatusCode and throws instead of
    /// being followed to another host.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromMinutes(20) };

    /// <summary>
    /// Re-runs CheckAsync every six hours once Start has started the timer.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// Shared by CheckAsync, DownloadAsync and LaunchInstallerAsync, each taking it with
    /// WaitAsync(0), so a call that finds it held returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Newest feed entry that passed ValidRelease and is newer than the running build; null when
    /// there is none.
    /// </summary>
    private BrowserRelease? release;
    /// <summary>
    /// Path of an installer whose size, hash and product metadata have all been checked; together
    /// with `release` it makes Ready true.
    /// </summary>
    private string? installer;
    /// <summary>
    /// Latches once the helper signals readiness, so later launch requests return false.
    /// </summary>
    private bool installScheduled;
    /// <summary>Outcome of the previous update installation, read when the service starts.</summary>
    public string LastInstallResult { get; private set; } = "";

    /// <summary>
    /// The CommunityToolkit generator turns these fields into public properties that raise change
    /// notifications.
    /// </summary>
    [ObservableProperty] private string status = "Updates are checked when Slate opens and every six hours.";
    [ObservableProperty] private string buttonText = "Update";
    [ObservableProperty] private bool visible;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private double progress;
    /// <summary>
    /// Computed rather than generated, so every place that changes `installer` raises
    /// OnPropertyChanged(nameof(Ready)) by hand.
    /// </summary>
    public bool Ready => installer != null && release != null;
    public string? AvailableVersion => release?.Version;

    public void Start()
    {
        // Consume the result of the previous update installation, if any.
        try
        {
            // The helper script writes this file; the 4096-byte cap keeps an unexpectedly large
            // file from being loaded, and any read error leaves LastInstallResult empty.
            var result = Path.Combine(app.Paths.Root, "Updates", "result.txt");
            if (File.Exists(result) && new FileInfo(result).Length < 4096)
                LastInstallResult = File.ReadAllText(result).Trim();
        }
        catch { }

        // The first check is fire-and-forget; CheckAsync catches its own errors, so discarding the
        // task loses none.
        timer.Tick += async (_, _) => await CheckAsync();
        timer.Start();
        _ = CheckAsync();
    }

    /// <summary>Rejects forged or oversized release metadata.</summary>
    public static bool ValidRelease(BrowserRelease r) =>
        Regex.IsMatch(r.Version, @"^\d{1,5}\.\d{1,5}\.\d{1,5}(\.\d{1,5})?$")
        && Version.TryParse(r.Version, out _)
        && Regex.IsMatch(r.Sha256, "^[a-fA-F0-9]{64}$")
        && r.Size is > 0 and < 2147483648L
        && r.Url == "https://updates.example/downloads/SlateBrowser-Setup-" + r.Version + "-x64.exe";

    /// <summary>The installer's embedded identity must match the independent release metadata.</summary>
    public static bool MatchesInstallerMetadata(
        string? productName, string? productVersion, string expectedVersion) =>
        string.Equals(productName?.Trim(), "Slate Browser", StringComparison.Ordinal)
        && Version.TryParse(productVersion?.Trim(), out var embedded)
        && Version.TryParse(expectedVersion, out _)
        && NormalizeVersion(embedded.ToString()) == NormalizeVersion(expectedVersion);

    public static Version NormalizeVersion(string version)
    {
        var parsed = Version.Parse(version);
        return new Version(
            parsed.Major,
            parsed.Minor,
            Math.Max(0, parsed.Build),
            Math.Max(0, parsed.Revision));
    }

    /// <summary>
    /// Fetches at most 16 KB of JSON, validates it, compares it with the running version and, when
    /// possible, adopts an already verified cached installer. After the gate is released it may
    /// start DownloadAsync.
    /// </summary>
    public async Task CheckAsync()
    {
        // Returns immediately if a check, download or launch already holds the gate.
        if (!await gate.WaitAsync(0)) return;
        try
        {
            // A prepared installer is kept rather than replaced. The later automatic-download step
            // then also returns early because Ready is true.
            if (Ready) return;
            Busy = true;
            Status = "Checking for updates...";
            // This 20-second token bounds both the header wait and the body read.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var response = await Client.GetAsync(Feed, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                release = null; Visible = false; Status = "No published update is available yet."; return;
            }
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // One byte more than the limit: a body that fills all 16385 bytes is known to be
            // oversized without reading the rest. For example, a 20000-byte reply stops at 16385
            // and is rejected, while exactly 16384 bytes are accepted.
            var bytes = new byte[16385];
            int length = 0, read;
            while (length < bytes.Length && (read = await stream.ReadAsync(bytes.AsMemory(length), timeout.Token)) > 0)
                length += read;
            // Any exception from here on lands in the catch below and sets the generic failure
            // status.
            if (length > 16384) throw new InvalidDataException("Invalid update response.");
            var found = JsonSerializer.Deserialize<BrowserRelease>(bytes.AsSpan(0, length), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Reject malformed metadata.
            if (found == null || !ValidRelease(found)) throw new InvalidDataException("The release details are invalid.");
            // Build metadata after '+' in the running version is dropped before comparing. An
            // equal version counts as up to date, so only a strictly newer release is offered.
            if (NormalizeVersion(found.Version) <= NormalizeVersion(BrowserIdentity.Version.Split('+')[0]))
            {
                release = null;
                Visible = false;
                Status = "Slate is up to date.";
                return;
            }
            // The update is shown as available before the cache is examined, so a cached file that
            // fails any check still leaves the Update button visible.
            release = found; Visible = true; ButtonText = "Update"; Status = $"Slate {found.Version} is available.";

            // Installer already downloaded? Don't download twice.
            var cachedInstaller = Path.Combine(app.Paths.Root, "Updates", $"SlateBrowser-Setup-{found.Version}-x64.exe");
            // The cached file is reused only when its length, SHA-256 and embedded product name
            // and version all match the release; otherwise `installer` stays null and a download
            // is needed.
            if (File.Exists(cachedInstaller) && new FileInfo(cachedInstaller).Length == found.Size)
            {
                await using var cached = File.OpenRead(cachedInstaller);
                if (Convert.ToHexString(await SHA256.HashDataAsync(cached))
                        .Equals(found.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    var cachedInfo = FileVersionInfo.GetVersionInfo(cachedInstaller);
                    if (MatchesInstallerMetadata(cachedInfo.ProductName, cachedInfo.ProductVersion, found.Version))
                    {
                        installer = cachedInstaller;
                        Progress = 100;
                        ButtonText = "Restart to update";
                        Status = $"Slate {found.Version} is ready. Restart to finish updating.";
                        OnPropertyChanged(nameof(Ready));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged here; the user sees a fixed message.
            Status = "Could not check for updates. Try again later.";
            Serilog.Log.Warning("Update check failed: {Type}", ex.GetType().Name);
        }
        finally { Busy = false; gate.Release(); }

        // Download automatically when the user has enabled that.
        if (release != null && app.Settings.AutomaticUpdates) await DownloadAsync();
    }

    /// <summary>Checks first when no release is known, then downloads it.</summary>
    public async Task EnsureAsync()
    {
        // If CheckAsync returns early because the gate is busy, `release` may still be null, and
        // DownloadAsync then returns without doing anything.
        if (release is null) await CheckAsync();
        await DownloadAsync();
    }

    public async Task DownloadAsync()
    {
        // Does nothing when an installer is already verified, no release is known, or another
        // operation holds the gate.
        if (Ready || release is null || !await gate.WaitAsync(0)) return;
        // Non-null while a temporary file may exist, so finally deletes it. It is cleared only
        // after the file has been moved into place.
        string? partial = null;
        try
        {
            Busy = true; Visible = true; Progress = 0;
            Status = "Downloading the update. Keep browsing while it downloads.";
            var r = release;
            var directory = Path.Combine(app.Paths.Root, "Updates");
            Directory.CreateDirectory(directory);
            var destination = Path.Combine(directory, $"SlateBrowser-Setup-{r.Version}-x64.exe");
            partial = destination + ".partial";
            // No cancellation token is passed here, so the header wait is bounded only by the
            // client's 20-minute timeout.
            using var response = await Client.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // The header is checked only when the server sends one; the read loop enforces the
            // size in either case.
            if (response.Content.Headers.ContentLength is { } length && length != r.Size)
                throw new InvalidDataException("Download size mismatch.");
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[131072];
            long total = 0;
            var last = Stopwatch.StartNew();
            // Bounds each body read and write; if it fires, the cancellation exception becomes the
            // generic download failure.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            int count;
            while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
            {
                total += count;
                // Stops as soon as the running total passes the advertised size, so an oversized
                // body is never fully written.
                if (total > r.Size) throw new InvalidDataException("Download exceeds release size.");
                hash.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                // Progress updates are throttled to about one every 150 ms. For example, with Size
                // 50,000,000 and 12,500,000 bytes received, Progress is 25 and the button reads
                // "Updating 25%".
                if (last.ElapsedMilliseconds > 150)
                {
                    Progress = total * 100d / r.Size;
                    ButtonText = $"Updating {Progress:0}%";
                    last.Restart();
                }
            }
            // A short body fails the total check even if its hash happened to match, and a body of
            // the right length fails on the hash.
            if (total != r.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update verification failed. Nothing has been installed.");
            // The stream is opened with FileShare.None, so it must be closed before its version
            // resource is read and before it is moved.
            output.Close();
            ButtonText = "Verifying update";
            Status = "Download complete. Verifying the installer...";
            var info = FileVersionInfo.GetVersionInfo(partial);
            if (!MatchesInstallerMetadata(info.ProductName, info.ProductVersion, r.Version))
                throw new InvalidDataException("Installer branding or version does not match the release.");
            // The file gets its final name only after every check has passed, overwriting any
            // earlier file of the same name.
            File.Move(partial, destination, true);
            partial = null;
            installer = destination; Progress = 100; ButtonText = "Restart to update";
            Status = $"Slate {r.Version} is ready. Restart to finish updating.";
            OnPropertyChanged(nameof(Ready));
        }
        catch (Exception ex)
        {
            ButtonText = "Retry update";
            // InvalidDataException messages come from this method and are shown as written; any
            // other failure gets generic wording.
            Status = ex is InvalidDataException ? ex.Message + " Your current installation is unchanged." : "The update could not be downloaded. Try again later; your current installation is unchanged.";
            Serilog.Log.Warning("Update download failed: {Type}: {Reason}", ex.GetType().Name, ex.Message);
        }
        finally
        {
            // Deletion errors are ignored so that the gate is still released.
            if (partial != null) try { File.Delete(partial); } catch { }
            Busy = false; gate.Release();
        }
    }

    /// <summary>Non-empty reason when installing now would lose something.</summary>
    public string? InstallBlockReason()
    {
        // The checks run in order and the first match is returned: active downloads, then private
        // windows or a running SlateTorHost process, then a missing unins000.exe next to the
        // application.
        if (app.Downloads.HasActive) return "Wait for your downloads to finish before restarting.";
        if (app.Windows.Any(w => w.Vm.IsPrivate) || Process.GetProcessesByName("SlateTorHost").Length > 0)
            return "Close private and Tor windows before updating. Their sessions are not saved.";
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe")))
            return "Install this version of Slate with its installer once to enable in-place updates.";
        return null;
    }

    public async Task<bool> LaunchInstallerAsync(bool restart)
    {
        // Declines immediately if another operation holds the gate.
        if (!await gate.WaitAsync(0)) return false;
        try
        {
            if (installScheduled) return false;
            Busy = true;
            // Becomes true only when the helper has created its ready file; a false result or an
            // exception allows another attempt later.
            installScheduled = await LaunchInstallerCoreAsync(restart);
            return installScheduled;
        }
        catch (Exception ex)
        {
            Status = "The updater could not start. Your browser is still open; try again.";
            Serilog.Log.Warning("Updater launch failed: {Type}", ex.GetType().Name);
            return false;
        }
        finally
        {
            Busy = false;
            gate.Release();
        }
    }

    private async Task<bool> LaunchInstallerCoreAsync(bool restart)
    {
        // Re-checks readiness inside the gate, because a caller may arrive after the state has
        // changed.
        if (!Ready) return false;
        var block = InstallBlockReason();
        if (block != null) { Status = block; return false; }
        // Re-verify the cached installer immediately before it can replace Slate.
        await using (var file = File.OpenRead(installer!))
            if (!Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(release!.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // On a hash mismatch the installer is forgotten, so Ready turns false and the user
                // has to download again.
                installer = null; ButtonText = "Retry update"; OnPropertyChanged(nameof(Ready));
                Status = "Update verification failed. Please download it again.";
                return false;
            }
        var directory = Path.GetDirectoryName(installer)!;
        var parent = Environment.ProcessPath!;
        // A new random name on each launch means a ready file left by an earlier attempt cannot be
        // mistaken for this helper's signal.
        var readyFile = Path.Combine(directory, $"splash-{Guid.NewGuid():N}.ready");
        // The helper receives the expected hash and version again so it can re-check the file and
        // the installed result after the browser has exited.
        var encoded = BuildInstallerScript(installer!, release.Sha256, release.Version, parent, Environment.ProcessId, restart, readyFile);
        // PowerShell is started from its full path under the system folder instead of being looked
        // up on PATH.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
            { UseShellExecute = false, CreateNoWindow = true };
        // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode is used;
        // it also avoids quoting the script on the command line.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-STA", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(encoded)) })
            start.ArgumentList.Add(argument);
        using var helper = Process.Start(start) ?? throw new IOException("Could not start update helper.");
        // 120 polls 250 ms apart give the splash about 30 seconds to create the ready file.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            if (File.Exists(readyFile))
            {
                // The timer is stopped because no further checks are needed once the helper has
                // taken over.
                timer.Stop(); // No need to keep polling once Slate is confirmed to close.
                return true;
            }
            // If the helper exits before it signals, the splash never opened, so the launch fails
            // at once instead of waiting out the timeout.
            if (helper.HasExited)
                throw new IOException("Update splash could not open.");
            await Task.Delay(250);
        }
        // On timeout the helper is killed so it cannot later replace the running browser
        // unexpectedly.
        if (!helper.HasExited)
            helper.Kill();
        throw new IOException("Update splash did not become ready.");
    }

    /// <summary>
    /// Builds the helper script by putting a generated worker block into the embedded splash
    /// template; when the caller passes no readyFile, a random one is created beside the installer.
    /// </summary>
    public static string BuildInstallerScript(string installerPath, string sha256, string version,
        string executable, int parentId, bool restart, string? readyFile = null)
    {
        // Produces a PowerShell single-quoted literal, in which a quote is written as two quotes.
        // For example, it's becomes 'it''s', so paths cannot break out of the string.
        static string Q(string value) => "'" + value.Replace("'", "''") + "'";
        var directory = Path.GetDirectoryName(installerPath)!;
        readyFile ??= Path.Combine(directory, $"splash-{Guid.NewGuid():N}.ready");
        // This path is passed to the installer as /SLATEPROGRESS and to the splash template
        // through __SLATE_PROGRESS__.
        var progress = readyFile + ".progress";
        // In the `$$` raw string only {{...}} is interpolated, and single braces stay literal
        // PowerShell. The worker waits up to 120000 ms for the parent process to exit and
        // re-hashes the installer. It then runs the installer silently into the running
        // executable's folder and checks the installed version, normalized the same way as
        // NormalizeVersion. It writes result.txt on success or failure and reports its progress
        // through `$state` fields.
        var worker = $$"""
$ErrorActionPreference = 'Stop'
$slateResult = {{Q(Path.Combine(directory, "result.txt"))}}
try {
    $slateParent = Get-Process -Id {{parentId}} -ErrorAction SilentlyContinue
    if ($slateParent) { if (-not $slateParent.WaitForExit(120000)) { throw 'Slate did not close; update cancelled.' } }
    $state.Stage = 'Verifying your update'; $state.Detail = 'Checking the installer before making changes.'
    if ((Get-FileHash -LiteralPath {{Q(installerPath)}} -Algorithm SHA256).Hash -ne {{Q(sha256)}}) { throw 'Update checksum changed.' }
    $state.Stage = 'Installing Slate Browser'; $state.Detail = 'Getting the new version ready. This may take a few minutes.'; $state.Installing = $true
    $slateSetup = Start-Process -FilePath {{Q(installerPath)}} -ArgumentList {{Q($"/SLATEPROGRESS=\"{progress}\" /SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NORESTARTAPPLICATIONS /NOCLOSEAPPLICATIONS /DIR=\"{Path.GetDirectoryName(executable)}\" /LOG=\"{Path.Combine(directory, "install.log")}\"")}} -WindowStyle Hidden -Wait -PassThru
    $state.Installing = $false
    if ($slateSetup.ExitCode -ne 0) { throw ('Installer failed with code ' + $slateSetup.ExitCode) }
    $slateInstalled = [version][System.Diagnostics.FileVersionInfo]::GetVersionInfo({{Q(executable)}}).ProductVersion
    if ([version]::new($slateInstalled.Major, $slateInstalled.Minor, [Math]::Max(0, $slateInstalled.Build), [Math]::Max(0, $slateInstalled.Revision)) -ne [version]{{Q(NormalizeVersion(version).ToString())}}) { throw 'Installed version did not match the update. Try the installer manually.' }
    'Update installed successfully.' | Set-Content -LiteralPath $slateResult
} catch { $state.Installing = $false; $state.Failed = $true; $state.Stage = 'The update needs attention'; $state.Detail = $_.Exception.Message; $_.Exception.Message | Set-Content -LiteralPath $slateResult }
if (-not $state.Failed) {
    $state.Stage = 'Opening your fresh Slate'; $state.Detail = 'Restoring your tabs and window layout.'
    try {
        {{(restart ? "$slateRestart = Start-Process -FilePath " + Q(executable) + " -ArgumentList '--restore-update' -WindowStyle Normal -PassThru; $slateDeadline = [DateTime]::UtcNow.AddSeconds(60); do { Start-Sleep -Milliseconds 250; $slateRestart.Refresh() } while (-not $slateRestart.HasExited -and $slateRestart.MainWindowHandle -eq 0 -and [DateTime]::UtcNow -lt $slateDeadline); if ($slateRestart.MainWindowHandle -eq 0) { throw 'The update was installed. Open Slate Browser from your shortcut to continue.' }" : "$state.Detail = 'Open Slate whenever you are ready.'")}}
        $state.Stage = 'You are up to date'
    } catch { $state.Failed = $true; $state.Stage = 'Slate is ready to open'; $state.Detail = $_.Exception.Message }
}
$state.Done = $true
""";
        // The worker text is inserted last, so any placeholder-like text inside it is not replaced
        // by the earlier Replace calls.
        using var scriptStream = typeof(UpdateService).Assembly.GetManifestResourceStream("SlateBrowser.Services.UpdateSplash.ps1")!;
        using var scriptReader = new StreamReader(scriptStream);
        return scriptReader.ReadToEnd()
            .Replace("__SLATE_EXE__", Q(executable))
            .Replace("__SLATE_PROGRESS__", Q(progress))
            .Replace("__SLATE_READY__", Q(readyFile))
            .Replace("__SLATE_WORKER__", worker);
    }
}
