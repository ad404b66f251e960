using SlateBrowser.Services;

namespace SlateBrowser.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// 64 lowercase hex characters, the length of a SHA-256 digest. The 63-character case below
    /// relies on this length.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The default URL is built from the version, so the file name always matches unless a test
    /// overrides it.
    /// </summary>
    static BrowserRelease Release(string version = "1.4.2", string? url = null, string sha = Hash, long size = 1000) =>
        new(version, url ?? $"https://updates.example/downloads/SlateBrowser-Setup-{version}-x64.exe", sha, size);

    [Fact]
    public void ValidRelease_accepts_only_the_official_shape()
    {
        Assert.True(UpdateService.ValidRelease(Release()));
        // Four-part versions pass, but two-part versions do not.
        Assert.True(UpdateService.ValidRelease(Release("1.4.2.7")));
        Assert.False(UpdateService.ValidRelease(Release("1.4")));
        Assert.False(UpdateService.ValidRelease(Release(url: "https://evil.example/SlateBrowser-Setup-1.4.2-x64.exe")));
        // The host is correct but the file name names a different version than the release.
        Assert.False(UpdateService.ValidRelease(Release(url: "https://updates.example/downloads/SlateBrowser-Setup-9.9.9-x64.exe")));
        Assert.False(UpdateService.ValidRelease(Release(sha: Hash[..63])));
        Assert.False(UpdateService.ValidRelease(Release(size: 0)));
        // 2147483648 is 2^31, one past int.MaxValue. Both zero and this size must be rejected.
        Assert.False(UpdateService.ValidRelease(Release(size: 2147483648L)));
    }

    [Theory]
    [InlineData("Slate Browser", "1.4.2.0", "1.4.2", true)]
    [InlineData("Slate Browser", "1.4.2", "1.4.2.0", true)]
    [InlineData(" Slate Browser ", "1.4.2", "1.4.2", true)]
    [InlineData("Slate Browser", "1.4.3", "1.4.2", false)]
    [InlineData("Other Browser", "1.4.2", "1.4.2", false)]
    [InlineData(null, "1.4.2", "1.4.2", false)]
    [InlineData("Slate Browser", "not a version", "1.4.2", false)]
    public void MatchesInstallerMetadata_compares_normalized_versions(string? product, string? version, string expected, bool matches) =>
        Assert.Equal(matches, UpdateService.MatchesInstallerMetadata(product, version, expected));

    [Fact]
    public void NormalizeVersion_fills_missing_parts_with_zero()
    {
        Assert.Equal(new Version(1, 4, 0, 0), UpdateService.NormalizeVersion("1.4"));
        // Parts compare as numbers, not text, so 10 > 9 even though "1.10" sorts before "1.9" as a
        // string.
        Assert.True(UpdateService.NormalizeVersion("1.10.0") > UpdateService.NormalizeVersion("1.9.9.9"));
    }

    [Fact]
    public Task EnsureAsync_with_no_release_known_checks_first_and_shows_the_checks_status() => Headless.Run(async () =>
    {
        var paths = Headless.Paths();
        var store = new BrowserStore(paths);
        var updates = new UpdateService(new BrowserApplication(store, new(paths), new(store), new(), paths));
        await updates.EnsureAsync();
        // The check cannot succeed here, so the failure text appears and Ready stays false.
        Assert.Equal("Could not check for updates. Try again later.", updates.Status);
        Assert.False(updates.Ready);
    });

    [Fact]
    public void BuildInstallerScript_fills_every_placeholder_and_embeds_the_worker()
    {
        // The apostrophe checks that paths are quoted as PowerShell single-quoted literals, where
        // ' becomes ''.
        var installer = Path.Combine(Path.GetTempPath(), "Up'dates", "SlateBrowser-Setup-1.4.2-x64.exe");
        var ready = Path.Combine(Path.GetTempPath(), "Up'dates", "splash.ready");
        var script = UpdateService.BuildInstallerScript(installer, Hash, "1.4.2", "/opt/slate/SlateBrowser.exe", 4321, true, ready);
        Assert.DoesNotContain("__SLATE_", script);
        Assert.Contains("'" + ready.Replace("'", "''") + "'", script);
        // The progress file is the ready path plus ".progress".
        Assert.Contains("'" + ready.Replace("'", "''") + ".progress'", script);
        Assert.Contains("'/opt/slate/SlateBrowser.exe'", script);
        Assert.Contains("Get-Process -Id 4321", script);
        Assert.Contains("-ne [version]'1.4.2.0'", script);
        Assert.Contains("'--restore-update'", script);
        Assert.Contains("$state.Done = $true", script);
        Assert.Contains("[hashtable]::Synchronized", script);
        // With the restore flag false, the relaunch carries no '--restore-update'.
        Assert.DoesNotContain("'--restore-update'", UpdateService.BuildInstallerScript(installer, Hash, "1.4.2", "/opt/slate/SlateBrowser.exe", 4321, false, ready));
    }
}
